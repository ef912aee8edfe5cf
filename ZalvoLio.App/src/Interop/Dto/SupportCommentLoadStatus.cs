/*
 * Lists a support comment's load states; default value is Unknown.
 */
namespace ZalvoLio.App.Interop.Dto;

internal enum SupportCommentLoadStatus
{
    Unknown,
    Loading,
    Loaded,
    Error
}
