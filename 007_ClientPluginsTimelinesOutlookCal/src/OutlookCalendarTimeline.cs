/*
 * Timeline subclass that keeps its calendar list and category flag in the base Properties
 * dictionary under string keys, and supplies defaults when a key is absent.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
	public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
		Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
		getDefaultDisplayName)
	{
	}

	public List<OutlookCalendar> OutlookCalendars
	{
		get
		{
			var calendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("Calendars");
			// A missing list is created and written back through the setter, so later edits to the
			// returned list stay in Properties.
			if (calendars == null)
				calendars = OutlookCalendars = new List<OutlookCalendar>();
			return calendars;
		}
		set => Properties["Calendars"] = value;
	}

	public bool UseCategories
	{
		get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? false;
		set => Properties["UseCategories"] = value;
	}
}
