/*
 * Names checksum QA outcomes; Passed is zero, so it is the default.
 */
namespace ZalvoLio.App.Services;

internal enum CdnChecksumQaStatus
{
    Passed,
    Refused,
    Failed,
    Cancelled,
    ExitMismatch,
}
