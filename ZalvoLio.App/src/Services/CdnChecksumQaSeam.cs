/*
 * Immutable positional records that only carry data, with record value equality and no logic of
 * their own.
 */
namespace ZalvoLio.App.Services;

/// <summary>
/// The last three values default to null, so callers may pass only the first ten.
/// </summary>
internal sealed record CdnChecksumQaResult(CdnChecksumQaStatus Status, int LogicalRequests, int EchoResponseBytes,
    int GoogleResponseBytes, string ExpectedBodySha256, string EchoedBodySha256, string EchoResponseSha256,
    string GoogleResponseSha256, bool ExpectedExitMatched, long ElapsedMilliseconds, string? FailurePhase = null,
    string? FailureCode = null, int? HttpStatus = null);
internal sealed record CdnChecksumQaBinding(string LegSha256, int HelperPid, DateTimeOffset HelperStartUtc, string HelperPath);
internal sealed record CdnChecksumQaLegDescriptor(string LegSha256, string UplinkDescriptorSha256, string DownlinkDescriptorSha256);
/// <summary>
/// Equality compares Legs by reference, so two inventories whose legs match but sit in separate
/// lists are not equal.
/// </summary>
internal sealed record CdnChecksumQaLegInventory(DateTimeOffset ObservedUtc, int EligibleCount,
    IReadOnlyList<CdnChecksumQaLegDescriptor> Legs, string SortedSetSha256);
