/*
 * Stores string and boolean settings as values under a current-user registry key, each protected
 * with DPAPI current-user scope and marked by a text prefix. WindowsSettingsStorage creates a
 * native settings storage and passes it four pinned managed callbacks, so native code and the
 * managed Get/Put methods go through one static WindowsSettingsValueStore. That store serializes
 * access with a single lock. It also recognizes values without the prefix, decrypts them with a
 * fixed AES-CBC key and rewrites them in the protected form. The constructor converts existing
 * values before it registers any callback, and Dispose releases the native handle before it frees
 * the delegate handles.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZalvoLio.App.Interop;
using SharedNative = ZalvoLio.App.Interop.SharedNative;

namespace ZalvoLio.App.Services;

/// <summary>
/// Windows-specific settings storage backed by the Windows Registry.
/// Provides access to the current user's settings under HKCU\Software\ZalvoLio\Settings.
/// </summary>
internal sealed class WindowsSettingsStorage : IDisposable
{
    /// <summary>
    /// Holds the handle from shared_create_settings_storage; it is zero when creation failed or
    /// after Dispose.
    /// </summary>
    private nint _handle;
    private bool _disposed;

    private const string RegistryPath = @"Software\ZalvoLio\Settings";
    /// <summary>
    /// This AES-128 key is the first 16 bytes of a SHA-256 digest, and ReadLegacy is its only user.
    /// </summary>
    private static readonly byte[] AesKey =
        SHA256.HashData(Encoding.UTF8.GetBytes(@"LEGACY_SETTINGS_KEY_PLACEHOLDER"))[..16];

    /// <summary>
    /// These handles keep the callback delegates reachable; GetFunctionPointerForDelegate does not
    /// root them, and the native side holds only the raw pointers.
    /// </summary>
    private readonly GCHandle _getStringHandle;
    private readonly GCHandle _putStringHandle;
    private readonly GCHandle _getBoolHandle;
    private readonly GCHandle _putBoolHandle;

    /// <summary>
    /// Gets the native handle to the settings storage.
    /// </summary>
    public nint Handle => _handle;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsSettingsStorage"/> class.
    /// Creates the native storage and registers registry callbacks.
    /// </summary>
    /// <exception cref="NativeInteropException">
    /// Thrown when the native storage handle could not be created.
    /// </exception>
    public WindowsSettingsStorage()
    {
        // Ensure the registry key exists
        Registry.CurrentUser.CreateSubKey(RegistryPath)?.Close();

        // The key is opened read-only just to list value names; if it cannot be opened, the list
        // is empty and migration does nothing.
        using (RegistryKey? readKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
        {
            // Each unprefixed value is converted before native code can call in; a value whose
            // rewrite fails is retried on its next read.
            Store.MigrateLegacyValues(readKey?.GetValueNames() ?? Array.Empty<string>());
        }

        // Create delegate instances and pin them to prevent garbage collection
        var getStringDelegate = new SharedNative.SettingsGetStringCallback(OnGetString);
        var putStringDelegate = new SharedNative.SettingsPutStringCallback(OnPutString);
        var getBoolDelegate = new SharedNative.SettingsGetBoolCallback(OnGetBool);
        var putBoolDelegate = new SharedNative.SettingsPutBoolCallback(OnPutBool);

        _getStringHandle = GCHandle.Alloc(getStringDelegate);
        _putStringHandle = GCHandle.Alloc(putStringDelegate);
        _getBoolHandle = GCHandle.Alloc(getBoolDelegate);
        _putBoolHandle = GCHandle.Alloc(putBoolDelegate);

        // Create native settings storage with the managed callbacks
        _handle = SharedNative.shared_create_settings_storage(
            Marshal.GetFunctionPointerForDelegate(getStringDelegate),
            Marshal.GetFunctionPointerForDelegate(putStringDelegate),
            Marshal.GetFunctionPointerForDelegate(getBoolDelegate),
            Marshal.GetFunctionPointerForDelegate(putBoolDelegate));

        // The error is read before Dispose frees the delegates' handles.
        if (_handle == nint.Zero)
        {
            var error = NativeError.GetLastError() ?? "Failed to create SettingsStorage";
            // Dispose skips a zero handle and frees only the GCHandles that are allocated, so it
            // is safe to call on a partly built instance.
            Dispose();
            throw new NativeInteropException(error);
        }
    }

    /// <summary>
    /// Returns a UTF-8 copy in CoTaskMem memory that is not freed here, or a null pointer when the
    /// value is missing or unreadable.
    /// </summary>
    private nint OnGetString(nint keyPtr)
    {
        // A null key pointer becomes the empty-string key.
        string key = Marshal.PtrToStringUTF8(keyPtr) ?? "";
        string? value = ReadEncrypted(key);
        if (value is null) return nint.Zero;
        return Marshal.StringToCoTaskMemUTF8(value);
    }

    private void OnPutString(nint keyPtr, nint valuePtr)
    {
        string key = Marshal.PtrToStringUTF8(keyPtr) ?? "";
        // A null value pointer deletes the setting, while an empty string is encrypted and stored.
        if (valuePtr == nint.Zero)
        {
            DeleteKey(key);
            return;
        }
        WriteEncrypted(key, Marshal.PtrToStringUTF8(valuePtr) ?? "");
    }

    private int OnGetBool(nint keyPtr, int defaultValue)
    {
        string key = Marshal.PtrToStringUTF8(keyPtr) ?? "";
        string? value = ReadEncrypted(key);
        // Only the exact text "1" maps to 1; "0" or "true" maps to 0, and the default is used only
        // when the value is missing or unreadable.
        return value != null ? (value == "1" ? 1 : 0) : defaultValue;
    }

    private void OnPutBool(nint keyPtr, int value) =>
        WriteEncrypted(Marshal.PtrToStringUTF8(keyPtr) ?? "", value != 0 ? "1" : "0");

    public bool GetBool(string key, bool defaultValue)
    {
        var value = ReadEncrypted(key);
        return value != null ? value == "1" : defaultValue;
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so a missing or unreadable value
    /// still comes back as null.
    /// </summary>
    public string GetString(string key) => ReadEncrypted(key)!;

    public void PutString(string key, string value)
    {
        WriteEncrypted(key, value);
    }

    /// <summary>
    /// Returns null for an absent value, but unlike GetString it lets registry, decryption and
    /// legacy-format errors propagate.
    /// </summary>
    internal string ReadRequired(string key)
    {
        return Store.ReadRequired(key)!;
    }

    internal void WriteRequired(string key, string value)
    {
        Store.WriteRequired(key, value);
    }

    /// <summary>
    /// The store is static, so every instance and the native callbacks share one lock; the key is
    /// reopened on every call, and a missing key throws IOException.
    /// </summary>
    private static readonly WindowsSettingsValueStore Store = new(
        key =>
        {
            using var rootKey = Registry.CurrentUser.OpenSubKey(RegistryPath)
                ?? throw new IOException("Settings storage unavailable");
            // A value stored as a non-string registry type such as DWORD is rejected instead of
            // being converted.
            return rootKey.GetValue(key) switch
            {
                string value => value,
                null => null,
                _ => throw new InvalidDataException("Invalid protected setting"),
            };
        },
        (key, value) =>
        {
            using var rootKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true)
                ?? throw new IOException("Settings storage unavailable");
            rootKey.SetValue(key, value);
        },
        key =>
        {
            using var rootKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true)
                ?? throw new IOException("Settings storage unavailable");
            // Passing false makes deleting an absent value a no-op instead of an error.
            rootKey.DeleteValue(key, false);
        },
        value => ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser),
        value => ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser),
        ReadLegacy);

    private static void WriteEncrypted(string key, string value) => Store.Write(key, value);

    private static string? ReadEncrypted(string key) => Store.Read(key);

    private static void DeleteKey(string key) => Store.Delete(key);

    /// <summary>
    /// The legacy layout is base64 of a 16-byte IV followed by CBC/PKCS7 ciphertext; for example,
    /// 48 raw bytes give a 32-byte ciphertext holding up to 31 plaintext bytes. Bad base64 or bad
    /// padding throws.
    /// </summary>
    private static string? ReadLegacy(string data)
    {
        var raw = Convert.FromBase64String(data);
        // Under 17 bytes there is no room for a ciphertext block after the IV.
        if (raw.Length < 17) return null;
        var iv = raw[..16];
        var ct = raw[16..];
        using var aes = Aes.Create();
        aes.Key = AesKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        var pt = dec.TransformFinalBlock(ct, 0, ct.Length);
        return Encoding.UTF8.GetString(pt);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The native storage is disposed before the delegates are unpinned, so its callback
        // pointers remain valid for as long as it exists.
        if (_handle != nint.Zero)
        {
            SharedNative.shared_dispose_handle(_handle);
            _handle = nint.Zero;
        }

        if (_getStringHandle.IsAllocated) _getStringHandle.Free();
        if (_putStringHandle.IsAllocated) _putStringHandle.Free();
        if (_getBoolHandle.IsAllocated) _getBoolHandle.Free();
        if (_putBoolHandle.IsAllocated) _putBoolHandle.Free();
    }
}

/// <summary>
/// All I/O and cryptography arrive as delegates, which keeps the format and migration logic
/// independent of the registry and DPAPI.
/// </summary>
internal sealed class WindowsSettingsValueStore(
    Func<string, string?> read,
    Action<string, string> write,
    Action<string> delete,
    Func<byte[], byte[]> protect,
    Func<byte[], byte[]> unprotect,
    Func<string, string?> readLegacy)
{
    /// <summary>
    /// Protected values are stored as this prefix followed by base64 of the DPAPI output.
    /// </summary>
    internal const string ProtectedPrefix = "dpapi-current-user:";
    private readonly Func<string, string?> _read = read;
    private readonly Action<string, string> _write = write;
    private readonly Action<string> _delete = delete;
    private readonly Func<byte[], byte[]> _protect = protect;
    private readonly Func<byte[], byte[]> _unprotect = unprotect;
    private readonly Func<string, string?> _readLegacy = readLegacy;
    private readonly object _sync = new();

    internal void Write(string key, string value)
    {
        lock (_sync)
        {
            // Any failure is discarded, and Write returns normally whether or not the value was
            // stored.
            try
            {
                _write(key, Protect(value));
            }
            catch
            {
            }
        }
    }

    internal string? Read(string key)
    {
        lock (_sync)
        {
            try
            {
                var data = _read(key);
                if (data is null) return null;
                // The comparison is ordinal so that culture settings cannot affect detecting the
                // prefix.
                if (data.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                {
                    return Encoding.UTF8.GetString(_unprotect(
                        Convert.FromBase64String(data[ProtectedPrefix.Length..])));
                }
                // A legacy value is returned even if the rewrite into the protected form fails;
                // the outer catch turns any other failure into null.
                var value = _readLegacy(data);
                if (value is null) return null;
                try
                {
                    _write(key, Protect(value));
                }
                catch
                {
                }
                return value;
            }
            catch
            {
                return null;
            }
        }
    }

    internal void Delete(string key)
    {
        lock (_sync)
        {
            try
            {
                _delete(key);
            }
            catch
            {
            }
        }
    }

    internal string? ReadRequired(string key)
    {
        lock (_sync)
        {
            // Same decoding as Read, but with no catch, so every failure reaches the caller.
            var data = _read(key);
            if (data is null) return null;
            if (data.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                return Encoding.UTF8.GetString(_unprotect(
                    Convert.FromBase64String(data[ProtectedPrefix.Length..])));
            }
            var value = _readLegacy(data) ?? throw new InvalidDataException("Unreadable protected setting");
            _write(key, Protect(value));
            return value;
        }
    }

    internal void WriteRequired(string key, string? value)
    {
        lock (_sync)
        {
            // A null value deletes the setting instead of storing an empty one.
            if (value is null)
                _delete(key);
            else
                _write(key, Protect(value));
        }
    }

    internal void MigrateLegacyValues(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            // The lock is taken once per key, so other callers can interleave between keys; Read
            // reacquires it on the same thread, which Monitor allows.
            lock (_sync)
            {
                try
                {
                    var data = _read(key);
                    if (data is not null && !data.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                        _ = Read(key);
                }
                catch
                {
                }
            }
        }
    }

    private string Protect(string value)
    {
        // UTF-8 bytes are protected, base64-encoded and then prefixed.
        return ProtectedPrefix + Convert.ToBase64String(_protect(Encoding.UTF8.GetBytes(value)));
    }
}
