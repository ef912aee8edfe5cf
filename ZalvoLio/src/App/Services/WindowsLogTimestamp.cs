/*
 * Formats a UTC DateTime as invariant ISO 8601 text with milliseconds and Z.
 */
using System.Globalization;

namespace ZalvoLio.App.Services;

internal static class WindowsLogTimestamp
{
    public static string Format(DateTime utcNow) =>
        utcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
