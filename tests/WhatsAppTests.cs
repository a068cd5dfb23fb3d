/*
 * Builds UI Automation trees with AutomationElement.SetTree and checks how the host and
 * AutomationPath read them. The first test puts a chat header button deep under a WhatsApp window
 * and expects the host to turn the button's text into a Chat document. The second test checks
 * AutomationPath rules that pick a list by AutomationId and then take the list's selected item.
 */
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Common;
using UIAComWrapper;
using Xunit;

namespace Tests;

public class WhatsAppTests
{
    /// <summary>
    /// Makes an element of the given type with an empty name and AutomationId and no selection
    /// state, holding the given children.
    /// </summary>
    private static AutomationElement Element(ControlType type, params AutomationElement[] children) => new(type, "", "", null, children);

    /// <summary>
    /// The types are reversed so that the first type becomes the outermost element: Nest(leaf, A,
    /// B) gives A containing B containing leaf.
    /// </summary>
    private static AutomationElement Nest(AutomationElement leaf, params ControlType[] types) =>
        types.Reverse().Aggregate(leaf, (child, type) => Element(type, child));

    [Fact]
    public void OpenChatIsTheDocument()
    {
        // The button's text comes from its two children, "Ann" and " Lee", and together they give
        // the expected "Ann Lee".
        var button = Element(ControlType.Button, new(ControlType.Text, "Ann", "", null), new(ControlType.Text, " Lee", "", null));
        // Between the window's second child and the button lie 13 panes, then a document, then 8
        // groups, and the host is expected to reach the button through this nesting.
        var messagePane = Nest(button, Enumerable.Repeat(ControlType.Pane, 13).Append(ControlType.Document).Concat(Enumerable.Repeat(ControlType.Group, 8)).ToArray());
        AutomationElement.SetTree(77, Element(ControlType.Window, Element(ControlType.Pane), messagePane));

        var document = TestHost.Instance.GetDocument(new ApplicationInfo { ProcessName = "WhatsApp", ProcessId = 5, WindowHandle = 77 });

        Assert.Equal(("Chat", "Ann Lee", "Chat with Ann Lee"), (document.DocumentType, document.DocumentGroupName, document.DocumentName));
        // The same window handle under another process name gives no document, so the process name
        // decides which reader runs.
        Assert.Null(TestHost.Instance.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 5, WindowHandle = 77 }));
    }

    [Fact]
    public void PathRules()
    {
        AutomationElement Item(string name, bool selected) => new(ControlType.ListItem, name, "", selected);
        // The rules match one level each: first a List whose AutomationId is side, then a ListItem
        // inside it that is selected.
        var path = new AutomationPath(new[]
        {
            new AutomationNodeRule(ControlType.List, e => e.Current.AutomationId == "side"),
            new AutomationNodeRule(ControlType.ListItem, e => e.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var p) && ((SelectionItemPattern)p).Current.IsSelected),
        }, NullLogger.Instance, false);

        AutomationElement.SetTree(90, Element(ControlType.Window,
            new AutomationElement(ControlType.List, "", "other", null, Item("Wrong list", true)),
            new AutomationElement(ControlType.List, "", "side", null, Item("Ann", false), Item("Bob", true), Item("Cid", false))));
        // The list with AutomationId other also has a selected item, but it fails the first rule,
        // so only Bob matches.
        Assert.Equal("Bob", path.GetNameValue(90));

        AutomationElement.SetTree(91, Element(ControlType.Window, new AutomationElement(ControlType.List, "", "side", null, Item("Ann", false))));
        // With no item selected, the second rule matches nothing and no element is returned.
        Assert.Null(path.GetElement(91));

        AutomationElement.SetTree(92, Element(ControlType.Window, new AutomationElement(ControlType.List, "", "side", null)));
        // A matching list that has no items gives a null name.
        Assert.Null(path.GetNameValue(92));
    }
}
