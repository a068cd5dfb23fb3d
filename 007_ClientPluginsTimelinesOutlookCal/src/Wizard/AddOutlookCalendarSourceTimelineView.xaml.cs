using ClientPlugins.Timelines.OutlookCalendar;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Timelines.Views.SourceTimeline;
using Oblatix.ManicTime.Client.UiCommands;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Wpf;
using Oblatix.ManicTime.Frontend.Main.Views;
using Oblatix.ManicTime.Plugins.Timelines;
using ManicTime.Common.Extensions;
using ManicTime.Common.Localization;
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
