// Stand-in for the calendar REST service (v1.0 calendars, calendar view, mailbox time zone) and for Exchange Web Services (FindItem over a calendar view), serving one JSON file.
// Start: dotnet run --project stubs/Services -- --data FILE --urls "http://localhost:P;https://localhost:Q" (HTTPS with stubs/localhost.crt).
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

// Reads one JSON file named by --data into memory and serves it with Kestrel, using the PEM
// certificate and key found next to the build for HTTPS. Requests under /v1.0 pass a bearer-token
// check in middleware before reaching three GET routes, whose lists go through Page. The EWS route
// is a single POST that checks Basic credentials itself and answers in SOAP. Every route reads the
// same loaded data and never changes it.
var builder = WebApplication.CreateBuilder(args);
var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(builder.Configuration["data"] ?? throw new ArgumentException("--data FILE is required")), JsonSerializerOptions.Web);
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
const int PageSize = 2;

// Calendar REST service: the accepted Bearer token, else 401.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v1.0") && context.Request.Headers.Authorization != $"Bearer {data.Token}")
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is not valid." } });
        return;
    }

    await next();
});

app.MapGet("/v1.0/me/mailboxSettings/timeZone", () => Results.Json(new { value = data.TimeZone }));

app.MapGet("/v1.0/me/calendars", (HttpRequest request) =>
    Page(request, data.Calendars.Select(c => (object)new { id = c.Id, name = c.Name, hexColor = c.HexColor, isDefaultCalendar = c.IsDefaultCalendar })));

app.MapGet("/v1.0/me/calendars/{id}/calendarView", (HttpRequest request, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
{
    var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
    if (calendar == null)
        return Results.NotFound(new { error = new { code = "ErrorItemNotFound", message = "The calendar does not exist." } });

    // Times come back as clock times in the zone the Prefer header names (UTC without one);
    // an all-day item keeps its dates, as the service gives them.
    var prefer = request.Headers["Prefer"].ToString();
    var zoneId = prefer.StartsWith("outlook.timezone=\"") ? prefer[18..prefer.IndexOf('"', 18)] : "UTC";
    var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
    object Time(CalendarItem item, DateTimeOffset time) => new
    {
        dateTime = (item.IsAllDay ? time.Date : TimeZoneInfo.ConvertTime(time, zone).DateTime).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        timeZone = zoneId
    };
    DateTimeOffset Instant(CalendarItem item, DateTimeOffset time) =>
        item.IsAllDay ? new DateTimeOffset(time.Date, zone.GetUtcOffset(time.Date)) : time;

    var items = calendar.Items
        .Where(i => Instant(i, i.Start) < endDateTime && Instant(i, i.End) > startDateTime)
        .OrderBy(i => Instant(i, i.Start))
        .Select(i => (object)new
        {
            id = i.Id, subject = i.Subject, location = new { displayName = i.Location ?? "" }, categories = i.Categories ?? [],
            start = Time(i, i.Start), end = Time(i, i.End), isAllDay = i.IsAllDay
        });
    return Page(request, items);
});

// Exchange Web Services: Basic credentials over HTTPS, FindItem on the calendar folder with a calendar view.
app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
{
    if (!context.Request.IsHttps)
        return Results.StatusCode(403);
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.User}:{data.Password}"));
    if (context.Request.Headers.Authorization != expected)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
        return Results.StatusCode(401);
    }

    XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/", m = Ews.Messages, t = Ews.Types;
    var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
    var findItem = request.Descendants(m + "FindItem").FirstOrDefault();
    var view = findItem?.Element(m + "CalendarView");
    var folder = (string)findItem?.Element(m + "ParentFolderIds")?.Element(t + "DistinguishedFolderId")?.Attribute("Id");

    XElement message;
    if (view == null || folder != "calendar")
    {
        message = new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
            new XElement(m + "MessageText", "Only FindItem on the calendar folder with a CalendarView is served."),
            new XElement(m + "ResponseCode", "ErrorInvalidRequest"));
    }
    else
    {
        var start = ParseEwsTime((string)view.Attribute("StartDate"));
        var end = ParseEwsTime((string)view.Attribute("EndDate"));
        var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;
        // Any shape other than IdOnly gets this same fixed set of fields, and AdditionalProperties
        // is never read. EWS instead returns the fields named by the requested shape and its
        // additional properties.
        var idOnly = (string)findItem.Element(m + "ItemShape")?.Element(t + "BaseShape") == "IdOnly";
        var inView = data.Calendars.First(c => c.IsDefaultCalendar).Items
            .Where(i => i.Start < end && i.End > start).OrderBy(i => i.Start).ToList();
        // ChangeKey is always "1" here, while EWS gives each version of an item its own change
        // key.
        var items = inView.Take(max).Select(i => new XElement(t + "CalendarItem",
            new XElement(t + "ItemId", new XAttribute("Id", i.Id), new XAttribute("ChangeKey", "1")),
            idOnly ? null : new object[]
            {
                new XElement(t + "Subject", i.Subject),
                i.Categories?.Length > 0 ? new XElement(t + "Categories", i.Categories.Select(c => new XElement(t + "String", c))) : null,
                new XElement(t + "Start", EwsTime(i.Start)),
                new XElement(t + "End", EwsTime(i.End)),
                new XElement(t + "IsAllDayEvent", i.IsAllDay ? "true" : "false"),
                i.Location == null ? null : new XElement(t + "Location", i.Location)
            }));
        message = new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
            new XElement(m + "ResponseCode", "NoError"),
            new XElement(m + "RootFolder", new XAttribute("TotalItemsInView", inView.Count),
                new XAttribute("IncludesLastItemInRange", inView.Count <= max ? "true" : "false"),
                new XElement(t + "Items", items)));
    }

    var response = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s.NamespaceName),
        new XElement(s + "Body",
            new XElement(m + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", m.NamespaceName), new XAttribute(XNamespace.Xmlns + "t", t.NamespaceName),
                new XElement(m + "ResponseMessages", message))));
    return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
});

app.Run();

// A page of at most PageSize entries; @odata.nextLink names the next one while any remain.
IResult Page(HttpRequest request, IEnumerable<object> all)
{
    var skip = int.TryParse(request.Query["$skip"], out var n) ? n : 0;
    var list = all.ToList();
    var query = string.Join("&", request.Query.Where(q => q.Key != "$skip").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}").Append($"$skip={skip + PageSize}"));
    var page = new Dictionary<string, object> { ["value"] = list.Skip(skip).Take(PageSize) };
    if (skip + PageSize < list.Count)
        page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?{query}";
    return Results.Json(page);
}

// EWS reads a time without an offset as UTC and writes UTC.
static DateTimeOffset ParseEwsTime(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
static string EwsTime(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

file static class Ews
{
    public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
}

/// <summary>The file: the accepted token, the mailbox's zone, the EWS user and password, the calendars.</summary>
file record CalendarData(string Token, string TimeZone, string User, string Password, Calendar[] Calendars);

file record Calendar(string Id, string Name, string HexColor, bool IsDefaultCalendar, CalendarItem[] Items);

/// <summary>Start and end are instants; an all-day item's are the midnights of the zone it was made in.</summary>
file record CalendarItem(string Id, string Subject, string Location, string[] Categories, DateTimeOffset Start, DateTimeOffset End, bool IsAllDay);
