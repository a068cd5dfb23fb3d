using System;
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
        Assert.Throws<Exception>(() => groups.GetGroup("Blue"));

        var blue = new Group { DisplayName = "Blue" };
        var red = new Group { DisplayName = "Red" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(blue);
        groups.Add(red);
        groups.SetDefaultGroup(calendar);

        Assert.Same(blue, groups.GetGroup("Blue"));
        Assert.Same(red, groups.GetGroup(" Red ; Blue"));
        Assert.Same(calendar, groups.GetGroup("Green"));
        Assert.Same(calendar, groups.GetGroup(""));

        var work = new Group { DisplayName = "Work" };
        groups.SetDefaultGroup(work);
        Assert.Same(work, groups.GetGroup(null));
        Assert.DoesNotContain(calendar, groups);

        Assert.Equal(unchecked((int)0xFF1E88E5), OutlookGroups.MapOutlookColorToColor(7));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
