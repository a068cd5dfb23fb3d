using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ByApplication)]
public class VisioRetriever : DocumentRetreiverBase
{
    private const uint ServerCallRetryLater = 2147549450u;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "VISIO", StringComparison.CurrentCultureIgnoreCase);
    }

    private readonly Dictionary<string, DocumentInfo> cachedDocuments = new Dictionary<string, DocumentInfo>();

    protected override DocumentInfo GetDocument(ApplicationInfo application) => GetActiveDocument();

    private DocumentInfo? GetActiveDocument()
    {
        DocumentInfo? result;
        dynamic comObj = null!;
        try
        {
            comObj = MarshalEx.GetActiveObject("Visio.Application");
            var activeWindow = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(comObj).ActiveWindow;
            var fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(activeWindow).FullName;
            if (string.IsNullOrEmpty(fullName))
            {
                result = null;
            }
            else
            {
                result =
                    new DocumentInfo
                    {
                        DocumentGroupName = Path.GetFileName(fullName),
                        DocumentName = fullName,
                        DocumentType = "VISIO",
                    };
            }
        }
        finally
        {
            if (comObj != null)
            {
                Marshal.ReleaseComObject(comObj);
            }
        }

        return result;
    }
}
