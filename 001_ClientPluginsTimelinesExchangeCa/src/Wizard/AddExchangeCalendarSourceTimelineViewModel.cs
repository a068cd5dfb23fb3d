/*
 * Drives a single-page wizard step that creates or edits an Exchange/Office 365 calendar timeline.
 * When an existing timeline is being edited, OnViewLoaded copies its title, interval and stored
 * token into the page and immediately runs a connection test. TestConnection refreshes the token
 * and loads the calendar list, re-checking calendars the timeline already had selected. When the
 * wizard asks to move on, validation runs on the UI dispatcher and SaveAndClose writes the
 * settings, credentials and checked calendars into a new or the edited timeline. It then hands
 * that timeline to the wizard state's add or update delegate. The cancellation token source is
 * shared by TestConnection and OnCancel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Bindable wizard page model; every property setter below raises a change notification only
    /// when the value actually differs.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        /// <summary>
        /// Set to true only by OnViewLoaded when editing; its negation is passed to
        /// RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
        /// </summary>
        private bool canTestConnection;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while TestConnection is running; OnCancel relies on this to know whether a
        /// test can be cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            this.Name = Translation.Current[TranslationKeys.ExchangeCalendarShortName];
            this.Title = Translation.Current[TranslationKeys.ExchangeCalendarShortName];
            // The interval is held as text for binding and is parsed back to seconds only when
            // saving.
            this.UpdateInterval = $"{Office365CommonConstants.DefaultUpdateIntervalInSeconds}";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // Enabled from the start so a new timeline can be tested manually; OnViewLoaded
            // disables it for edits after the automatic test.
            this.TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value) return;

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value) return;

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        /// <summary>
        /// Compared with Equals, so assigning the same exception object again raises no
        /// notification.
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                if (Equals(error, value)) return;

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value) return;

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value) return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Compared by reference, so changes to an item's IsChecked are not reported through this
        /// property.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (this.State.EditedTimeline != null)
            {
                // The edited timeline is assumed to be an ExchangeCalendarTimeline; any other type
                // makes this cast throw.
                var exchangeCalendarTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? Translation.Current[TranslationKeys.ExchangeCalendarShortName]
                    : this.State.EditedTimeline.DisplayName;
                // Formatted with the invariant culture, so a 300-second interval becomes "300",
                // which int.Parse accepts on save; a fractional value such as 90.5 would later
                // fail int.TryParse and be reset to the default.
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Copies the stored token into the shared credentials first, so the refresh and a
                // later save start from the timeline's existing token.
                if (exchangeCalendarTimeline.AccessToken != null)
                {
                    this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                }

                // Must be set before the call so that TestConnection passes false to the silent
                // refresh for an edited timeline.
                this.canTestConnection = true;
                TestConnection();
                // TestConnection is async void, so this runs once the test reaches its first
                // await, not after it finishes; a failure re-enables the command from the catch
                // block.
                this.TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Exceptions never leave this method: all failures are turned into Error, a visible
        /// connection status and a hidden calendar list.
        /// </summary>
        private async void TestConnection()
        {
            this.Error = null;
            this.ConnectionStatusVisible = false;
            this.NoCalendarsSelectedMessageVisible = false;

            try
            {
                this.IsRefreshing = true;
                this.ShowCancelButton = true;
                this.cancellationTokenSource = new CancellationTokenSource();

                // Because of ConfigureAwait(false), the rest of this method may run off the UI
                // thread, which is why the catch block re-enables the command through the
                // dispatcher.
                await this.authentication.RefreshTokenSilentlyAsync(!this.canTestConnection, this.cancellationTokenSource.Token).ConfigureAwait(false);
                await LoadCalendars().ConfigureAwait(false);

                this.IsAuthSuccess = true;
            }
            catch (Exception err)
            {
                this.Error = err;
                ConnectionStatusVisible = true;
                this.IsAuthSuccess = false;
                ApplicationLog.WriteError(err);
                this.CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(() => EnableTestConnectionCommand());
            }
            finally
            {
                // Clearing the source afterwards makes OnCancel a no-op once no test is running.
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                this.cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// The work is queued on a background task but immediately marshals back to the UI thread
        /// inside ValidateConnectionSettingsAndSave.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(() => ValidateConnectionSettingsAndSave());

        private async Task LoadCalendars()
        {
            // Replaces the whole list on each load, so checks made before a re-test are lost
            // unless they match the edited timeline's saved selection.
            this.CalendarList = await this.office365CalenderService.GetCalendarViewModelItems();

            var editedTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
            {
                // Restores earlier selections by matching calendar Id against the ids stored on
                // the timeline.
                this.CalendarList.Each(d => { if (editedTimeline.SelectedCalendars.Contains(d.Id)) d.IsChecked = true; });
            }

            this.CalendarListVisible = true;
        }

        /// <summary>
        /// Editing keeps the timeline's existing colour; a new timeline gets the RGB colour 45,
        /// 140, 235.
        /// </summary>
        private int GetSelectedColorOrDefault() => this.State.EditedTimeline != null
            ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color
            : ColorHelper.RgbValuesToColor(45, 140, 235);

        private bool SaveAndClose()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (this.State.EditedTimeline == null)
                {
                    // A new timeline comes from the factory using the plugin's timeline and source
                    // type names.
                    timeline = (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarPluginConstants.TimelineTypeName, ExchangeCalendarPluginConstants.SourceTypeName);
                    timeline.SourceTypeName = ExchangeCalendarPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
                }
                timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current[TranslationKeys.ExchangeCalendarShortName] : this.Title;

                // An empty value falls back to the default; otherwise a value already checked by
                // ValidateConnectionSettingsAndSave is parsed, so "300" gives five minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval)
                    ? Office365CommonConstants.DefaultUpdateIntervalInSeconds
                    : int.Parse(this.UpdateInterval));

                timeline.Color = GetSelectedColorOrDefault();

                // Old tokens are discarded
                timeline.Properties.TryRemove("refresh_token", out _);
                timeline.Properties.TryRemove("oauth_refresh_token", out _);

                // The token and its expiry come from the shared credentials object filled during
                // the connection test, and the expiry is stored as ISO 8601 text.
                timeline.AccessToken = this.credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;

                if (this.credentials.SerializedTokenCache != null)
                {
                    // Each element of the token cache is converted to an int before being stored
                    // on the timeline.
                    timeline.SerializedTokenCache = this.credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SourceAddress = "";

                var selectedCalendars = this.CalendarList.Where(d => d.IsChecked).ToArray();

                // At least one calendar must be checked; otherwise a message box is shown, the
                // inline message is flagged and false keeps the wizard open.
                if (selectedCalendars.Any())
                {
                    timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();
                }
                else
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationKeys.NoCalendarsSelected], Translation.Current[TranslationKeys.Timelines], MessageButtons.Ok);
                    this.NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                this.NoCalendarsSelectedMessageVisible = false;

                // Whether a timeline was being edited decides between the state's add and update
                // delegates.
                if (this.State.EditedTimeline == null)
                {
                    this.State.AddTimeline.Invoke(timeline);
                }
                else
                {
                    this.State.UpdateTimeline.Invoke(timeline);
                }

                return true;
            }
            catch (Exception err)
            {
                // A failure during save is reported like a failed connection, and returning false
                // keeps the wizard on this page.
                this.IsAuthSuccess = false;
                this.Error = err;

                return false;
            }
        }

        /// <summary>
        /// This is the only page, so there is no next page and finishing saves directly.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a connection test is running: it cancels the test, disposes the source
        /// and closes the wizard with a Cancel result.
        /// </summary>
        protected override void OnCancel()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// The assignment expression yields true, which lets this be passed to Dispatcher.Invoke as
        /// a function.
        /// </summary>
        private bool EnableTestConnectionCommand() => this.TestConnectionCommand.CanExecute = true;

        private bool ValidateConnectionSettingsAndSave() => Application.Current.Dispatcher.Invoke(() =>
        {
            // Empty or non-integer input such as "abc" is replaced by the default before saving,
            // so the int.Parse in SaveAndClose receives a valid number.
            if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out int interval))
            {
                this.UpdateInterval = $"{Office365CommonConstants.DefaultUpdateIntervalInSeconds}";
            }

            if (SaveAndClose())
                return true;
            else
                this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;

            return false;
        });
    }
}
