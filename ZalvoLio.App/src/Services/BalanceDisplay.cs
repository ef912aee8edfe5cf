using System.Globalization;

namespace ZalvoLio.App.Services;

/// <summary>
/// Pure formatting for the Account balance line. A parseable amount is
/// shown with two decimals and a $ prefix; anything else is shown as
/// received.
/// </summary>
internal static class BalanceDisplay
{
    /// <summary>
    /// Formats the amount for display. Absent or blank renders the
    /// unavailable text — callers pass their successfully-loaded PUBLIC
    /// top-up hint there, so the row keeps conveying how to add funds.
    /// </summary>
    public static string GetText(string? amount, string unavailable)
    {
        if (string.IsNullOrWhiteSpace(amount))
        {
            return unavailable;
        }

        // Nonnegative values take the plain $ form; negative ones put
        // the sign in front of the $.
        if (!decimal.TryParse(amount, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            // Text that does not parse is returned unchanged.
            return amount;
        }

        // Rounds to two places and always uses '.' regardless of the user's culture. For example,
        // "12" becomes "$12.00" and "-3.5" becomes "-$3.50".
        var formatted = value.ToString("0.00", CultureInfo.InvariantCulture);
        return value < 0 ? "-$" + formatted.TrimStart('-') : "$" + formatted;
    }
}
