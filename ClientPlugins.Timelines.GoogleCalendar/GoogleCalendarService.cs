/*
 * Reads a Google account's calendar list and events with read-only calendar access. Each public
 * call builds a short-lived CalendarService through GetCalendarServiceAsync, which signs in via
 * GoogleWebAuthorizationBroker using tokens persisted in a FileDataStore. The timelineKey picks
 * which stored token is used. Calendar colors are fetched lazily on the first GetCalendarEvents
 * call, kept in CalendarColors, and passed to GoogleApiService for every later event query.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Color = System.Windows.Media.Color;
using ColorDrawing = System.Drawing.Color;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarService
  {
    private readonly FileDataStore _tokenStore;
    private readonly string _clientSecret;
    private readonly string _clientId;
    /// <summary>
    /// Stays null until LoadColors fills it; setting CalendarColors back to null makes the next
    /// event query fetch colors again.
    /// </summary>
    private IDictionary<string, ColorDefinition> _colors;

    public IDictionary<string, ColorDefinition> CalendarColors { get => _colors; set => _colors = value; }

    public GoogleCalendarService(string keyPath)
    {
      _clientSecret = string.Empty;
      _clientId = string.Empty;

      // Passing true makes keyPath a full directory path rather than a folder name under the
      // user's application data.
      _tokenStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
      try
      {
        var secrets = new ClientSecrets()
        {
          ClientId = _clientId,
          ClientSecret = _clientSecret
        };

        var scopes = new string[] { CalendarService.Scope.CalendarReadonly };

        // timelineKey is the user key under which the token is stored, so each timeline keeps its
        // own sign-in; the null receiver leaves the broker's default browser flow in place.
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, timelineKey, cancellationToken, _tokenStore, null).ConfigureAwait(false);
      }
      catch (ArgumentException)
      {
        // Only ArgumentException is rewrapped; other failures, including cancellation, reach the
        // caller unchanged.
        throw new Exception("Could not authorize access to the calendar.");
      }
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
      // Colors are loaded once per instance, using a separate service that is disposed before the
      // events query.
      if (CalendarColors == null)
        await LoadColors(timelineKey);

      using var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

      return await GoogleApiService.GetCalendarEventsAsync(calendarService, @from, to, calendarIds, CalendarColors).ConfigureAwait(false);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
      using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

      var calendarList = await GoogleApiService.GetCalendarListAsync(service);

      // Every item starts unchecked; the caller decides which calendars are selected.
      return calendarList.Items.Select(ToGoogleCalendarListItem).ToArray();
    }

    private async Task LoadColors(string timelineKey)
    {
      using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

      CalendarColors = await GoogleApiService.GetColorsAsync(service);
    }

    private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
    {
      // Each service built here runs authorization again, which is answered from the token store
      // after the first sign-in; the caller disposes it.
      UserCredential credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

      return new CalendarService(new BaseClientService.Initializer()
      {
        HttpClientInitializer = credential,
        ApplicationName = "ManicTime"
      });
    }

    private Color ToColor(int colorArgb)
    {
      var systemColor = ColorDrawing.FromArgb(colorArgb);
      // Splits the packed ARGB value into channels, for example 0xFF336699 gives A 255, R 0x33, G
      // 0x66, B 0x99.
      return Color.FromArgb(systemColor.A, systemColor.R, systemColor.G, systemColor.B);
    }

    private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry calendarListEntry)
    {
      return new GoogleCalendarListItem()
      {
        IsChecked = false,
        Summary = calendarListEntry.Summary,
        Id = calendarListEntry.Id,
        Description = calendarListEntry.Description,
        BackgroundColor = new System.Windows.Media.SolidColorBrush(ToColor(Finkit.ManicTime.Shared.Helpers.ColorHelper.ToArgb(calendarListEntry.BackgroundColor)))
      };
    }

  }
}
