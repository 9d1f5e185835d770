/*
 * Extends the plugin timeline with settings for a calendar connection: display color, access
 * token, serialized token cache and its format, expiry, calendar id and selected calendars. Each
 * property reads and writes an entry in the base timeline's Properties collection under its own
 * name, so the values live with the timeline rather than in fields of this class.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
{
	public int Color
	{
		get => GetPropertyValueOrDefault<int>(nameof(Color));
		// Keys come from nameof, so renaming a property changes its key and values stored under
		// the old name would no longer be found.
		set => Properties[nameof(Color)] = value;
	}

	public string AccessToken
	{
		get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
		set => Properties[nameof(AccessToken)] = value;
	}

	public int[] SerializedTokenCache
	{
		get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
		set => Properties[nameof(SerializedTokenCache)] = value;
	}

	public string ValidUntilUtc
	{
		get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
		set => Properties[nameof(ValidUntilUtc)] = value;
	}

	public string SerializedTokenCacheFormat
	{
		get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
		set => Properties[nameof(SerializedTokenCacheFormat)] = value;
	}

	public string ExchangeCalendarId
	{
		get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
		set => Properties[nameof(ExchangeCalendarId)] = value;
	}

	public string[] SelectedCalendars
	{
		get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
		set => Properties[nameof(SelectedCalendars)] = value;
	}

	public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
