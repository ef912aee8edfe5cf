/*
 * Loads an OAuth installed-application client description from an embedded resource and accepts it
 * only after strict checks, returning null rather than throwing on any failure. Load opens the
 * resource, Read copies it under a 16 KiB cap and decodes it as strict UTF-8, and Parse validates
 * the JSON shape, the fields and the redirect URIs before building the immutable instance.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoLio.App.Services;

/// <summary>
/// Parses one bounded embedded Desktop OAuth client as a publisher-supplied
/// input; no secret is built into this type.
/// </summary>
internal sealed class GoogleOAuthClient
{
    internal const string ResourceName = "ZalvoLio.GoogleOAuthClient.json";
    internal const int MaximumBytes = 16 * 1024;
    internal string ClientId { get; }
    internal string ClientSecret { get; }
    private GoogleOAuthClient(string clientId, string clientSecret)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
    }

    /// <summary>
    /// Returns null when the assembly has no resource with this name.
    /// </summary>
    internal static GoogleOAuthClient? Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(ResourceName);
        return stream is null ? null : Read(stream);
    }

    /// <summary>
    /// Copies in 1 KiB chunks and checks the size before each write, so a stream of 16 KiB plus one
    /// byte returns null without being read further. The decoder throws on invalid UTF-8, which
    /// also ends in null.
    /// </summary>
    internal static GoogleOAuthClient? Read(Stream stream)
    {
        try
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[1024];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) is not 0)
            {
                if (buffer.Length + read > MaximumBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            return Parse(new UTF8Encoding(false, true).GetString(buffer.ToArray()));
        }
        catch { return null; }
    }

    internal static GoogleOAuthClient? Parse(string json)
    {
        try
        {
            // Applies the same byte limit to callers that pass a string directly.
            if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) return null;
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object) return null;
            // The root must contain only the "installed" key; adding a second key such as "web"
            // rejects the input.
            var rootProperties = new List<JsonProperty>(root.EnumerateObject());
            if (rootProperties.Count is not 1 || rootProperties[0].Name is not "installed")
                return null;
            var value = rootProperties[0].Value;
            if (value.ValueKind is not JsonValueKind.Object) return null;
            // Repeated property names are rejected here, because JsonDocument itself accepts them.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
                if (!seen.Add(property.Name)) return null;

            // Required throws on a missing or non-string field, and the catch below turns that
            // into null.
            var id = Required(value, "client_id");
            var secret = Required(value, "client_secret");
            // The client_id must match the whole pattern. The secret must be non-blank and must
            // not contain "placeholder" in any letter case.
            if (!Regex.IsMatch(id, @"\A[0-9]+-[a-zA-Z0-9_-]+\.apps\.googleusercontent\.com\z") ||
                string.IsNullOrWhiteSpace(Required(value, "project_id")) ||
                string.IsNullOrWhiteSpace(secret) ||
                secret.Contains("placeholder", StringComparison.OrdinalIgnoreCase))
                return null;
            // Each optional endpoint field, when present, must equal one of its listed strings
            // exactly.
            if (!MatchesIfPresent(value, "auth_uri",
                    "https://accounts.google.com/o/oauth2/auth",
                    "https://accounts.google.com/o/oauth2/v2/auth") ||
                !MatchesIfPresent(value, "token_uri",
                    "https://oauth2.googleapis.com/token") ||
                !MatchesIfPresent(value, "auth_provider_x509_cert_url",
                    "https://www.googleapis.com/oauth2/v1/certs"))
                return null;
            if (!value.TryGetProperty("redirect_uris", out var redirects) ||
                redirects.ValueKind is not JsonValueKind.Array ||
                redirects.GetArrayLength() is 0) return null;
            foreach (var redirect in redirects.EnumerateArray())
            {
                if (redirect.ValueKind is not JsonValueKind.String ||
                    !Uri.TryCreate(redirect.GetString(), UriKind.Absolute, out var uri) ||
                    uri.Scheme is not "http" || uri.Host is not
                        ("localhost" or "127.0.0.1" or "[::1]") ||
                    uri.UserInfo.Length > 0 || uri.AbsolutePath is not "/" ||
                    uri.Query.Length > 0 || uri.Fragment.Length > 0)
                    return null;
            }
            return new GoogleOAuthClient(id, secret);
        }
        catch { return null; }
    }

    private static string Required(JsonElement value, string name) =>
        value.GetProperty(name).GetString() ?? "";

    /// <summary>
    /// A missing property passes; a present one must be a string in the allowed list.
    /// </summary>
    private static bool MatchesIfPresent(
        JsonElement value, string name, params string[] allowed)
    {
        if (!value.TryGetProperty(name, out var actual)) return true;
        return actual.ValueKind is JsonValueKind.String &&
               Array.IndexOf(allowed, actual.GetString()) >= 0;
    }
}
