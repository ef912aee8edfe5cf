/*
 * Supplies AES decryption, RSA decryption and RSA-SHA256 signing to native code as cdecl function
 * pointers registered through three setter calls. Each callback reads UTF-8 C strings, does the
 * work with .NET cryptography, and returns a new UTF-8 string in COM task memory. On any failure
 * it returns a null pointer, so no exception crosses into native code. The delegates must stay
 * reachable while native code holds their pointers, so they are kept in static fields or held by
 * GCHandles. Failures in the two decrypt callbacks are appended to a log file under local
 * application data.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>
/// Provides AES key decryption and RSA decrypt/sign primitives to the shared Rust library.
/// </summary>
internal static class WindowsCrypto
{
    /// <summary>
    /// Static readonly fields keep the signing and free delegates reachable for the process
    /// lifetime, so their function pointers stay valid.
    /// </summary>
    private static readonly RsaSignCallback SignCallback = OnRsaSign;
    private static readonly FreeSignatureCallback FreeCallback = FreeSignature;
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient", "debug.log");
    private static GCHandle _aesHandle;
    private static GCHandle _rsaHandle;

    private static void Log(string msg)
    {
        // Errors while logging are swallowed so a failed log write never breaks a callback.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n"); } catch { }
    }

    public static void Register()
    {
        Log("Registering crypto callbacks");

        // Register passes the real native setters, while RegisterCallbacks takes them as
        // parameters so they can be replaced.
        RegisterCallbacks(
            SharedNative.shared_set_aes_decryptor,
            SharedNative.shared_set_rsa_decryptor,
            SharedNative.shared_set_rsa_signer);
    }

    internal static void RegisterCallbacks(Func<IntPtr, int> registerAes, Func<IntPtr, int> registerRsaDecrypt, Func<IntPtr, IntPtr, int> registerRsaSign)
    {
        AesDecryptCallback aesDelegate = OnAesDecrypt;
        // The GCHandle keeps this locally created delegate from being collected after the method
        // returns, which would otherwise leave native code with a dangling function pointer.
        _aesHandle = GCHandle.Alloc(aesDelegate);
        registerAes(Marshal.GetFunctionPointerForDelegate(aesDelegate));

        RsaDecryptCallback rsaDelegate = OnRsaDecrypt;
        _rsaHandle = GCHandle.Alloc(rsaDelegate);
        registerRsaDecrypt(Marshal.GetFunctionPointerForDelegate(rsaDelegate));
        // Only the signing registration's result is checked, and a nonzero status throws.
        if (registerRsaSign(Marshal.GetFunctionPointerForDelegate(SignCallback), Marshal.GetFunctionPointerForDelegate(FreeCallback)) != 0)
            throw new InvalidOperationException("RSA signing callback registration failed");
    }

    internal static nint OnRsaSign(nint messagePtr, nint privateKeyPemPtr)
    {
        try
        {
            // Null inputs yield a null pointer, the same result as any failure.
            if (messagePtr == IntPtr.Zero || privateKeyPemPtr == IntPtr.Zero) return IntPtr.Zero;
            var msg = Marshal.PtrToStringUTF8(messagePtr)!;
            var pem = Marshal.PtrToStringUTF8(privateKeyPemPtr)!;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(msg), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Converts to unpadded base64url by trimming '=', then replacing '+' with '-' and '/'
            // with '_'. A 256-byte signature from a 2048-bit key encodes to 344 characters ending
            // in "==", which leaves 342.
            var b64 = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The caller receives this buffer and returns it through FreeSignature, which releases
            // it with the matching COM task allocator.
            return Marshal.StringToCoTaskMemUTF8(b64);
        }
        catch (Exception) { return IntPtr.Zero; }
    }

    internal static void FreeSignature(nint signaturePtr) => Marshal.FreeCoTaskMem(signaturePtr);

    private static IntPtr OnAesDecrypt(IntPtr encryptedBase64Ptr)
    {
        // A null input becomes an empty string, which decodes to an empty array, fails the IV
        // slice and ends in the catch.
        var encryptedBase64 = Marshal.PtrToStringUTF8(encryptedBase64Ptr) ?? "";
        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            // Format: [IV 16 bytes][encrypted data]
            var iv = encrypted[..16];
            var encryptedData = encrypted[16..];

            // The key is the first 16 bytes of the SHA-256 digest of a fixed string, so AES runs
            // with a 128-bit key.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER"))[..16];
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            // PKCS7 padding is checked and removed here, so a wrong key or corrupted data usually
            // throws and lands in the catch.
            var decrypted = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            return Marshal.StringToCoTaskMemUTF8(Encoding.UTF8.GetString(decrypted));
        }
        catch (Exception ex) { Log("AES decrypt failed: " + ex.Message); return IntPtr.Zero; }
    }

    private static IntPtr OnRsaDecrypt(IntPtr encryptedBase64Ptr, IntPtr privateKeyPemPtr)
    {
        var encryptedBase64 = Marshal.PtrToStringUTF8(encryptedBase64Ptr) ?? "";
        var privateKeyPem = Marshal.PtrToStringUTF8(privateKeyPemPtr) ?? "";
        try
        {
            var cleanB64 = encryptedBase64;
            if (cleanB64.StartsWith("zalvolio://crypt/")) cleanB64 = cleanB64["zalvolio://crypt/".Length..];
            var encryptedData = Convert.FromBase64String(cleanB64);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            // Uses PKCS#1 v1.5 padding, and the resulting plaintext is read as UTF-8.
            var decrypted = rsa.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
            return Marshal.StringToCoTaskMemUTF8(Encoding.UTF8.GetString(decrypted));
        }
        catch (Exception ex) { Log("RSA decrypt failed: " + ex.Message); return IntPtr.Zero; }
    }

    /// <summary>
    /// Each delegate is marked cdecl so the function pointers made from it use that calling
    /// convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr AesDecryptCallback(IntPtr encryptedBase64Ptr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr RsaDecryptCallback(IntPtr encryptedBase64Ptr, IntPtr privateKeyPemPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint RsaSignCallback(nint messagePtr, nint privateKeyPemPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FreeSignatureCallback(nint signaturePtr);
}
