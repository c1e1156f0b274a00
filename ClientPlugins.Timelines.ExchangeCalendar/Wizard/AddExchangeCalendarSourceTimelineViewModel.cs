/*
 * A single wizard page that adds a new Exchange calendar timeline or edits an existing one, using
 * Office 365 credentials to list the account's calendars. When an existing timeline is being
 * edited, OnViewLoaded restores its title, interval and stored credentials, then runs
 * TestConnection. TestConnection refreshes the token, loads the calendar list and ticks the
 * calendars saved earlier. CanMoveToNextPage runs Validate on the UI dispatcher; Validate
 * normalizes the interval and calls Save, which writes the credentials and the ticked calendars
 * into the timeline and adds or updates it in State. OnCancel uses _cancellationTokenSource, which
 * is shared with TestConnection, to stop a test that is still running.
 */
using System;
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
using System.Globalization;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// Starts false and is set to true only when an existing timeline is being edited.
        /// TestConnection passes its negation as the first argument of RefreshTokenSilentlyAsync,
        /// so a new timeline passes true and an edited one passes false.
        /// </summary>
        private bool _authenticationWasCanceled;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Holds a value only while TestConnection runs; its finally block sets it back to null.
        /// OnCancel reads it to decide whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand;
            set => _testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value)
                    return;

                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => _noCalendarsSelectedMessageVisible;
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                    return;

                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;

                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;

                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                    return;

                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalendarService = office365CalendarService;
            // Name and Title start from the same translated text; OnViewLoaded replaces Title when
            // an existing timeline is edited.
            Name = Translation.Current[TranslationKeys.Add_ExchangeCalendar_Timeline_Name];
            Title = Translation.Current[TranslationKeys.Add_ExchangeCalendar_Timeline_Name];
            // The value is a number of seconds: Save passes it to TimeSpan.FromSeconds, so "60"
            // means one minute.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A new timeline does not reach this branch, so it waits for the user to run the
            // connection test.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[TranslationKeys.AddExchangeCalendarSourceTimeline_DefaultTimelineName]
                    : State.EditedTimeline.DisplayName;
                // This cast assumes the edited timeline is an ExchangeCalendarTimeline; any other
                // type throws InvalidCastException here.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // TotalSeconds is a double, so one hour becomes "3600", but 90.5 seconds becomes
                // "90.5". Validate later fails int.TryParse on that text and resets it to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                if (timeline.AccessToken != null)
                {
                    // Stored credentials are restored only when the timeline has an access token;
                    // otherwise the refresh works from whatever global credentials already exist.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                // The flag must be set before TestConnection, which reads it synchronously before
                // its first await.
                _authenticationWasCanceled = true;
                TestConnection();
                // TestConnection is async void and returns at its first await, so this line runs
                // while the test may still be in progress. A failed test sets the command back to
                // true through TestConnectionVisibility.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Async void: every exception is caught inside, because callers cannot observe it. The
        /// property setters run after ConfigureAwait(false) continuations and may fire change
        /// notifications off the UI thread.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // Both awaits use ConfigureAwait(false), so the rest of the method, including the
                // catch and finally blocks, may run on a thread-pool thread.
                await _authentication.RefreshTokenSilentlyAsync(!_authenticationWasCanceled, _cancellationTokenSource.Token).ConfigureAwait(false);
                await LoadCalendarViewModelItems().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception error)
            {
                Error = error;
                ApplicationLog.WriteError(error);
                // Changing the command's state is marshalled to the UI thread. This lets the user
                // retry after a failure, even in edit mode where OnViewLoaded had disabled the
                // command.
                Application.Current.Dispatcher.Invoke<bool>(TestConnectionVisibility);
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                CalendarListVisible = false;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // After this, OnCancel sees null and does nothing, because no test is running any
                // more.
                _cancellationTokenSource = null;
            }
        }

        private async Task LoadCalendarViewModelItems()
        {
            // The cast yields null for a new timeline, and the null-conditional check below covers
            // that case.
            var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await _office365CalendarService.GetCalendarViewModelItems();
            if (editedTimeline?.SelectedCalendars != null)
            {
                // Ticks the calendars whose Id is in the saved selection. For example, saved ids
                // {a, b} with loaded ids {a, c} tick only a; b is dropped silently because it is
                // not in the list.
                CalendarList.Each(calendar => { if (editedTimeline.SelectedCalendars.Contains(calendar.Id)) { calendar.IsChecked = true; } });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Returns true only when at least one calendar is ticked and the timeline has been added
        /// or updated. If CalendarList is still null because no test has succeeded, Where throws
        /// and the catch reports the error.
        /// </summary>
        private bool Save()
        {
            try
            {
                // In edit mode the timeline in State is changed in place. The changes below
                // therefore stay on that object even when Save later returns false.
                var timeline = State.EditedTimeline == null ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarPlugin.TimelineName, ExchangeCalendarPlugin.TimelineName) : (ExchangeCalendarTimeline)State.EditedTimeline;
                if (State.EditedTimeline == null)
                {
                    timeline.SourceTypeName = ExchangeCalendarPlugin.TimelineName;
                }
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[TranslationKeys.AddExchangeCalendarSourceTimeline_DefaultTimelineName] : Title;
                // When Save is called through Validate, UpdateInterval already parses as an int.
                // An empty value falls back to 60 seconds.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.Color = GetColor();
                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
                // Both token cache property entries are removed. SerializedTokenCache is set again
                // below only when the credentials hold one.
                timeline.Properties.TryRemove(ExchangeCalendarTimeline.SerializedTokenCachePropertyKey, out _);
                timeline.Properties.TryRemove(ExchangeCalendarTimeline.TokenCachePropertyKey, out _);
                timeline.AccessToken = _credentials.AccessToken;
                timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the credentials' serialized cache is stored as an int.
                    timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }
                timeline.SourceAddress = "";
                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();
                if (selectedCalendars.Any())
                {
                    NoCalendarsSelectedMessageVisible = false;
                    // Only the ids of the ticked calendars are kept; the next edit uses them to
                    // restore the ticks.
                    timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();
                    if (this.State.EditedTimeline == null)
                    {
                        this.State.AddTimeline(timeline);
                    }
                    else
                    {
                        this.State.UpdateTimeline(timeline);
                    }
                    return true;
                }
                // The result of the message box is discarded; the flag set next is what Validate
                // checks.
                _ = ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationKeys.No_calendars_selected_message], Translation.Current[TranslationKeys.Timeline], MessageButtons.Ok);
                NoCalendarsSelectedMessageVisible = true;
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
            }
            return false;
        }

        /// <summary>
        /// Returning no next page together with IsLastPage makes this single page the whole wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Only acts while a connection test is running: it cancels the token, disposes the source
        /// and closes the wizard. At any other time this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            // Read once: TestConnection's finally block may null the field on another thread.
            var cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run keeps the caller off the UI thread, and ValidateOnDispatcher then blocks
            // that pool thread until Validate finishes on the dispatcher.
            return Task.Run(ValidateOnDispatcher);
        }

        private bool TestConnectionVisibility()
        {
            // The assignment enables the command and also returns true, which gives the method the
            // Func<bool> shape that Dispatcher.Invoke<bool> expects.
            return TestConnectionCommand.CanExecute = true;
        }

        private bool ValidateOnDispatcher()
        {
            return Application.Current.Dispatcher.Invoke<bool>(Validate);
        }

        private int GetColor()
        {
            // An edited timeline keeps its current color; a new one gets a fixed RGB value.
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor(0x40, 0x75, 0x9E);
        }

        private bool Validate()
        {
            // Any text that is not an int, such as "abc" or "90.5", is replaced with "60" before
            // Save parses it.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "60";
            }
            if (Save())
                return true;
            // The connection status is shown for failures other than an empty calendar selection,
            // such as an exception in Save. The empty-selection case already showed its own
            // message.
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
            return false;
        }
    }
}
