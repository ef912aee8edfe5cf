using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvoLio.App.Services;

/// <summary>
/// Google's desktop sign-in: opens the browser on the consent page with PKCE, receives the code on
/// a loopback listener and exchanges it for an ID token. Builds without the embedded OAuth client
/// report the sign-in as unavailable.
/// </summary>
internal static class GoogleSignIn
{
    private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    private static readonly HttpClient Http = new();

    /// <summary>The ID token, or null when the user declined in the browser.</summary>
    public static async Task<string?> StartAsync(CancellationToken cancellationToken)
    {
        var client = GoogleOAuthClient.Load()
            ?? throw new InvalidOperationException("Google Sign-In is unavailable in this build.");
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var redirect = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        var url = AuthorizationEndpoint
            + "?client_id=" + Uri.EscapeDataString(client.ClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
            + "&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        var query = context.Request.QueryString;
        var body = Encoding.UTF8.GetBytes("<html><body>You can close this window and return to ZalvoLio.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        context.Response.Close();
        if (query["state"] != state) throw new InvalidOperationException("Google Sign-In answered a different request.");
        if (query["code"] is not { Length: > 0 } code) return null;

        using var response = await Http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = client.ClientId,
            ["client_secret"] = client.ClientSecret,
            ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = verifier,
        }), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        return json.RootElement.TryGetProperty("id_token", out var token) ? token.GetString() : null;
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
