/*
 * Drives a wizard page that connects to an Office 365 calendar and saves the chosen calendars as
 * an ExchangeCalendarTimeline. When the view loads, OnViewLoaded copies settings and any stored
 * token from the timeline being edited and then runs TestConnection. TestConnection refreshes the
 * token silently and fills the calendar list through LoadCalendarList, ticking the calendars the
 * timeline already had. When the user moves on, CanMoveToNextPage runs SaveCredentials on the UI
 * dispatcher to build or update the timeline and add it to the wizard state. The
 * cancellationTokenSource field is shared by the running test and OnCancel, which cancels that
 * test and closes the wizard.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        /// <summary>
        /// Set to true just before the load-time test; TestConnection passes its negation as the
        /// first argument of RefreshTokenSilentlyAsync.
        /// </summary>
        private bool _shouldForceRefresh;
        /// <summary>
        /// Source of the test currently running, or null when none runs; OnCancel acts only when it
        /// is set.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        private string updateIntervalValue;
        /// <summary>
        /// Holds whole seconds as text when filled from an edited timeline; SaveCredentials parses
        /// it, and an empty value becomes 300 seconds.
        /// </summary>
        public string UpdateInterval
        {
            get { return updateIntervalValue; }
            set
            {
                // Skips PropertyChanged when nothing changed; every property here follows this
                // pattern, and for Error and CalendarList the test compares references, so a new
                // array with equal items still notifies.
                if (updateIntervalValue == value)
                {
                    return;
                }

                updateIntervalValue = value;

                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string titleValue;
        public string Title
        {
            get { return titleValue; }
            set
            {
                if (titleValue == value)
                {
                    return;
                }

                titleValue = value;

                OnPropertyChanged(nameof(Title));
            }
        }

        private bool connectionStatusVisibleValue;
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisibleValue; }
            set
            {
                if (connectionStatusVisibleValue == value)
                {
                    return;
                }

                connectionStatusVisibleValue = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        private bool isAuthSuccessValue;
        public bool IsAuthSuccess
        {
            get { return isAuthSuccessValue; }
            set
            {
                if (isAuthSuccessValue == value)
                {
                    return;
                }

                isAuthSuccessValue = value;

                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        private Exception errorValue;
        public Exception Error
        {
            get { return errorValue; }
            set
            {
                if (errorValue == value)
                {
                    return;
                }

                errorValue = value;

                OnPropertyChanged(nameof(Error));
            }
        }

        private bool noCalendarsSelectedMessageVisibleValue;
        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisibleValue; }
            set
            {
                if (noCalendarsSelectedMessageVisibleValue == value)
                {
                    return;
                }

                noCalendarsSelectedMessageVisibleValue = value;

                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        private string connectionErrorHelpTopicValue;
        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopicValue; }
            set
            {
                if (connectionErrorHelpTopicValue == value)
                {
                    return;
                }

                connectionErrorHelpTopicValue = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        private bool calendarListVisibleValue;
        public bool CalendarListVisible
        {
            get { return calendarListVisibleValue; }
            set
            {
                if (calendarListVisibleValue == value)
                {
                    return;
                }

                calendarListVisibleValue = value;

                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        private Office365CalendarViewModelItem[] calendarListValue;
        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarListValue; }
            set
            {
                if (calendarListValue == value)
                {
                    return;
                }

                calendarListValue = value;

                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        /// Stores the services and sets page defaults; the credentials object is what
        /// TestConnection refreshes and SaveCredentials later copies into the timeline.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;

            Name = Translation.Current[Translations.AddExchangeCalendarTimelineTitle];
            Title = Translation.Current[Translations.AddExchangeCalendarTimelineTitle];
            UpdateInterval = Translation.Current[Translations.Every30Minutes];
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // Left executable so the user can retry the connection test at any time.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Edit mode: the cast below throws if the edited timeline is not an
            // ExchangeCalendarTimeline.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Translations.AddExchangeCalendarTimelineTitle] : State.EditedTimeline.DisplayName;
                var calendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Written in invariant culture so SaveCredentials can parse it back, e.g. a
                // 30-minute interval becomes "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Seeds the shared credentials from the stored token, so the test that follows
                // works with this timeline's account.
                if (calendarTimeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
                }
            }

            _shouldForceRefresh = true;
            TestConnection();
            TestConnectionCommand.CanExecute = true;
        }

        /// <summary>
        /// Runs as async void, so every failure must be handled inside; after ConfigureAwait(false)
        /// the rest may run off the UI thread.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            // A fresh source per call lets the finally block tell whether a newer test has
            // replaced this one.
            var testCancellationTokenSource = new CancellationTokenSource();

            try
            {
                try
                {
                    IsRefreshing = true;
                    ShowCancelButton = true;
                    cancellationTokenSource = testCancellationTokenSource;

                    await _authentication.RefreshTokenSilentlyAsync(!_shouldForceRefresh, testCancellationTokenSource.Token).ConfigureAwait(false);

                    await LoadCalendarList().ConfigureAwait(false);

                    // Set only after both the token refresh and the list load succeed.
                    IsAuthSuccess = true;
                }
                catch (Exception ex)
                {
                    // Any exception from the refresh or the list load ends up here and is shown
                    // through Error and ConnectionStatusVisible.
                    Error = ex;
                    ConnectionStatusVisible = true;
                    IsAuthSuccess = false;
                    ApplicationLog.WriteError(ex);
                    CalendarListVisible = false;
                    // Marshalled to the UI thread because this catch may run on a pool thread
                    // after ConfigureAwait(false).
                    Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
                }
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Setting this to null marks that no test is running, which OnCancel relies on; a
                // newer test's source is left in place.
                Interlocked.CompareExchange(ref cancellationTokenSource, null, testCancellationTokenSource);
            }
        }

        /// <summary>
        /// The as-style cast is not used, so EditedTimeline null gives a null calendarTimeline and
        /// new timelines keep each item's default IsChecked.
        /// </summary>
        private async Task LoadCalendarList()
        {
            var calendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            var items = await _office365CalenderService.GetCalendarViewModelItems();
            CalendarList = items;
            if (calendarTimeline != null && calendarTimeline.SelectedCalendars != null)
            {
                // Ticks items whose Id is among the saved ids, e.g. saved ["a","c"] over items a,
                // b, c ticks a and c only.
                CalendarList.Each(it => it.IsChecked = calendarTimeline.SelectedCalendars.Contains(it.Id));
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Task.Run plus Dispatcher.Invoke returns a task while doing the check and save on the UI
        /// thread, where SaveCredentials shows a message box.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Replaces any text that is not a whole number with the translated default before
                // saving.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = Translation.Current[Translations.Every30Minutes];
                }

                if (SaveCredentials())
                {
                    return true;
                }

                // Shows the connection error only when the failure was not the no-calendars case,
                // which has its own message.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;

                return false;
            }));
        }

        /// <summary>
        /// Returns true once the timeline is filled and added or updated in the wizard state;
        /// returns false after showing a message or storing the exception in Error.
        /// </summary>
        private bool SaveCredentials()
        {
            try
            {
                ExchangeCalendarTimeline calendarTimeline;
                // Creates a new timeline in add mode, otherwise edits the existing one in place.
                if (State.EditedTimeline == null)
                {
                    calendarTimeline = (ExchangeCalendarTimeline)timelineFactory.Create(Office365Timeline.Id, Office365Timeline.Id);
                    calendarTimeline.SourceTypeName = Office365Timeline.Id;
                }
                else
                {
                    calendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                calendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Translations.AddExchangeCalendarTimelineTitle] : Title;
                // Interpreted as seconds, e.g. "900" gives 15 minutes; a non-numeric value throws
                // and is caught below.
                calendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                calendarTimeline.Color = GetColor();
                // Drops older token properties so only the fields set next carry the token.
                calendarTimeline.Properties.TryRemove(Office365Timeline.Office365ApiToken, out _);
                calendarTimeline.Properties.TryRemove(Office365Timeline.Office365TokenCacheKey, out _);
                calendarTimeline.AccessToken = _credentials.AccessToken;
                calendarTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ExpiresOn);
                calendarTimeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

                if (_credentials.SerializedTokenCache != null)
                {
                    // Copies each element of the cache into an int array; a null cache leaves the
                    // timeline's previous value.
                    calendarTimeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                calendarTimeline.SourceAddress = "";

                // If no list was ever loaded, CalendarList is null, this throws, and the catch
                // reports it through Error.
                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();
                if (selectedCalendars.Any())
                {
                    NoCalendarsSelectedMessageVisible = false;
                    calendarTimeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                    // Add mode adds the timeline to the state; edit mode updates it.
                    if (State.EditedTimeline == null)
                    {
                        State.AddTimeline(calendarTimeline);
                    }
                    else
                    {
                        State.UpdateTimeline(calendarTimeline);
                    }
                    
                }
                else
                {
                    // With no calendar ticked nothing is saved and the page stays open.
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[Translations.PleaseSelectTheCalendarsToShowInTimeline], Translation.Current[Translations.MessageComponentTitle], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure while filling the timeline marks authentication as failed and keeps
                // the page open.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the edited timeline's color; new timelines get the RGB value 201, 203, 207.
        /// </summary>
        private int GetColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(201, 203, 207);
        }

        /// <summary>
        /// No further page; together with IsLastPage this makes the page the wizard's final step.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a test runs: it cancels and disposes that test's source and closes the
        /// wizard with Cancel; with no test running it does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            // Read once, since the test may clear the field on another thread meanwhile.
            var runningTestSource = cancellationTokenSource;
            if (runningTestSource != null)
            {
                runningTestSource.Cancel();
                runningTestSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
