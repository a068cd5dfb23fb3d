// Stand-in for UIAComWrapper (UI Automation), with only the members the plug-ins call. There is no UI
// Automation here: each window handle has an in-memory element tree, set by the console host or a test.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UIAComWrapper
{
    /// <summary>
    /// Keeps one in-memory element tree per window handle: SetTree stores a root, FromHandle looks
    /// it up, and the raw-view walker reads each element's child list and its parent's list for
    /// siblings; names, ids, control types and selection are fixed at construction.
    /// </summary>
    public class ControlType
    {
        public static readonly ControlType Button = new("Button");
        public static readonly ControlType Custom = new("Custom");
        public static readonly ControlType Document = new("Document");
        public static readonly ControlType Group = new("Group");
        public static readonly ControlType List = new("List");
        public static readonly ControlType ListItem = new("ListItem");
        public static readonly ControlType Pane = new("Pane");
        public static readonly ControlType Text = new("Text");
        public static readonly ControlType Window = new("Window");

        private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

        public string ProgrammaticName { get; }
    }

    public class AutomationPattern
    {
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new();

        internal SelectionItemPattern(bool isSelected) => Current = new SelectionItemPatternInformation(isSelected);

        public SelectionItemPatternInformation Current { get; }

        public readonly struct SelectionItemPatternInformation
        {
            internal SelectionItemPatternInformation(bool isSelected) => IsSelected = isSelected;

            public bool IsSelected { get; }
        }
    }

    public class AutomationElement
    {
        private static readonly ConcurrentDictionary<nint, AutomationElement> windows = new();
        private readonly bool? isSelected;
        private readonly List<AutomationElement> children = new();
        private AutomationElement parent;

        /// <param name="isSelected">null where the element has no selection-item pattern.</param>
        public AutomationElement(ControlType controlType, string name, string automationId, bool? isSelected, params AutomationElement[] children)
        {
            Current = new AutomationElementInformation(name, automationId, controlType);
            this.isSelected = isSelected;
            foreach (var child in children)
            {
                child.parent = this;
                this.children.Add(child);
            }
        }

        public AutomationElementInformation Current { get; }

        /// <summary>The root element of a window, or null where no tree is set for it.</summary>
        public static AutomationElement FromHandle(nint windowHandle) => windows.GetValueOrDefault(windowHandle);

        /// <summary>Sets the element tree of a window (the stand-in's way to fill UI Automation).</summary>
        public static void SetTree(nint windowHandle, AutomationElement root) => windows[windowHandle] = root;

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Only the selection-item pattern is given, and only to elements built with a non-null
            // isSelected; real UI Automation offers every pattern a control supports and reads
            // live state, where this keeps the construction value.
            patternObject = pattern == SelectionItemPattern.Pattern && isSelected.HasValue ? new SelectionItemPattern(isSelected.Value) : null;
            return patternObject != null;
        }

        internal AutomationElement FirstChild => children.Count > 0 ? children[0] : null;

        internal AutomationElement NextSibling
        {
            get
            {
                var index = parent?.children.IndexOf(this) ?? -1;
                return index >= 0 && index + 1 < parent.children.Count ? parent.children[index + 1] : null;
            }
        }

        public readonly struct AutomationElementInformation
        {
            internal AutomationElementInformation(string name, string automationId, ControlType controlType)
            {
                Name = name;
                AutomationId = automationId;
                ControlType = controlType;
            }

            public string Name { get; }

            public string AutomationId { get; }

            public ControlType ControlType { get; }
        }
    }

    public class TreeWalker
    {
        public static readonly TreeWalker RawViewWalker = new();

        public AutomationElement GetFirstChild(AutomationElement element) => element.FirstChild;

        public AutomationElement GetNextSibling(AutomationElement element) => element.NextSibling;
    }
}
