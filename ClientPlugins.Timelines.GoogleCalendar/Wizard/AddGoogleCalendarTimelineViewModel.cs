/*
 * A wizard page that connects a Google Calendar timeline and picks which of its calendars to show.
 * When an existing timeline is being edited, its calendar list is loaded as soon as the view
 * loads. For a new timeline, the user runs AuthorizeCommand, which obtains a credential under a
 * cancellable token and then loads the list. When the wizard asks whether it can move on, the
 * checked calendars are written into a new or the edited timeline, and that timeline is handed to
 * the wizard state.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    
    public DelegateCommand AuthorizeCommand { get; private set; }
    private string _title;
    /// <summary>
    /// A new GUID for each page instance. The credential request, the calendar-list fetch and the
    /// new timeline's TimelineKey all use it, which ties the stored credential to the timeline that
    /// is created.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();
    private bool _connectionStatusVisible;
    private Exception _connectionError;
    private GoogleCalendarListItem[] _calendarList;
    private bool _calendarListVisible;
    private string _connectionErrorHelpTopic;
    /// <summary>
    /// Set only by Authorize(CancellationToken) and cleared when sign-in fails. A non-null value
    /// marks a new timeline as authorized, which both ConnectionSuccessful and CanMoveToNextPageGui
    /// test.
    /// </summary>
    private UserCredential? _userCredential;
    /// <summary>
    /// Non-null only while a sign-in is running; OnCancel uses it to stop that sign-in, and the
    /// finally block in Authorize clears it.
    /// </summary>
    private CancellationTokenSource? _authorizationCancellationTokenSource;
    
    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;
        
        Name = Translation.Current[TranslationKey.Connect];
        Title = Translation.Current[TranslationKey.Connect];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public string Title
    {
        set
        {
            if (_title == value) return;

            _title = value;

            OnPropertyChanged(nameof(Title));
        }

        get
        {
            return _title;
        }
    }

    public bool ConnectionStatusVisible
    {
        set
        {
            if (_connectionStatusVisible == value) return;

            _connectionStatusVisible = value;

            OnPropertyChanged(nameof(ConnectionStatusVisible));
            // ConnectionSuccessful is announced as well, so bindings re-read it whenever the
            // status area is shown or hidden.
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }

        get
        {
            return _connectionStatusVisible;
        }
    }

    public Exception Error
    {
        set
        {
            if (_connectionError == value)
                return;

            _connectionError = value;

            // A new error is shown to the user at once through the window host; assigning the same
            // exception again returns before this line.
            ViewHelper.ShowError(WindowHost, _connectionError);
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }

        get
        {
            return _connectionError;
        }
    }

    public GoogleCalendarListItem[]? CalendarList
    {
        set
        {
            if (_calendarList == value)
                return;
            
            _calendarList = value;

            OnPropertyChanged(nameof(CalendarList));
        }

        get
        {
            return _calendarList;
        }
    }

    public bool CalendarListVisible
    {
        set
        {
            if (_calendarListVisible == value)
                return;

            _calendarListVisible = value;

            OnPropertyChanged(nameof(CalendarListVisible));
        }

        get
        {
            return _calendarListVisible;
        }
    }
    
    public string ConnectionErrorHelpTopic
    {
        set
        {
            if (_connectionErrorHelpTopic == value)
            {
                return;
            }

            _connectionErrorHelpTopic = value;

            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }

        get
        {
            return _connectionErrorHelpTopic;
        }
    }

    public bool ConnectionSuccessful
    {
        get
        {
            // With no edited timeline and no credential, this is true whatever Error holds, so an
            // untried page does not look failed. Once either one exists, success means Error is
            // null; for example, an authorized new timeline whose list load failed yields false.
            return State.EditedTimeline != null || _userCredential != null ? Error == null : true;
        }
    }

    /// <summary>
    /// This is async void, so failures from LoadCalendarList must be caught here because no caller
    /// can observe them.
    /// </summary>
    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        if (State.EditedTimeline != null)
        {
            Title = String.IsNullOrEmpty(State.EditedTimeline?.DisplayName) ? Translation.Current[TranslationKey.Connect] : State.EditedTimeline.DisplayName;

            try
            {
                await LoadCalendarList();
            }
            catch (Exception error)
            {
                Error = error;
            }
        }

        // Sign-in is offered only for new timelines, since an edited timeline reuses the key it
        // already stores.
        AuthorizeCommand.CanExecute = State.EditedTimeline == null;
    }

    async void Authorize()
    {
        try
        {
            IsRefreshing = true;
            ShowCancelButton = true;

            _authorizationCancellationTokenSource = new CancellationTokenSource();

            // A cancelled sign-in lands in the empty OperationCanceledException catch, so no error
            // is shown and _userCredential stays as it was.
            await Authorize(_authorizationCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            _userCredential = null;

            Error = error;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;

            _authorizationCancellationTokenSource = null;
        }

        // Runs only with an authorization, since loading the list without one would start the
        // sign-in again with no way to cancel it.
        try
        {
            // Runs only with an authorization, since loading the list without one would start the
            // sign-in again with no way to cancel it.
            if (_userCredential != null)
                await LoadCalendarList();
        }
        catch (Exception error)
        {
            Error = error;
        }

        // This is raised before the assignment so bindings refresh even when
        // ConnectionStatusVisible is already true and the setter returns early.
        OnPropertyChanged(nameof(ConnectionStatusVisible));

        ConnectionStatusVisible = true;
    }
    
    async Task<bool> Authorize(CancellationToken cancellationToken)
    {
        // The credential may come back null; the returned flag reports that, although the command
        // handler ignores it.
        var credentials = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);

        _userCredential = credentials;

        return _userCredential != null;
    }
    
    public override async Task<bool> CanMoveToNextPage()
    {
        // Invokes CanMoveToNextPageGui on the application dispatcher from a task, because it sets
        // bound properties and may show an error.
        return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => CanMoveToNextPageGui()));
    }

    /// <summary>
    /// Called so we can execute code that needs to run in main thread when user finished adding
    /// </summary>
    bool CanMoveToNextPageGui()
    {
        ConnectionStatusVisible = true;

        GoogleCalendarTimeline timeline;

        if (State.EditedTimeline == null)
        {
            // Without a credential nothing is created, and the wizard is allowed to finish without
            // adding a timeline.
            if (_userCredential != null)
            {
                var googleCalendarTimeline = (GoogleCalendarTimeline) timelineFactory.Create(
                    GoogleCalendarPlugin.SourceTypeName,
                    GoogleCalendarPlugin.TimelineTypeName);

                googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                googleCalendarTimeline.TimelineKey = timelineKey;
                googleCalendarTimeline.SourceAddress = "";
                
                timeline = googleCalendarTimeline;
            }
            else
            {
                return true;
            }
        }
        else
        {
            timeline = (GoogleCalendarTimeline) State.EditedTimeline;
        }

        timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[TranslationKey.Timeline];
        // The refresh interval is fixed at 30 minutes for both new and edited timelines.
        timeline.UpdateInterval = TimeSpan.FromMinutes(30);
        
        // CalendarList is null if authorization or loading failed before this point, which leaves
        // nothing selected.
        var selectedCalendars = (CalendarList ?? []).Where(d => d.IsChecked).ToArray();

        // For example, three listed calendars with none checked produce an error, hide the status
        // area and return false, so the page stays open.
        if (!selectedCalendars.Any())
        {
            Error = new ArgumentException("Any calendar should be selected");
            ConnectionStatusVisible = false;

            return false;
        }

        timeline.CalendarsToShow = selectedCalendars.Select(d => d.Id).ToArray();
        
        // The same object is either added as new or written back as the edited timeline, depending
        // on how the page was opened.
        if (State.EditedTimeline == null)
        {
            State.AddTimeline(timeline);
        }
        else
        {
            State.UpdateTimeline(timeline);
        }

        return true;
    }

    public override WizardModel<TimelineEditorWizardState>? GetNextPage()
    {
        // This is the only page, so there is nothing to move to.
        return null;
    }

    public override bool IsLastPage
    {
        get
        {
            return true;
        }
    }

    protected override void OnCancel()
    {
        // Acts only while a sign-in is running: it cancels that sign-in's token and then asks the
        // window to close. At any other time, Cancel does nothing here.
        if (_authorizationCancellationTokenSource != null)
        {
            _authorizationCancellationTokenSource.Cancel();
            _authorizationCancellationTokenSource.Dispose();

            OnCloseRequested(MessageButtons.Cancel);
        }
    }
    
    async Task LoadCalendarList()
    {
        // The cast yields null for a new timeline, so the list is fetched with this page's key; an
        // edited timeline uses its stored key instead.
        var timeline = (GoogleCalendarTimeline) State.EditedTimeline;

        if (timeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

            if (timeline.CalendarsToShow != null)
            {
                // Items whose Id is in the saved CalendarsToShow start checked, so an edit shows
                // the current selection.
                EnumerableHelper.Each(CalendarList, d =>
                {
                    if (timeline.CalendarsToShow.Contains(d.Id))
                        d.IsChecked = true;
                });
            }
        }

        // The list is shown only after a fetch succeeds; an exception skips this line and leaves
        // the list hidden.
        CalendarListVisible = true;
    }
}
