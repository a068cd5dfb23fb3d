/*
 * Holds the groups used while importing Outlook appointments, together with a single replaceable
 * default group. Category groups are added through the inherited List methods. SetDefaultGroup
 * installs each calendar's fallback, and GetGroup resolves an appointment's category text to a
 * group, falling back to that default. MapOutlookColorToColor turns an Outlook category colour
 * index into a ColorHelper colour value.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Also present as an element of the list once set, so list searches in GetGroup can return
        /// it.
        /// </summary>
        Group _defaultGroup;

        /// <summary>
        /// Gets default group.
        /// </summary>
        public Group DefaultGroup
        {
            get
            {
                return _defaultGroup;
            }
        }


        /// <summary>
        /// Sets default group and replace the existing default.
        /// </summary>
        /// <param name="defaultGroup"></param>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // Removing the previous default before adding the new one keeps successive calendars'
            // defaults from piling up in the list. On the first call the field is null and nothing
            // is removed.
            if (this.Contains(this._defaultGroup))
            {
                this.Remove(this._defaultGroup);
            }
            this._defaultGroup = defaultGroup;
            this.Add(this._defaultGroup);
        }

        /// <summary>
        /// Only indexes 0 through 25 are mapped. Any other value throws
        /// ArgumentOutOfRangeException, so callers must pass a value in that range.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:  // Red
                    return ColorHelper.RgbValuesToColor(229, 57, 53);
                case 1:  // Orange
                    return ColorHelper.RgbValuesToColor(251, 140, 0);
                case 2:  // Peach
                    return ColorHelper.RgbValuesToColor(253, 183, 71);
                case 3:  // Yellow
                    return ColorHelper.RgbValuesToColor(255, 193, 7);
                case 4:  // Green
                    return ColorHelper.RgbValuesToColor(67, 160, 71);
                case 5:  // Teal
                    return ColorHelper.RgbValuesToColor(0, 172, 193);
                case 6:  // Olive
                    return ColorHelper.RgbValuesToColor(0, 137, 123);
                case 7:  // Blue
                    return ColorHelper.RgbValuesToColor(30, 136, 229);
                case 8:  // Purple
                    return ColorHelper.RgbValuesToColor(124, 77, 255);
                case 9:  // Maroon
                    return ColorHelper.RgbValuesToColor(230, 124, 115);
                case 10:  // Steel
                    return ColorHelper.RgbValuesToColor(63, 81, 181);
                case 11:  // Dark Steel
                    return ColorHelper.RgbValuesToColor(63, 103, 126);
                case 12:  // Gray
                    return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 13:  // Dark Gray
                    return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14:  // Black
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:  // Dark Red
                    return ColorHelper.RgbValuesToColor(137, 34, 32);
                case 16:  // Dark Orange
                    return ColorHelper.RgbValuesToColor(151, 84, 0);
                case 17:  // Dark Peach
                    return ColorHelper.RgbValuesToColor(230, 190, 101);
                case 18:  // Dark Yellow
                    return ColorHelper.RgbValuesToColor(153, 116, 4);
                case 19:  // Dark Green
                    return ColorHelper.RgbValuesToColor(40, 96, 43);
                case 20:  // Dark Teal
                    return ColorHelper.RgbValuesToColor(0, 103, 116);
                case 21:  // Dark Olive
                    return ColorHelper.RgbValuesToColor(0, 82, 74);
                case 22:  // Dark Blue
                    return ColorHelper.RgbValuesToColor(18, 82, 137);
                case 23:  // Dark Purple
                    return ColorHelper.RgbValuesToColor(74, 46, 153);
                case 24:  // Dark Maroon
                    return ColorHelper.RgbValuesToColor(138, 74, 69);
                case 25:  // Dark Steel
                    return ColorHelper.RgbValuesToColor(63, 103, 126);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }


        /// <summary>
        /// Requires SetDefaultGroup to have been called first. A null or empty string returns the
        /// default. Otherwise only the first non-empty semicolon-separated entry is trimmed and
        /// matched.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (this.DefaultGroup == null)
            {
                throw new Exception("err");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }
            // For example, "Work; Travel" yields "Work", and "; Travel" yields "Travel", because
            // empty entries are dropped.
            string categoryName = categories.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).First().Trim();

            // The match against DisplayName is exact and case-sensitive, and the first match in
            // list order wins. An unknown category falls back to the default group.
            Group foundGroup = this.FirstOrDefault(a => a.DisplayName == categoryName);
            if (foundGroup == null)
            {
                foundGroup = this.DefaultGroup;
            }
            return foundGroup;
        }
    }

}
