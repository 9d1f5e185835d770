/*
 * Holds the app registration values and Microsoft Graph permission scopes that the Office 365
 * sign-in code requests.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    public static string[] GraphScopes = {
        "User.Read",
        "Calendars.Read",
        "email",
        "openid"
    };
}
