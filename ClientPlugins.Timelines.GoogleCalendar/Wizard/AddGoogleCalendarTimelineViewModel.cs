/*
 * Drives the wizard page that connects a Google account and picks calendars for a new or existing
 * Google Calendar timeline. For a new timeline, the Authorize command runs Edit, which gets
 * credentials under a random key made for this page and then loads the account's calendars under
 * that same key. For an existing timeline, OnViewLoaded loads calendars under the timeline's own
 * key and pre-checks the ones it already shows. When the wizard asks to move on, CanMoveToNextPage
 * runs OkInternal on the UI dispatcher, which builds or updates the timeline from the title and
 * the checked calendars and hands it to the wizard state. OnCancel can stop a running
 * authorization through the token source it shares with Edit.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using Google.Apis.Auth.OAuth2;
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Core;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.Helpers;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    /// <summary>
    /// This is the only page of the wizard: GetNextPage returns null and IsLastPage is true, so
    /// CanMoveToNextPage works as the finish step.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        // Unique key of the google calendar timeline, before it is "OK"-ed
        private readonly string randomGuid = Guid.NewGuid().ToString();

        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Only Authenticate sets this, and it is cleared when authorization throws. A new timeline
        /// can't be saved while it is null, and ConnectionSuccessful reads it.
        /// </summary>
        private UserCredential credentials;
        /// <summary>
        /// Exists only while Edit awaits authorization. Edit's finally block resets it to null,
        /// which is how OnCancel tells whether an authorization is running.
        /// </summary>
        private CancellationTokenSource source;

        // command on top with "Authorize" button => User is sent to authorization website
        public DelegateCommand AuthorizeCommand
        {
            get { return this.authorizeCommand; }
            private set { this.authorizeCommand = value; }
        }

        // property related to textbox where you enter "Title" of created timeline
        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;
                this.OnPropertyChanged("Title");
            }
        }

        // property related to info message  with  text "You are connected/or not"
        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }
            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;
                // Raises change notices for the two status properties, not for this one, so the
                // view re-reads ConnectionSuccessful whenever the status message is shown or
                // hidden.
                this.OnPropertyChanged("ConnectionFailed");
                this.OnPropertyChanged("ConnectionSuccessful");
            }
        }

        // last error, shown to the user when set
        public Exception Error
        {
            get { return this.error; }
            set
            {
                // Compares by reference, so any new exception instance goes on to ShowError and
                // the ErrorMessage notice.
                if (this.error == value)
                {
                    return;
                }

                this.error = value;
                ViewHelper.ShowError(this.WindowHost, this.error);
                this.OnPropertyChanged("ErrorMessage");
            }
        }

        // list of all calendars connected to the users google account
        public GoogleCalendarListItem[] CalendarList
        {
            get { return this.calendarList; }
            set
            {
                if (this.calendarList == value)
                {
                    return;
                }

                this.calendarList = value;
                this.OnPropertyChanged("CalendarList");
            }
        }

        // property of the UI setting visibility of google calendars
        public bool CalendarListVisible
        {
            get { return this.calendarListVisible; }
            set
            {
                if (this.calendarListVisible == value)
                {
                    return;
                }

                this.calendarListVisible = value;
                this.OnPropertyChanged("CalendarListVisible");
            }
        }

        // help topic shown when connecting to google fails
        public string ConnectionErrorHelpTopic
        {
            get { return this.connectionErrorHelpTopic; }
            set
            {
                if (this.connectionErrorHelpTopic == value)
                {
                    return;
                }

                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        // returns state related to connection to google
        public bool ConnectionSuccessful
        {
            // An existing timeline counts as connected without fresh credentials, while a new one
            // needs them. Any error makes this false: for example, a new timeline gets
            // credentials, then calendar loading throws, and the result is false.
            get { return (this.State.EditedTimeline != null || this.credentials != null) && this.Error == null; }
        }

        public AddGoogleCalendarTimelineViewModel(
            ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            this.Name = Translation.Current["ADD_GOOGLECALENDAR_TIMELINE"];
            this.Title = Translation.Current["ADD_GOOGLECALENDAR_TIMELINE"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;

            // fires when the "Authorize" button is clicked => user is directed to the authorization site
            this.AuthorizeCommand = new DelegateCommand(this.Edit);
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            // Because this is async void, the wizard does not wait for it, so an edited timeline's
            // title and calendars can appear after the page is shown.
            base.OnViewLoaded(isReloaded);

            // when an existing timeline is edited, take its name and load its calendars
            bool timelineWasNotCreatedYet = this.State.EditedTimeline == null;
            if (!timelineWasNotCreatedYet)
            {
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? Translation.Current["ADD_GOOGLECALENDAR_TIMELINE"]
                    : this.State.EditedTimeline.DisplayName;

                // This is async void, so a failed calendar list load is shown, not thrown.
                try
                {
                    await this.LoadCalendarList();
                }
                catch (Exception e)
                {
                    this.Error = e;
                }
            }

            // authorization is only possible for a new timeline
            this.AuthorizeCommand.CanExecute = timelineWasNotCreatedYet;
        }

        // method that is connected to "Authorize" command button
        private async void Edit()
        {
            // A new attempt starts without the last attempt's error and status.
            this.Error = null;
            this.ConnectionStatusVisible = false;
            // The busy state stays on until the finally block below, whether authorization
            // succeeds, fails or is cancelled.
            this.IsRefreshing = true;

            // the user may cancel while waiting for the authorization
            this.ShowCancelButton = true;

            // Each attempt gets a fresh token source, which OnCancel cancels and disposes.
            this.source = new CancellationTokenSource();

            try
            {
                await this.Authenticate(this.source.Token);
            }
            catch (OperationCanceledException)
            {
                // cancelled by the user
            }
            catch (Exception e)
            {
                // Clears any credentials left from an earlier attempt, so a new timeline can't be
                // saved with them after a failed retry.
                this.credentials = null;
                this.Error = e;
            }
            finally
            {
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                this.source = null;
            }

            // Calendars load even after a cancelled or failed authorization, and an error here
            // replaces whatever Error the authorization left.
            try
            {
                await this.LoadCalendarList();
            }
            catch (Exception e)
            {
                this.Error = e;
            }

            // Tells the view to refresh ScreenText now that the attempt is over.
            this.OnPropertyChanged("ScreenText");

            // Showing the status last means ConnectionSuccessful is read only after credentials
            // and Error are both final.
            this.ConnectionStatusVisible = true;
        }

        // Authentication to google calendar  code
        private async Task<bool> Authenticate(CancellationToken cancellationToken)
        {
            // The random key ties these credentials to the calendar list load and, once OK is
            // pressed, to the new timeline's TimelineKey.
            this.credentials = await this.googleCalendarService
                .GetCredentialsAsync(this.randomGuid, cancellationToken);

            return this.credentials != null;
        }

        private async Task LoadCalendarList()
        {
            // For a new timeline this is null, so the list is fetched under the page's random key
            // and nothing is pre-checked.
            var editedTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            if (editedTimeline == null)
            {
                this.CalendarList = await this.googleCalendarService.GetCalendarList(this.randomGuid);
            }
            else
            {
                this.CalendarList = await this.googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
                // Pre-checks the calendars the timeline already shows: with CalendarsToShow = {a,
                // c} and a list of a, b, c, items a and c start checked.
                if (editedTimeline.CalendarsToShow != null)
                {
                    EnumerableHelper.Each(this.CalendarList, item =>
                    {
                        if (editedTimeline.CalendarsToShow.Contains(item.Id))
                        {
                            item.IsChecked = true;
                        }
                    });
                }
            }

            // Reached only when loading succeeds, so a throw leaves the list hidden.
            this.CalendarListVisible = true;
        }

        // creates or updates the timeline from the entered data
        private bool OkInternal()
        {
            this.ConnectionStatusVisible = false;

            GoogleCalendarTimeline calendarTimeline;
            if (this.State.EditedTimeline == null)
            {
                // Without credentials a new timeline is refused silently: no Error is set and the
                // status stays hidden.
                if (this.credentials == null)
                {
                    return false;
                }

                calendarTimeline = (GoogleCalendarTimeline)this.timelineFactory.Create(
                    GoogleCalendarPlugin.SourceTypeName, "Google Calendar");

                calendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                // Reuses the key that the credentials and the calendar list were fetched under, so
                // the saved timeline finds them again.
                calendarTimeline.TimelineKey = this.randomGuid;
                calendarTimeline.SourceAddress = string.Empty;
            }
            else
            {
                calendarTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            }

            calendarTimeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["ADD_GOOGLECALENDAR_TIMELINE"] : this.Title;
            // A blank title falls back to the translated default name, and every save resets the
            // refresh interval to 10 minutes.
            calendarTimeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // CalendarList is null if it was never loaded; then no calendar is enabled.
            var calendarsToShow = (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(u => u.IsChecked).ToArray();
            // The checked items become the saved ids; for example, three listed with two checked
            // gives two ids. With none checked, Error is set, the status is shown and false keeps
            // the wizard open.
            if (!calendarsToShow.Any())
            {
                this.Error = new ArgumentException("You need to enable at least one calendar.");
                this.ConnectionStatusVisible = true;
                return false;
            }

            calendarTimeline.CalendarsToShow = calendarsToShow.Select(u => u.Id).ToArray();

            // Only new timelines are added, and edited ones are updated in place through the
            // wizard state.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(calendarTimeline);
            }
            else
            {
                this.State.UpdateTimeline(calendarTimeline);
            }

            return true;
        }

        private bool OkOnDispatcher()
        {
            // Invoke blocks the calling task until OkInternal finishes on the UI thread.
            // OkInternal must run there because it sets bound properties and may show an error.
            return Application.Current.Dispatcher.Invoke(new Func<bool>(this.OkInternal));
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // stop a running authorization and close the dialog
            if (this.source != null)
            {
                // Cancelling makes the awaited authorization end with OperationCanceledException,
                // which Edit swallows before its finally block clears source.
                this.source.Cancel();
                this.source.Dispose();

                // Closes the dialog as cancelled only while an authorization is running; otherwise
                // this override does nothing.
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Runs the save in a task and awaits it, and the returned bool decides whether the
            // wizard finishes.
            return await Task.Factory
                .StartNew<bool>(this.OkOnDispatcher);
        }
    }
}
