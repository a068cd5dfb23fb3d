/*
 * Code-behind for the wizard's add-timeline view. The constructor only builds the layout declared
 * in XAML through InitializeComponent.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using System.Windows.Interop;
using System.Windows.Markup;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
	public AddOutlookCalendarSourceTimelineView()
	{
		InitializeComponent();
	}
}
