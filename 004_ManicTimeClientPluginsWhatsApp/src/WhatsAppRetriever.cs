/*
 * Turns a WhatsApp window into a chat DocumentInfo by reading its UI Automation tree. GetDocument
 * filters on process name. GetDocumentFromProcess then tries messagePath first, joining the names
 * of the matched button's children, and falls back to searchPath when that gives null or empty.
 * Both paths are built once in the constructor, share one logger, and are only read afterwards.
 */
using Microsoft.Extensions.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Common;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WhatsApp
{
	public class WhatsAppRetriever : IDocumentRetreiver
	{
		/// <summary>
		/// Fallback route through the list with AutomationId pane-side, down to a Text element
		/// under the selected list item.
		/// </summary>
		private readonly AutomationPath searchPath;

		/// <summary>
		/// Preferred route down nested panes and groups to a button that has a Text child.
		/// </summary>
		private readonly AutomationPath messagePath;

		public WhatsAppRetriever(ILoggerFactory loggerFactory)
		{
			var logger = loggerFactory.CreateLogger<WhatsAppRetriever>();

			searchPath = new AutomationPath(new AutomationNodeRule[]
			{
				new AutomationNodeRule(ControlType.Window, null),
				new AutomationNodeRule(ControlType.Custom, element => element.Current.AutomationId == "_1KQbg"),
				new AutomationNodeRule(ControlType.List, element => element.Current.AutomationId == "pane-side"),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.ListItem, (element) =>
				{
					// Accepts only the list item whose SelectionItemPattern reports it as
					// selected; an item without that pattern is rejected.
					object result;
					if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out result))
					{
						var pattern = result as SelectionItemPattern;
						if (pattern != null)
						{
							return pattern.Current.IsSelected;
						}
					}

					return false;
				}),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.ListItem, null),
				new AutomationNodeRule(ControlType.Text, element => element.Current.AutomationId == "_11JPr"),
			}, logger, false);

			messagePath = new AutomationPath(new AutomationNodeRule[]
			{
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Pane, null),
				new AutomationNodeRule(ControlType.Document, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Group, null),
				new AutomationNodeRule(ControlType.Button, element =>
				{
					// Scans the direct raw-view children one sibling at a time and accepts the
					// button at the first Text child.
					var child = TreeWalker.RawViewWalker.GetFirstChild(element);
					while(child != null)
					{
						if (child.Current.ControlType.Equals(ControlType.Text))
						{
							return true;
						}
						child = TreeWalker.RawViewWalker.GetNextSibling(child);
					}
					
					return false;
				}),
			}, logger, false);
		}

		/// <summary>
		/// Case-insensitive, so "whatsapp" and "WHATSAPP.ROOT" both qualify.
		/// </summary>
		private bool IsSupportedApplication(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, "WhatsApp.Root", System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(application.ProcessName, "WhatsApp", System.StringComparison.OrdinalIgnoreCase);
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			if (!IsSupportedApplication(application))
			{
				return null;
			}

			return GetDocumentFromProcess(application.WindowHandle);
		}

		public DocumentInfo GetDocumentFromProcess(nint windowHandle)
		{
			string chatName = GetChatName(windowHandle);
			// Catches a null or empty result, including when messagePath finds no element.
			if (string.IsNullOrEmpty(chatName))
			{
				chatName = searchPath.GetNameValue(windowHandle);
			}

			// If both lookups fail, the group name is null or empty and DocumentName is just "Chat
			// with ".
			return new DocumentInfo
			{
				DocumentGroupName = chatName,
				DocumentName = "Chat with " + chatName,
				DocumentType = "Chat",
			};
		}

		private string GetChatName(nint windowHandle)
		{
			var parentElement = messagePath.GetElement(windowHandle);

			return GetValue(parentElement);
		}

		/// <summary>
		/// Joins the Name of each direct raw-view child in order, skipping empty names; children
		/// "Ann", "", " Lee" give "Ann Lee".
		/// </summary>
		private string GetValue(AutomationElement automationElement)
		{
			if (automationElement == null)
			{
				return null;
			}

			var walker = TreeWalker.RawViewWalker;

			var childElement = walker.GetFirstChild(automationElement);

			// Starting at null means a null element, no children or only nameless children all
			// return null.
			string result = null;
			while (childElement != null)
			{
				var content = childElement.Current.Name;

				if (!string.IsNullOrEmpty(content))
				{
					// On the first hit, adding to null yields just content, because C# string
					// concatenation treats null as empty.
					result += content;
				}

				childElement = walker.GetNextSibling(childElement);
			}

			return result;
		}
	}
}
