/*
 * Immutable record holding a run's exchange result, stability and release flags, elapsed
 * milliseconds, pass flag and optional leg inventory.
 */
namespace ZalvoLio.App.Services;

internal sealed record CdnChecksumQaOutcome(
    CdnChecksumQaResult Exchange,
    bool EpochStable,
    bool DisconnectAcknowledged,
    bool HelperListenerReleased,
    long OverallElapsedMilliseconds,
    bool Passed,
    CdnChecksumQaLegInventory? EligibleLegs = null)
{
    /// <summary>
    /// Gives an outcome with every flag false, zero elapsed time, no legs and a null Exchange, so
    /// readers must not dereference Exchange.
    /// </summary>
    internal static CdnChecksumQaOutcome Refused() => new(
        Exchange: null!,
        EpochStable: false,
        DisconnectAcknowledged: false,
        HelperListenerReleased: false,
        OverallElapsedMilliseconds: 0,
        Passed: false,
        EligibleLegs: null);
}
