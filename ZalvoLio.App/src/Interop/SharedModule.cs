/*
 * Static entry points for app-wide native services, covering version and platform strings, a
 * bootstrap config, a call to shared_gc_collect, and log redaction before upload.
 */
namespace ZalvoLio.App.Interop;

using System;
using System.Reflection;

/// <summary>
/// Static interface to the shared module's native functions
/// </summary>
public static class SharedModule
{
    private const string LogRedactionFailure = "Support logs could not be safely prepared.";

    public static string GetAppVersion()
    {
        // The version comes from the managed assembly rather than native code, and the
        // null-forgiving operator assumes the assembly has one.
        return typeof(SharedModule).Assembly.GetName().Version!.ToString();
    }

    public static string GetPlatform()
    {
        return NativeError.CallString(SharedNative.shared_get_platform);
    }

    internal static string CreateWindowsApiBootstrapConfig()
    {
        return NativeError.CallString(SharedNative.shared_create_windows_api_bootstrap_config);
    }

    public static void GcCollect()
    {
        SharedNative.shared_gc_collect();
    }

    /// <summary>
    /// Null input or an embedded NUL character is rejected before native code runs. Every later
    /// failure, from the native call or from strict decoding, is replaced by the same generic
    /// InvalidOperationException.
    /// </summary>
    internal static string RedactLogForUpload(string value)
    {
        if (value is null || value.IndexOf('\0') >= 0)
        {
            throw new InvalidOperationException(LogRedactionFailure);
        }

        try
        {
            var resultPtr = SharedNative.shared_redact_log_for_upload(value, out var resultByteCount);
            return NativeString.ReadAndFreeStrictUtf8(resultPtr, resultByteCount);
        }
        catch (Exception)
        {
            throw new InvalidOperationException(LogRedactionFailure);
        }
    }
}
