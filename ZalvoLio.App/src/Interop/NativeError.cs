/*
 * Turns native failure signals into NativeInteropException, using the text from
 * shared_get_last_error or a fixed fallback message when none is available.
 */
namespace ZalvoLio.App.Interop;

using System;

internal static class NativeError
{
    public static string? GetLastError()
    {
        return NativeString.ReadAndFree(SharedNative.shared_get_last_error());
    }

    /// <summary>
    /// Only a null string counts as failure, so an empty string is returned as a valid result.
    /// </summary>
    public static string CallString(Func<IntPtr> nativeCall)
    {
        var result = NativeString.ReadAndFree(nativeCall());
        if (result is null)
        {
            throw new NativeInteropException(GetLastError() ?? "Unknown native error");
        }

        return result;
    }

    /// <summary>
    /// Only negative results fail, and zero or positive values return silently.
    /// </summary>
    public static void CallVoid(Func<int> nativeCall)
    {
        var result = nativeCall();
        if (result < 0)
        {
            throw new NativeInteropException(GetLastError() ?? "Native call failed");
        }
    }

    /// <summary>
    /// This method always throws; the return type only lets callers write throw
    /// NativeError.Throw().
    /// </summary>
    public static NativeInteropException Throw()
    {
        throw new NativeInteropException(GetLastError() ?? "Unknown native error");
    }
}
