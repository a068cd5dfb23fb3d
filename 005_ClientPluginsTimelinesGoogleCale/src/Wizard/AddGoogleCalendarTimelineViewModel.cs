/*
 * Wizard page that adds a new Google Calendar timeline or edits an existing one. In add mode, the
 * authorize command gets a Google credential under a freshly generated profile key and then loads
 * that account's calendar list. In edit mode, the list is loaded when the view loads, using the
 * existing timeline's key, and earlier selections are pre-checked. Moving forward runs on the UI
 * dispatcher, needs at least one checked calendar, fills in the timeline and adds or updates it in
 * the wizard state. Authorize and OnCancel share the cancellation token source so that cancelling
 * can abort a pending authorization.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		private DelegateCommand authorizeCommand;
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		private string connectionErrorHelpTopic;

		public DelegateCommand AuthorizeCommand
		{
			get { return this.authorizeCommand; }
			private set { this.authorizeCommand = value; }
		}

		public string Title
		{
			get { return this.title; }
			set
			{
				if (this.title == value) return;
				this.title = value;
				OnPropertyChanged("Title");
			}
		}

		/// <summary>
		/// Also raises IsCanMoveToNextPage so bound controls re-query whether the wizard may
		/// advance whenever the status panel is shown or hidden.
		/// </summary>
		public bool ConnectionStatusVisible
		{
			get { return connectionStatusVisible; }
			set
			{
				if (connectionStatusVisible == value) return;
				connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
				OnPropertyChanged("IsCanMoveToNextPage");
			}
		}

		/// <summary>
		/// The setter shows an error dialog through ViewHelper each time a different exception is
		/// assigned; assigning the same instance again shows nothing.
		/// </summary>
		public Exception Error
		{
			get { return error; }
			set
			{
				if (error == value) return;
				error = value;
				ViewHelper.ShowError(this.WindowHost, error);
				OnPropertyChanged("Error");
			}
		}
		
		public GoogleCalendarListItem[] CalendarList
		{
			get { return this.calendarList; }
			set
			{
				if (this.calendarList == value) return;
				this.calendarList = value;
				OnPropertyChanged("CalendarList");
			}
		}

		public bool CalendarListVisible
		{
			get { return this.calendarListVisible; }
			set
			{
				if (this.calendarListVisible == value) return;
				this.calendarListVisible = value;
				OnPropertyChanged("CalendarListVisible");
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get { return this.connectionErrorHelpTopic; }
			set
			{
				if (this.connectionErrorHelpTopic == value) return;
				this.connectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		/// <summary>
		/// True in edit mode or once a credential was obtained, and only while no error is
		/// recorded.
		/// </summary>
		public bool ConnectionSuccessful
		{
			get { return (State.EditedTimeline != null || userCredential != null) && Error == null; }
		}

		/// <summary>
		/// A new GUID for each view model; it is both the credential profile key and, in add mode,
		/// the new timeline's TimelineKey, tying the timeline to the credential requested under it.
		/// </summary>
		private readonly string googleProfileKey = Guid.NewGuid().ToString();

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			Name = Translation.Current["AddGoogleTimeline"];
			Title = Translation.Current["AddGoogleTimeline"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		/// <summary>
		/// In edit mode the title falls back to the default text when the timeline has no display
		/// name, and authorization is disabled because the timeline already carries its key.
		/// </summary>
		public async override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			bool editMode = State.EditedTimeline != null;
			if (editMode)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["AddGoogleTimeline"] : State.EditedTimeline.DisplayName;

				await OnQueryCalendarList();
			}

			AuthorizeCommand.CanExecute = !editMode;
		}

		/// <summary>
		/// Cancellation is swallowed silently, while other failures clear the credential and report
		/// the error. The calendar list is queried even after a failure or cancel, and its own
		/// error is caught separately.
		/// </summary>
		async void Authorize()
		{
			try
			{
				IsRefreshing = true;
				ShowCancelButton = true;

				cancellationTokenSource = new CancellationTokenSource();

				await InitUserCredential(cancellationTokenSource.Token);

			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				userCredential = null;
				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Clearing the source makes OnCancel do nothing once authorization has finished.
				cancellationTokenSource = null;
			}

			try
			{
				await OnQueryCalendarList();
			}
			catch (Exception ex)
			{
				Error = ex;
			}

			OnPropertyChanged("JsonCredential");
			// The status panel is shown after every outcome, success or failure.
			ConnectionStatusVisible = true;
		}

		async Task<bool> InitUserCredential(CancellationToken cancellationToken)
		{
			userCredential = await googleCalendarService.GetCredentialsAsync(googleProfileKey, cancellationToken);
			return userCredential != null;
		}

		/// <summary>
		/// New timelines query with the freshly authorized profile key; edited ones use their
		/// stored TimelineKey and re-check calendars whose Id appears in CalendarsToShow.
		/// </summary>
		async Task OnQueryCalendarList()
		{
			var timeline = (GoogleCalendarTimeline)State.EditedTimeline;

			if (timeline == null)
			{
				CalendarList = await googleCalendarService.GetCalendarList(googleProfileKey);
			}
			else
			{
				CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

				if (timeline.CalendarsToShow != null)
				{
					EnumerableHelper.Each(CalendarList, v => { if (timeline.CalendarsToShow.Contains(v.Id)) v.IsChecked = true; });
				}
			}

			CalendarListVisible = true;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// OnMoveForward sets bound properties and may show a dialog, so it is marshalled onto
			// the UI thread from a background task.
			return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(OnMoveForward));
		}

		private bool OnMoveForward()
		{
			// Hidden first so a failed validation below can re-show it.
			ConnectionStatusVisible = false;

			GoogleCalendarTimeline timeline;

			if (State.EditedTimeline == null)
			{
				if (userCredential == null)
				{
					// In add mode without a credential, the page refuses to advance without
					// reporting an error.
					return false;
				}

				timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
				timeline.SourceAddress = "";
				timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				timeline.TimelineKey = googleProfileKey;
			}
			else
			{
				timeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["GoogleCalendarAccount"] : Title;
			timeline.UpdateInterval = TimeSpan.FromMinutes(1);

			var calendarsToShow = CalendarList.Where(v => v.IsChecked).ToArray();

			// With no calendar checked, an error is shown and false keeps the wizard on this page.
			if (calendarsToShow.Any() == false)
			{
				Error = new ArgumentException("SelectAtLeastOneCalendar");
				ConnectionStatusVisible = true;
				return false;
			}

			timeline.CalendarsToShow = calendarsToShow.Select(v => v.Id).ToArray();

			// New timelines are added to the wizard state; edited ones are updated in place.
			if(State.EditedTimeline == null)
			{
				State.AddTimeline(timeline);
			}
			else
			{
				State.UpdateTimeline(timeline);
			}

			return true;
		}

		UserCredential userCredential;

		/// <summary>
		/// This is the only page: no next page, and IsLastPage is always true.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage
		{
			get { return true; }
		}

		/// <summary>
		/// Acts only while an authorization is pending: it cancels it, disposes the source and
		/// closes the wizard with Cancel.
		/// </summary>
		protected override void OnCancel()
		{
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();

				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		CancellationTokenSource cancellationTokenSource = null;
	}
}
