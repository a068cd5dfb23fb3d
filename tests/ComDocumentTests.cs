/*
 * Checks that the Visio and Illustrator document retrievers from the test host's services give
 * null for other processes, and for their own program try to bind a COM program id, read from the
 * COMException the bind throws.
 */
using System.Linq;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

public class ComDocumentTests
{
    private static IDocumentRetreiver Retriever(string name) =>
        TestHost.Instance.Services.GetServices<IDocumentRetreiver>().Single(r => r.GetType().Name == name);

    /// <summary>
    /// Takes the last space-separated word of the exception message, so the message must end with
    /// the program id; a message ending "Illustrator.Application.28" gives that id.
    /// </summary>
    private static string BoundProgId(IDocumentRetreiver retriever, ApplicationInfo application) =>
        Assert.Throws<COMException>(() => retriever.GetDocument(application)).Message.Split(' ').Last();

    [Fact]
    public void RetrieversBindOnlyToTheirProgram()
    {
        var visio = Retriever("VisioRetriever");
        var illustrator = Retriever("IllustratorRetriever");
        var notepad = new ApplicationInfo { ProcessName = "notepad", ProcessId = 1 };

        Assert.Null(visio.GetDocument(notepad));
        Assert.Null(illustrator.GetDocument(notepad));
        Assert.Equal("Visio.Application", BoundProgId(visio, new ApplicationInfo { ProcessName = "VISIO" }));
        // A ProductMajorPart of 28 gives the versioned id and none gives the plain one; the
        // process names VISIO, Illustrator and illustrator all bind, so the match ignores case.
        Assert.Equal("Illustrator.Application.28", BoundProgId(illustrator, new ApplicationInfo { ProcessName = "Illustrator", ProductMajorPart = 28 }));
        Assert.Equal("Illustrator.Application", BoundProgId(illustrator, new ApplicationInfo { ProcessName = "illustrator" }));
    }
}
