/*
 * Prepares notification text for display: it formats timestamps in a given zone and culture, and
 * splits out one confirm-email link. Both methods hand back their input unchanged when parsing or
 * validation fails.
 */
using System.Globalization;

namespace ZalvoLio.App.Services;

internal static class NotificationPresentation
{
    internal static string FormatTimestamp(
        string value,
        CultureInfo culture,
        TimeZoneInfo zone)
    {
        // A value without an offset is read as UTC; the result is shown in zone using the
        // culture's short date and time pattern "g".
        if (!DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var timestamp))
        {
            return value;
        }

        return TimeZoneInfo.ConvertTime(timestamp, zone).ToString("g", culture);
    }

    internal static (string Text, Uri? Primary, string Tail) ConfirmationLink(string body)
    {
        const string prefix = "https://app.vless.io/confirm-email?";
        var start = body.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return (body, null, "");

        var end = start;
        // The scan stops at whitespace, quotes or angle brackets; trailing punctuation is trimmed
        // next, so "…?t=abc)." becomes "…?t=abc".
        while (end < body.Length && !char.IsWhiteSpace(body[end]) &&
               body[end] is not ('"' or '\'' or '<' or '>'))
            end++;
        var candidate = body[start..end].TrimEnd('.', ',', ';', '!', ')');
        // The prefix match ignores case, but the link is accepted only with https, this exact
        // host, port 443, no user info and exactly this path.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var primary) ||
            primary.Scheme != Uri.UriSchemeHttps ||
            primary.Host != "app.vless.io" ||
            primary.Port != 443 ||
            primary.UserInfo.Length != 0 ||
            primary.AbsolutePath != "/confirm-email")
        {
            return (body, null, "");
        }

        // Tail starts right after the trimmed link, so any trimmed punctuation stays in Tail.
        var text = body[..start];
        return (text, primary, body[(start + candidate.Length)..]);
    }
}
