/*
 * Theme choices; System is zero, so an unset value follows System.
 */
namespace ZalvoLio.App.Services;

internal enum ThemeMode
{
    System,
    Light,
    Dark,
}
