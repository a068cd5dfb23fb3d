using System;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common
{
	/// <summary>
	/// Matches an element of the given control type for which the predicate, where given, holds.
	/// </summary>
	public class AutomationNodeRule
	{
		private readonly ControlType controlType;
		private readonly Func<AutomationElement, bool> predicate;

		public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> predicate)
		{
			this.controlType = controlType;
			this.predicate = predicate;
		}

		public bool IsMatch(AutomationElement element)
		{
			return element.Current.ControlType.Equals(controlType) && (predicate == null || predicate(element));
		}
	}

	/// <summary>
	/// A path down a window's element tree, one rule a level, starting below the window's own element.
	/// Levels of one type repeat, so a level tries each matching sibling in turn until the rest of the
	/// path matches below it, unless firstMatchOnly keeps it to the first match.
	/// </summary>
	public class AutomationPath
	{
		private readonly AutomationNodeRule[] rules;
		private readonly ILogger logger;
		private readonly bool firstMatchOnly;

		public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool firstMatchOnly)
		{
			this.rules = rules;
			this.logger = logger;
			this.firstMatchOnly = firstMatchOnly;
		}

		/// <summary>The element that the last rule matches, or null.</summary>
		public AutomationElement GetElement(nint windowHandle)
		{
			try
			{
				var window = AutomationElement.FromHandle(windowHandle);
				var element = window == null ? null : Find(window, 0);
				if (element == null)
				{
					logger.LogDebug("No element on the path in window {WindowHandle}", windowHandle);
				}
				return element;
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Walking the element tree of window {WindowHandle} failed", windowHandle);
				return null;
			}
		}

		/// <summary>The name of the element that the last rule matches, or null.</summary>
		public string GetNameValue(nint windowHandle)
		{
			return GetElement(windowHandle)?.Current.Name;
		}

		private AutomationElement Find(AutomationElement parent, int level)
		{
			var walker = TreeWalker.RawViewWalker;
			for (var child = walker.GetFirstChild(parent); child != null; child = walker.GetNextSibling(child))
			{
				if (!rules[level].IsMatch(child))
				{
					continue;
				}

				var found = level == rules.Length - 1 ? child : Find(child, level + 1);
				if (found != null || firstMatchOnly)
				{
					return found;
				}
			}

			return null;
		}
	}
}
