/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects, and separately lists the calendar folders Outlook exposes. GetEvents attaches to a
 * running Outlook or starts one, loads the namespace's categories into an OutlookGroups list, then
 * for each requested calendar restricts its items to the from–to window and walks them with
 * GetFirst/GetNext. Kept events are clipped to that window and grouped either by their first
 * Outlook category or by their title. GetAllCalendarFolders starts Outlook and hands the top-level
 * folder collection to the recursive AddFolders. All COM access goes through the InvokeMember
 * reflection helper, and the application object is released in a finally block on both paths.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one Activity per kept appointment across all given calendars, in calendar order
        /// and then in the order Outlook's restricted collection yields them; getNewGroup and
        /// getNewActivity supply the instances that get filled in.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApp = null;
            try
            {
                try
                {
                    // A FileNotFoundException is retried once only when its message carries the
                    // MK_E_UNAVAILABLE text; any other FileNotFoundException is rethrown to the
                    // caller.
                    try
                    {
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("(Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(ex);

                        // Try to re-get the Outlook process.
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException comex)
                {
                    ApplicationLog.WriteError(comex);

                    // if it's not running, start it
                    outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session object is used only for GetFolderFromID, while the MAPI namespace
                // below serves default-folder and category lookups.
                var session = InvokeMember(outlookApp, StringLookup.Lookup(22982), System.Reflection.BindingFlags.GetProperty);

                var activities = new List<Activity>();

                OutlookGroups groups = new OutlookGroups();

                var ns = InvokeMember(outlookApp, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");
                // If reading categories raises a COMException, no category groups are added, so
                // GetGroup later falls back to each calendar's default group.
                try
                {
                    var categoryColl = (System.Collections.IEnumerable)InvokeMember(ns, "Categories", System.Reflection.BindingFlags.GetProperty);
                    foreach (var category in categoryColl)
                    {
                        var group = getNewGroup();
                        group.DisplayName = InvokeMember(category, "Name", System.Reflection.BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        // The Outlook colour index goes through MapOutlookColorToColor, which
                        // throws ArgumentOutOfRangeException outside 0–25, and this catch does not
                        // handle that exception.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", System.Reflection.BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(categoryColl);
                }
                catch (COMException)
                {
                }

                // The filter selects items that overlap the window. Dates are formatted with the
                // current culture's short "g" pattern, so the text Outlook parses depends on that
                // culture. The Start/End strict comparisons exclude items that only touch a
                // boundary.
                string restrictString = "[Start] < '" + to.ToString("g") + "' And " + "[End] > '" + from.ToString("g") + "'";

                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    object calendarFolder;
                    // A calendar with a null id means the profile's default calendar folder;
                    // otherwise the stored id is resolved through the session.
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        calendarFolder = InvokeMember(ns, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9); // 9 = olFolderCalendar
                    }
                    else
                    {
                        calendarFolder = InvokeMember(session, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    }
                    object calendarItems = InvokeMember(calendarFolder, "Items", System.Reflection.BindingFlags.InvokeMethod);


                    // Each calendar gets its own default group, named and coloured from the
                    // calendar settings. SetDefaultGroup swaps out the previous calendar's
                    // default, while category groups loaded above persist across calendars.
                    Group defaultGroup = getNewGroup();
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.Color = outlookCalendar.Color;
                    groups.SetDefaultGroup(defaultGroup);

                    InvokeMember(calendarItems, StringLookup.Lookup(23293), System.Reflection.BindingFlags.InvokeMethod, StringLookup.Lookup(23286), false);
                    // IncludeRecurrences is set before Restrict is called, so the restricted
                    // collection includes occurrences of recurring appointments.
                    InvokeMember(calendarItems, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);
                    object filteredCalendarItems = InvokeMember(calendarItems, "Restrict", System.Reflection.BindingFlags.InvokeMethod, restrictString);


                    // Title groups are keyed per calendar, so the same title in two calendars
                    // yields two separate groups.
                    Dictionary<string, Group> categoryGroups = new Dictionary<string, Group>();


                    var currentItem = InvokeMember(filteredCalendarItems, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);

                    while (currentItem != null)
                    {
                        DateTime start = (DateTime)InvokeMember(currentItem, "Start", System.Reflection.BindingFlags.GetProperty);
                        DateTime end = (DateTime)InvokeMember(currentItem, "End", System.Reflection.BindingFlags.GetProperty);
                        bool allDayEvent = (bool)InvokeMember(currentItem, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);

                        // The Restrict result is checked again here. A timed event must overlap
                        // the window and have a positive length. For example, with a window of
                        // 09:00–17:00, an event from 08:00 to 10:00 passes, but a zero-length
                        // event at 12:00 does not. An all-day event passes only if its unshifted
                        // start is no later than the shifted start date of from.
                        if ((!allDayEvent && start <= to && end >= from && start < end) ||
                            (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            string title = InvokeMember(currentItem, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();

                            string body = InvokeMember(currentItem, "Body", System.Reflection.BindingFlags.GetProperty).ToString();

                            string location = InvokeMember(currentItem, "Location", System.Reflection.BindingFlags.GetProperty).ToString();

                            string sourceId = InvokeMember(currentItem, StringLookup.Lookup(23088), System.Reflection.BindingFlags.GetProperty).ToString();

                            string details = InvokeMember(currentItem, StringLookup.Lookup(23103), System.Reflection.BindingFlags.GetProperty).ToString();

                            Activity activity = getNewActivity();
                            activity.SourceId = sourceId;
                            activity.DisplayName = title + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

                            string categoryName = InvokeMember(currentItem, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();

                            string tooltipDescription;
                            // When both body and details are present they are joined with a
                            // newline; when only one is present, concatenating with the empty
                            // other gives just that one; when neither is present, the text is
                            // empty.
                            if (!string.IsNullOrEmpty(body) || !string.IsNullOrEmpty(details))
                            {
                                if (!string.IsNullOrEmpty(body) && !string.IsNullOrEmpty(details))
                                {
                                    tooltipDescription = "" + body + Environment.NewLine + details;
                                }
                                else
                                {
                                    tooltipDescription = "" + body + details; 
                                }
                                
                            }
                            else
                            {
                                tooltipDescription = "";
                            }

                            activity.TooltipDescription = tooltipDescription;

                            // With categories on, only the first category of a semicolon-separated
                            // list picks the group, falling back to the default; otherwise groups
                            // are made per title.
                            if (useCategories)
                            {
                                activity.Group = groups.GetGroup(categoryName);
                            }
                            else
                            {
                                string name = title;
                                // The lowercase key makes grouping case-insensitive: "Standup" and
                                // "standup" share a group whose DisplayName, colour and SourceId
                                // come from whichever spelling appeared first.
                                if (!categoryGroups.ContainsKey(name.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = name;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(name);
                                    newGroup.SourceId = name;
                                    categoryGroups.Add(name.ToLower(), newGroup);
                                }

                                activity.Group = categoryGroups[name.ToLower()];
                            }

                            // Both descriptions are rebuilt from the display name plus the
                            // combined body/details text, replacing the tooltip assigned just
                            // above.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

                            // All-day events are stretched across the whole requested window and
                            // marked inactive. Timed events are clipped to the window; for
                            // example, an event from 08:00 to 10:00 in a window of 09:00–17:00
                            // becomes 09:00–10:00.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                activity.StartTime = (from > start) ? from : start;
                                activity.EndTime = (to < end) ? to : end;
                            }
                            activities.Add(activity);
                        }
                        // The current item is released before GetNext fetches the following one,
                        // so only one appointment is held at a time.
                        Marshal.ReleaseComObject(currentItem);
                        currentItem = InvokeMember(filteredCalendarItems, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(filteredCalendarItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Always creates an Outlook instance rather than attaching to a running one. It throws
        /// InvalidOperationException when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApp = null;
            try
            {
                Type outLookType = Type.GetTypeFromProgID("Outlook.Application");
                if(outLookType == null)
                {
                    throw new InvalidOperationException("Outlook is not installed on this machine.");
                }
                outlookApp = Activator.CreateInstance(outLookType);
                object outLookNamespace = InvokeMember(outlookApp, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");
                // The namespace's Folders collection is the top level of the tree. It is walked
                // with an empty path at depth 0.
                object profiles = InvokeMember(outLookNamespace, "Folders", System.Reflection.BindingFlags.GetProperty);

                var result = new List<OutlookCalendarFolder>();
                AddFolders(result, "" , profiles, 0);
                Marshal.ReleaseComObject(outLookNamespace);
                Marshal.ReleaseComObject(profiles);

                return result;
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }

        }

        /// <summary>
        /// Appends every folder whose DefaultItemType is 1, using a backslash-joined path of names
        /// from the top level. Depths 0 and 1 are always descended. Deeper folders are descended
        /// only when they are calendars themselves. For example, Mailbox\Inbox\Project is still
        /// listed, but folders inside a mail folder at depth 2 are not visited.
        /// </summary>
        static void AddFolders(List<OutlookCalendarFolder> folders, string path, object parentFolder, int depth)
        {
            object item = InvokeMember(parentFolder, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
            while (item != null)
            {
                // A failure on one folder is logged and that folder is skipped. The finally block
                // still releases it and advances with GetNext, so the loop keeps going.
                try
                {
                    int defaultItemType = (int)InvokeMember(item, "DefaultItemType", System.Reflection.BindingFlags.GetProperty);
                    object name = InvokeMember(item, "Name", System.Reflection.BindingFlags.GetProperty);

                    // 1 = appointment items
                    if (defaultItemType == 1)
                    {
                        object id = InvokeMember(item, "EntryID", System.Reflection.BindingFlags.GetProperty);
                        folders.Add(new OutlookCalendarFolder()
                        {
                            Name = (string.IsNullOrEmpty(path) ? name.ToString() : path + "\\" + (name == null ? null : name.ToString())),
                            Id = id.ToString()
                        });
                    }

                    object subFolder = InvokeMember(item, "Folders", System.Reflection.BindingFlags.GetProperty);
                    if (defaultItemType == 1 || depth <= 1)
                        AddFolders(folders, (string.IsNullOrEmpty(path) ? name.ToString() : path + "\\" + (name == null ? null : name.ToString())), subFolder, depth + 1);
                    Marshal.ReleaseComObject(subFolder);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(item);
                    item = InvokeMember(parentFolder, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                }
            }

        }

        /// <summary>
        /// Late-bound call on the object's runtime type: flags choose between property get,
        /// property set and method call, and args are passed through as the member's arguments.
        /// </summary>
        static object InvokeMember(object unknownObject, string memberName, System.Reflection.BindingFlags flags, params object[] args)
        {
            return unknownObject.GetType().InvokeMember(memberName, flags, null, unknownObject, args);
        }
    }
}
