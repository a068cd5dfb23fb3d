/*
 * Checks how OutlookGroups picks a group from an Outlook category string and how it maps Outlook
 * colour indexes to ARGB values. Categories that name no known group fall to the default group,
 * and dark colour indexes must look like darker versions of their light ones.
 */
using System;
using System.Drawing;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookGroupsTests
{
    [Fact]
    public void CategoriesChooseTheGroup()
    {
        var groups = new OutlookGroups();
        // Before a default group is set, a category that names no group throws rather than
        // returning null.
        Assert.Throws<Exception>(() => groups.GetGroup("Blue"));

        var blue = new Group { DisplayName = "Blue" };
        var red = new Group { DisplayName = "Red" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(blue);
        groups.Add(red);
        groups.SetDefaultGroup(calendar);

        Assert.Same(blue, groups.GetGroup("Blue"));
        // The categories are split on ';' and trimmed, and the first listed one that names a group
        // wins, so Red beats Blue here.
        Assert.Same(red, groups.GetGroup(" Red ; Blue"));
        Assert.Same(calendar, groups.GetGroup("Green"));
        Assert.Same(calendar, groups.GetGroup(""));

        var work = new Group { DisplayName = "Work" };
        groups.SetDefaultGroup(work);
        Assert.Same(work, groups.GetGroup(null));
        // Setting a new default replaces the old one, so the earlier default no longer shows up
        // when the collection is enumerated.
        Assert.DoesNotContain(calendar, groups);

        Assert.Equal(unchecked((int)0xFF1E88E5), OutlookGroups.MapOutlookColorToColor(7));
        // Index 26 lies past the end of the colour table and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));

        // Each dark category colour is its colour, darker.
        foreach (var (light, dark) in new[] { (0, 15), (1, 16), (3, 18), (4, 19), (5, 20), (6, 21), (7, 22), (8, 23), (9, 24) })
        {
            // Each dark index is its light index plus 15. The dark colour's hue must stay within 2
            // degrees of the light one, its brightness must be lower but at least 0.1, and its
            // saturation must be above 0.3.
            var colour = Color.FromArgb(OutlookGroups.MapOutlookColorToColor(light));
            var darker = Color.FromArgb(OutlookGroups.MapOutlookColorToColor(dark));
            Assert.InRange(darker.GetHue(), colour.GetHue() - 2, colour.GetHue() + 2);
            Assert.InRange(darker.GetBrightness(), 0.1, colour.GetBrightness());
            Assert.True(darker.GetSaturation() > 0.3);
        }
    }
}
