// Stand-in for Google.Apis.Calendar.v3's CalendarService: the calendar list, colour and event list requests only.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        /// <summary>Setting (environment variable) that points the service at another address; unset, the public one is used.</summary>
        public const string BaseUriVariable = "GOOGLE_CALENDAR_BASE_URI";

        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";

        /// <summary>
        /// Unlike the library, which never reads this variable, this stub takes the address from
        /// the environment variable when it is set; a set BaseUriOverride still wins.
        /// </summary>
        public override string BaseUri => GetEffectiveUri(BaseUriOverride, Environment.GetEnvironmentVariable(BaseUriVariable) ?? "https://www.googleapis.com/calendar/v3/");

        public override string BasePath => "calendar/v3/";

        public override string BatchUri => GetEffectiveUri(null, "https://www.googleapis.com/batch/calendar/v3");

        public override string BatchPath => "batch/calendar/v3";

        public override IList<string> Features => Array.Empty<string>();

        public virtual CalendarListResource CalendarList { get; }

        public virtual ColorsResource Colors { get; }

        public virtual EventsResource Events { get; }

        public class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    /// <summary>A GET request; each parameter a property sets is declared here by name.</summary>
    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service) => InitParameters();

        public override string HttpMethod => "GET";

        /// <summary>
        /// The library's calendar requests also declare common query parameters such as fields,
        /// key, prettyPrint and quotaUser; here a request declares only the parameters it adds
        /// itself.
        /// </summary>
        protected void AddParameter(string name, string type) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        public virtual ListRequest List() => new ListRequest(service);

        public class ListRequest : CalendarBaseServiceRequest<CalendarList>
        {
            public ListRequest(IClientService service) : base(service) => AddParameter("pageToken", "query");

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string RestPath => "users/me/calendarList";
        }
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service) => this.service = service;

        public virtual GetRequest Get() => new GetRequest(service);

        public class GetRequest : CalendarBaseServiceRequest<Colors>
        {
            public GetRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "get";

            public override string RestPath => "colors";
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        /// <summary>
        /// The library's events list request has many more parameters, such as maxResults, orderBy
        /// and q; this stub has only the calendar id and these four.
        /// </summary>
        public class ListRequest : CalendarBaseServiceRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                AddParameter("calendarId", "path");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
                AddParameter("pageToken", "query");
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw { get; private set; }

            /// <summary>Lower bound (exclusive) of an event's end; sent as UTC.</summary>
            public virtual DateTimeOffset? TimeMinDateTimeOffset
            {
                get => Utilities.GetDateTimeOffsetFromString(TimeMinRaw);
                set => TimeMinRaw = Utilities.GetStringFromDateTimeOffset(value);
            }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw { get; private set; }

            /// <summary>Upper bound (exclusive) of an event's start; sent as UTC.</summary>
            public virtual DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => Utilities.GetDateTimeOffsetFromString(TimeMaxRaw);
                set => TimeMaxRaw = Utilities.GetStringFromDateTimeOffset(value);
            }

            /// <summary>True expands recurring events into their single instances.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string RestPath => "calendars/{calendarId}/events";
        }
    }
}
