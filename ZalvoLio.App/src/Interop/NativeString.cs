/*
 * Reads strings that native code allocated and returns every non-null pointer to
 * shared_free_string. A string is read either up to its NUL terminator or as an exact-length
 * buffer decoded as strict UTF-8.
 */
namespace ZalvoLio.App.Interop;

using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class NativeString
{
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Sets an upper bound of 4 MiB, or 4,194,304 bytes, for a redacted log buffer.
    /// </summary>
    private const int MaxUploadRedactionBytes = 4 * 1024 * 1024;

    public static string? ReadAndFree(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // The free sits in finally so the native string is released even if the read throws.
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            SharedNative.shared_free_string(ptr);
        }
    }

    /// <summary>
    /// Copies an exact redaction buffer and rejects invalid UTF-8 instead of returning replacement characters.
    /// </summary>
    internal static string ReadAndFreeStrictUtf8(IntPtr ptr, int byteCount)
    {
        if (ptr == IntPtr.Zero)
        {
            throw new InvalidOperationException("Support logs could not be safely prepared.");
        }

        try
        {
            // The byte just past the buffer must be the NUL terminator; for a byteCount of 5, the
            // byte at offset 5 is checked. The range test runs first, so an out-of-range count is
            // never used as an offset.
            if (byteCount < 0 || byteCount > MaxUploadRedactionBytes ||
                Marshal.ReadByte(ptr, byteCount) != 0)
            {
                throw new InvalidOperationException("Support logs could not be safely prepared.");
            }

            var data = new byte[byteCount];
            if (byteCount > 0)
            {
                Marshal.Copy(ptr, data, 0, byteCount);
            }

            return StrictUtf8.GetString(data);
        }
        finally
        {
            SharedNative.shared_free_string(ptr);
        }
    }
}
