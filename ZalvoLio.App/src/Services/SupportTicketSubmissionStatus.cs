/*
 * Submission states, separating tickets created with, without, or lacking logs.
 */
namespace ZalvoLio.App.Services;

internal enum SupportTicketSubmissionStatus
{
    Idle,
    Pending,
    CreatedWithLogs,
    CreatedWithoutLogs,
    CreatedWithoutAvailableLogs,
    Failed,
}
