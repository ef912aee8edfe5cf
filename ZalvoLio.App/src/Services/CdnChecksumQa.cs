/*
 * Checks a local helper process and its SOCKS proxy, and describes the proxy leg it carries.
 * VerifyHelperBinding matches a recorded helper PID and path against the running process and
 * against the TCP listeners Windows reports on the managed SOCKS port. TryGetPublicLegDescriptor
 * turns a VLESS outbound from a JSON configuration into hashes of its public fields, and
 * TryPinNormalHelperLeg uses those hashes to cut the configuration down to one requested leg.
 * RunExchangeAsync then sends an echo POST and a mapping GET through the SOCKS port, in that
 * order, under one shared deadline. It returns hashes, byte counts, timing and, on failure, the
 * phase reached and a failure code.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoLio.App.Services
{
    internal static class CdnChecksumQa
    {
        /// <summary>
        /// Caps the echo body read by ReadBoundedAsync; a response of exactly 16384 bytes is still
        /// accepted.
        /// </summary>
        private const int MaximumEchoResponseBytes = 16 * 1024;
        /// <summary>
        /// Caps the mapping body, both in ReadBoundedAsync and again in TryVerifyGoogleMapping.
        /// </summary>
        private const int MaximumGoogleResponseBytes = 4096;
        private const int MaximumPayloadBytes = 1024;
        /// <summary>
        /// Covers the whole exchange, both requests and both body reads, through the linked
        /// deadline token.
        /// </summary>
        private const int OverallTimeoutMilliseconds = 20000;
        private static readonly Uri EchoOrigin = new Uri("https://httpbingo.org/");
        private static readonly Uri GoogleMappingUri = new Uri("https://redirector.googlevideo.com/report_mapping?di=no");
        /// <summary>
        /// The mapping report must put this address before its "=&gt;" for the exit to count as
        /// matched.
        /// </summary>
        private static readonly IPAddress ExpectedGoogleExit = IPAddress.Parse("203.0.113.10");

        internal static bool VerifyHelperBinding(CdnChecksumQaBinding binding, bool connected, HelperClient helper)
        {
            // Refused before any process or table lookup: a missing binding, a non-Windows host, a
            // PID that is non-positive or is this process's own, a path that is not fully
            // qualified, or a start time whose offset is not zero.
            if (binding == null || !OperatingSystem.IsWindows() || binding.HelperPid <= 0 ||
                binding.HelperPid == Environment.ProcessId || string.IsNullOrEmpty(binding.HelperPath) ||
                !Path.IsPathFullyQualified(binding.HelperPath) || binding.HelperStartUtc.Offset != TimeSpan.Zero)
            {
                return false;
            }
            try
            {
                // The helper client must agree with the binding: with the flag false when
                // connected (a client is required), and with the flag true when not connected
                // (only if a client exists).
                if (!HelperServiceIdentity.Matches(binding.HelperPid, binding.HelperPath) ||
                    (connected && (helper == null || !helper.MatchesQaIdentity(binding, false))) ||
                    (!connected && helper != null && !helper.MatchesQaIdentity(binding, true)))
                {
                    return false;
                }
                // Listeners on the managed SOCKS port are read for both families, so a second
                // listener, or any IPv6 listener, makes the connected check fail.
                var ipv4 = ReadListeners(2).Where(row => row.Port == WindowsCoreVpnService.ManagedSocksPort).ToArray();
                var ipv6 = ReadListeners(23).Where(row => row.Port == WindowsCoreVpnService.ManagedSocksPort).ToArray();
                // When connected, exactly one IPv4 listener may hold the port; it must belong to
                // the helper PID and sit on loopback. When not connected, no listener of either
                // family may belong to that PID. The identity checks run again after the table
                // reads, so the helper cannot be swapped while the tables are read without failing
                // the check.
                return (connected
                    ? ipv4.Length == 1 && ipv4[0].Pid == binding.HelperPid && ipv4[0].Loopback && ipv6.Length == 0
                    : !ipv4.Concat(ipv6).Any(row => row.Pid == binding.HelperPid)) &&
                      HelperServiceIdentity.Matches(binding.HelperPid, binding.HelperPath) &&
                      (!connected || helper.MatchesQaIdentity(binding, false));
            }
            catch
            {
                // A failed table read (IOException from ReadListeners) or any other exception
                // counts as a failed verification.
                return false;
            }
        }

        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(
            nint table, ref int size, bool sorted, int family,
            int tableClass, uint reserved);

        /// <summary>
        /// Returns the port, owning PID and a loopback flag for each listening TCP row of one
        /// address family. The ipv4 caller passes 2 and the ipv6 caller passes 23.
        /// </summary>
        private static (int Port, int Pid, bool Loopback)[] ReadListeners(int family)
        {
            const int tableOwnerPidListener = 3;
            var size = 0;
            // A first call with a null buffer only learns the needed size. Any status other than
            // the expected one, or a size outside 4 bytes to 256 KiB, aborts with IOException.
            var probe = GetExtendedTcpTable(
                nint.Zero, ref size, false, family,
                tableOwnerPidListener, 0);
            if (probe != 122 || size < 4 || size > 256 * 1024)
            {
                throw new IOException();
            }
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var allocated = size;
                // The table can change between the two calls, so the second call must succeed and
                // report a size no larger than the buffer already allocated.
                if (GetExtendedTcpTable(
                        buffer, ref size, false, family,
                        tableOwnerPidListener, 0) != 0 || size > allocated || size < 4)
                {
                    throw new IOException();
                }
                var count = Marshal.ReadInt32(buffer);
                var rowSize = family == 2 ? 24 : 56;
                // The row count read from the first 4 bytes must fit in the returned data. For
                // example, 3 IPv4 rows of 24 bytes need 4 + 72 = 76 bytes.
                if (count < 0 || count > 4096 || 4L + count * (long)rowSize > size)
                {
                    throw new IOException();
                }
                var rows = new (int, int, bool)[count];
                for (var index = 0; index < count; index++)
                {
                    var entry = nint.Add(buffer, 4 + index * rowSize);
                    // Field offsets inside one row: the port sits at byte 8 and the PID at byte 20
                    // in a 24-byte IPv4 row, and at bytes 20 and 52 in a 56-byte IPv6 row.
                    var portOffset = family == 2 ? 8 : 20;
                    var pidOffset = family == 2 ? 20 : 52;
                    var raw = Marshal.ReadInt32(entry, portOffset);
                    // The port is stored in network byte order in the low 16 bits, so its two
                    // bytes are swapped. Raw 0x3804 gives (0x04 << 8) | 0x38 = 0x0438 = 1080. Only
                    // IPv4 rows can be flagged loopback, by comparing the local address field at
                    // byte 4 with one fixed value.
                    rows[index] = (((raw & 0xff) << 8) | ((raw >> 8) & 0xff),
                        Marshal.ReadInt32(entry, pidOffset),
                        family == 2 && Marshal.ReadInt32(entry, 4) == 0x0100007F);
                }
                return rows;
            }
            finally
        {
            // Frees the unmanaged buffer on every path, including the IOException throws.
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static bool TryGetPublicLegSha256(
        JsonObject outbound, out string fingerprint)
    {
        fingerprint = string.Empty;
        // Succeeds only when a descriptor could be built; the fingerprint is the descriptor's
        // LegSha256.
        return TryGetPublicLegDescriptor(outbound, out var descriptor) &&
            (fingerprint = descriptor.LegSha256) != null;
    }

    internal static bool TryGetPublicLegDescriptor(
        JsonObject outbound, out CdnChecksumQaLegDescriptor descriptor)
    {
        descriptor = null;
        try
        {
            if (outbound.ContainsKey("sendThrough") &&
                (!Text(outbound, "sendThrough", out var sendThrough) || sendThrough != "0.0.0.0"))
            {
                return false;
            }
            // The copy has the top-level sendThrough removed so that HasRoutingReference, which
            // flags that key at any depth, still rejects a nested sendThrough but not the one
            // already checked.
            var inbound = (JsonObject)outbound.DeepClone();
            inbound.Remove("sendThrough");
            // The outbound must have the shape of an xhttp VLESS leg: one vnext endpoint with one
            // user, reality on the uplink in "stream-up" mode, and download settings found only
            // under xhttpSettings.extra. The downlink must use "tls-reality" with allowInsecure
            // absent or false, and a downlink mode that is absent or "stream-up". Any routing
            // reference anywhere also rejects the leg.
            if (!Text(outbound, "tag", out var tag) || !Text(outbound, "protocol", out var protocol) ||
                protocol != "vless" || HasRoutingReference(inbound) ||
                !(outbound["settings"] is JsonObject settings) ||
                !(settings["vnext"] is JsonArray vnext) ||
                vnext.Count != 1 ||
                !(vnext[0] is JsonObject endpoint) ||
                !Text(endpoint, "address", out var address) ||
                !Port(endpoint, out var port) ||
                !(endpoint["users"] is JsonArray users) ||
                users.Count != 1 ||
                !(outbound["streamSettings"] is JsonObject stream) ||
                !Text(stream, "network", out var network) ||
                network != "xhttp" ||
                !Text(stream, "security", out var security) ||
                security != "reality" ||
                !(stream["realitySettings"] is JsonObject reality) ||
                !Text(reality, "serverName", out var uplinkSni) ||
                !TryReadRealityPublicKey(
                    reality, out var uplinkPublicKey) ||
                !(stream["xhttpSettings"] is JsonObject xhttp) ||
                !Text(xhttp, "mode", out var uplinkMode) ||
                uplinkMode != "stream-up" ||
                !Text(xhttp, "path", out var uplinkPath) ||
                xhttp["downloadSettings"] != null ||
                !(xhttp["extra"] is JsonObject extra) ||
                !(extra["downloadSettings"] is JsonObject download) ||
                !Text(download, "network", out var downlinkNetwork) ||
                downlinkNetwork != "xhttp" ||
                !Text(download, "security", out var downlinkSecurity) ||
                downlinkSecurity != "tls-reality" ||
                !Text(download, "address", out var downlinkAddress) ||
                !Port(download, out var downlinkPort) ||
                !(download["tlsSettings"] is JsonObject tls) ||
                !Text(tls, "serverName", out var downlinkSni) ||
                (tls["allowInsecure"] is JsonNode allowInsecure &&
                    (!allowInsecure.AsValue().TryGetValue<bool>(out var insecure) || insecure)) ||
                !(download["xhttpSettings"] is JsonObject downlinkXhttp) ||
                !Text(downlinkXhttp, "path", out var downlinkPath) ||
                (downlinkXhttp["mode"] != null &&
                    (!Text(downlinkXhttp, "mode", out var downlinkMode) ||
                        downlinkMode != "stream-up")))
            {
                return false;
            }
            // Fourteen public fields in a fixed order. The user entries themselves are never put
            // in this array, so user ids do not affect any hash.
            var publicLeg = new[]
            {
                tag, address, port.ToString(CultureInfo.InvariantCulture),
                uplinkSni, uplinkPublicKey, uplinkMode,
                TextOrEmpty(xhttp, "host"), uplinkPath,
                downlinkAddress, downlinkPort.ToString(CultureInfo.InvariantCulture),
                downlinkSecurity, downlinkSni, TextOrEmpty(downlinkXhttp, "host"),
                downlinkPath
            };
            // Three hashes of JSON arrays: the whole leg (the only one that includes the tag),
            // elements 1 to 7 (the uplink: address, port, SNI, key, mode, host, path), and
            // elements 8 to 13 (the downlink).
            descriptor = new CdnChecksumQaLegDescriptor(
                Hash(JsonSerializer.SerializeToUtf8Bytes(publicLeg)),
                Hash(JsonSerializer.SerializeToUtf8Bytes(publicLeg[1..8])),
                Hash(JsonSerializer.SerializeToUtf8Bytes(publicLeg[8..14])));
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exactly one of "password" and "publicKey" must be present as usable text; "password" is read
    /// when it exists.
    /// </summary>
    private static bool TryReadRealityPublicKey(JsonObject reality, out string key)
    {
        key = string.Empty;
        if (reality.ContainsKey("password") && reality.ContainsKey("publicKey"))
        {
            return false;
        }
        return Text(reality, reality.ContainsKey("password") ?
            "password" : "publicKey", out key);
    }

    /// <summary>
    /// Accepts only a JSON string that is not blank and is at most 4096 characters. A number or
    /// bool under the name fails, and so does a missing name.
    /// </summary>
    private static bool Text(JsonObject obj, string name, out string value)
    {
        value = string.Empty;
        return obj[name] is JsonValue raw && raw.TryGetValue<string>(out value!) &&
            !string.IsNullOrWhiteSpace(value) && value.Length <= 4096;
    }

    /// <summary>
    /// Tells an absent (or JSON null) optional field, which yields "", from one that is present but
    /// unusable, which throws ArgumentException for the caller's catch.
    /// </summary>
    private static string TextOrEmpty(JsonObject obj, string name)
    {
        if (obj[name] == null)
        {
            return string.Empty;
        }
        if (!Text(obj, name, out var value))
        {
            throw new ArgumentException();
        }
        return value;
    }

    /// <summary>
    /// Reads "port" as an integer from 1 to 65535. A string such as "443" or a fractional number
    /// fails TryGetValue.
    /// </summary>
    private static bool Port(JsonObject obj, out int value)
    {
        value = 0;
        return obj["port"] is JsonValue port && port.TryGetValue(out value) &&
            value is >= 1 and <= 65535;
    }

    /// <summary>
    /// Searches the whole subtree, through objects and arrays, for any of the listed keys as a
    /// property name at any depth.
    /// </summary>
    private static bool HasRoutingReference(JsonNode node)
    {
        return node is JsonObject obj ? obj.Any(property =>
                property.Key is "proxySettings" or "dialerProxy" or
                    "outboundTag" or "balancerTag" or "reverse" or
                    "sendThrough" ||
                (property.Value != null && HasRoutingReference(property.Value))) :
            node is JsonArray array ? array.Any(child =>
                child != null && HasRoutingReference(child)) : false;
    }

    /// <summary>
    /// Reports whether any object at any depth repeats a property name, compared ordinally. A
    /// HashSet is created per object, so the same name in sibling objects is not a duplicate.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return value.EnumerateArray().Any(HasDuplicateProperties);
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().Any(property =>
            !names.Add(property.Name) || HasDuplicateProperties(property.Value));
    }

        internal static async Task<CdnChecksumQaResult> RunExchangeAsync(
            int socksPort, CancellationToken cancellationToken)
        {
            if (socksPort is < 1 or > 65535)
            {
                // An out-of-range port is refused before any timer or network use, with the
                // all-zero result from Empty.
                return Empty(CdnChecksumQaStatus.Refused);
            }
            var timer = Stopwatch.StartNew();
            // The linked source cancels on the caller's token or after 20 seconds, whichever comes
            // first. The catch block uses the caller's token to tell the two apart.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            deadline.CancelAfter(OverallTimeoutMilliseconds);
            // All traffic goes through the local SOCKS5 proxy, local targets included. Cookies,
            // redirects and credentials are off, and the header cap of 16 is in kilobytes for this
            // handler.
            using var handler = new SocketsHttpHandler
            {
                Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}")
                {
                    BypassProxyOnLocal = false
                },
                UseProxy = true,
                UseCookies = false,
                AllowAutoRedirect = false,
                Credentials = null,
                PreAuthenticate = false,
                MaxResponseHeadersLength = 16,
                ConnectTimeout = TimeSpan.FromSeconds(5)
            };
            // The handler is not handed to the client for disposal and has its own using. The
            // client timeout is infinite so that only the deadline token limits a request.
            using var client = new HttpClient(handler, false)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // 16 random bytes become a 32-character lowercase hex nonce, used in both the request path
        // and the payload.
        var nonce = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            .ToLowerInvariant();
        // The 22-character prefix plus the nonce makes 54 ASCII characters, padded with 'x' to
        // exactly 1024 bytes.
        var payload = Encoding.ASCII.GetBytes(
            ("zalvolio-cdn-checksum:" + nonce).PadRight(
                MaximumPayloadBytes, 'x'));
        var payloadHash = Hash(payload);
        var echoResponseHash = string.Empty;
        var googleResponseHash = string.Empty;
        var echoBytes = 0;
        var googleBytes = 0;
        var logicalRequests = 0;
        // Each step updates phase before it runs, so a failure reports the last phase entered.
        var phase = "EchoRequest";
        int? httpStatus = null;
        try
        {
            if (payload.Length > MaximumPayloadBytes)
            {
                return Empty(CdnChecksumQaStatus.Refused);
            }
            using var echoRequest = CreateEchoRequest(nonce, payload);
            var echoUri = echoRequest.RequestUri;
            logicalRequests++;
                using var echoResponse = await client.SendAsync(
                        echoRequest, HttpCompletionOption.ResponseHeadersRead,
                        deadline.Token).ConfigureAwait(false);
                httpStatus = (int)echoResponse.StatusCode;
                if (echoResponse.StatusCode != HttpStatusCode.OK)
                {
                    return Failure(CdnChecksumQaStatus.Failed, "HttpStatus");
                }
                // The response must belong to the request URI that was sent.
                if (echoResponse.RequestMessage?.RequestUri != echoUri)
                {
                    return Failure(CdnChecksumQaStatus.Failed, "ResponseUri");
                }
                phase = "EchoBody";
                // Throws InvalidDataException past the cap, which the catch reports as
                // "ResponseLimit".
                var echoBody = await ReadBoundedAsync(
                    echoResponse, MaximumEchoResponseBytes,
                    deadline.Token).ConfigureAwait(false);
                echoBytes = echoBody.Length;
                // The echo body is hashed before verification, so a mismatch result still carries
                // its hash.
                echoResponseHash = Hash(echoBody);
                phase = "EchoVerification";
                if (!TryVerifyEcho(echoBody, nonce, payload, out var received))
                {
                    return Failure(CdnChecksumQaStatus.Failed, "EchoMismatch");
                }
                using var googleRequest = new HttpRequestMessage(
                    HttpMethod.Get, GoogleMappingUri);
                phase = "GoogleRequest";
                // Cleared so that a failure before the mapping response arrives does not report
                // the echo's 200.
                httpStatus = null;
                logicalRequests++;
                using var googleResponse = await client.SendAsync(
                        googleRequest, HttpCompletionOption.ResponseHeadersRead,
                        deadline.Token).ConfigureAwait(false);
                httpStatus = (int)googleResponse.StatusCode;
                if (googleResponse.StatusCode != HttpStatusCode.OK)
                {
                    return Failure(CdnChecksumQaStatus.Failed, "HttpStatus");
                }
                if (googleResponse.RequestMessage?.RequestUri != GoogleMappingUri)
                {
                    return Failure(CdnChecksumQaStatus.Failed, "ResponseUri");
                }
                phase = "GoogleBody";
                var googleBody = await ReadBoundedAsync(
                    googleResponse, MaximumGoogleResponseBytes,
                    deadline.Token).ConfigureAwait(false);
                googleBytes = googleBody.Length;
                googleResponseHash = Hash(googleBody);
                phase = "GoogleVerification";
                // A 200 mapping body that names a different exit is not a failure code path: the
                // result is ExitMismatch with phase "GoogleVerification". Only a match yields
                // Passed with no phase, code or status.
                var exitMatched = TryVerifyGoogleMapping(googleBody);
                return new CdnChecksumQaResult(
                    exitMatched ? CdnChecksumQaStatus.Passed :
                        CdnChecksumQaStatus.ExitMismatch,
                    logicalRequests, echoBytes, googleBytes, payloadHash,
                    Hash(received), echoResponseHash, googleResponseHash,
                    exitMatched, timer.ElapsedMilliseconds,
                    exitMatched ? null : phase,
                    exitMatched ? null : "ExitMismatch",
                    exitMatched ? null : httpStatus);
        }
            catch (OperationCanceledException)
            {
                // The caller's own cancellation gives Cancelled; otherwise the 20-second deadline
                // fired and the result is a Failed "Deadline".
                return cancellationToken.IsCancellationRequested ?
                    Failure(CdnChecksumQaStatus.Cancelled, "Cancelled") :
                    Failure(CdnChecksumQaStatus.Failed, "Deadline");
            }
            catch (HttpRequestException request)
            {
                // Keeps the status already recorded unless the exception carries its own; the
                // failure code is the name of the HttpRequestError value.
                httpStatus = request.StatusCode is { } code ?
                    (int)code : httpStatus;
                return Failure(CdnChecksumQaStatus.Failed,
                    request.HttpRequestError.ToString());
            }
            catch (HttpIOException io)
            {
                return Failure(CdnChecksumQaStatus.Failed,
                    io.HttpRequestError.ToString());
            }
            catch (InvalidDataException)
            {
                return Failure(CdnChecksumQaStatus.Failed, "ResponseLimit");
            }
            catch
            {
                return Failure(CdnChecksumQaStatus.Failed, "Unexpected");
            }

            // Captures the counters, hashes, phase and status as they stand at the moment of
            // failure. The received-data hash is left empty.
            CdnChecksumQaResult Failure(
                CdnChecksumQaStatus status, string failureCode) => new(
                    status, logicalRequests, echoBytes, googleBytes,
                    payloadHash, string.Empty, echoResponseHash,
                    googleResponseHash, false, timer.ElapsedMilliseconds, phase,
                    failureCode, httpStatus);
        }

        internal static HttpRequestMessage CreateEchoRequest(
            string nonce, byte[] payload)
        {
            // The nonce is the last path segment under "anything/" on the echo origin;
            // TryVerifyEcho rebuilds the same URI to compare against.
            var request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(EchoOrigin,
                    "anything/" + nonce));
            request.Headers.UserAgent.ParseAdd("ZalvoLio-CDN-QA/1.0");
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(
                "text/plain") { CharSet = "us-ascii" };
            return request;
        }

        internal static bool TryVerifyEcho(
            ReadOnlySpan<byte> json, string nonce,
            ReadOnlySpan<byte> expected, out byte[] received)
        {
            received = Array.Empty<byte>();
            try
            {
                using var document = JsonDocument.Parse(json.ToArray());
                var root = document.RootElement;
                // The names "url" and "data" are counted because a parsed document keeps duplicate
                // properties, and TryGetProperty would silently pick only one of them. Uri
                // equality ignores user info and fragment, so those two parts are checked
                // separately.
                if (root.ValueKind != JsonValueKind.Object ||
                    root.EnumerateObject().Count(
                        property => property.NameEquals("url")) != 1 ||
                    root.EnumerateObject().Count(
                        property => property.NameEquals("data")) != 1 ||
                    !root.TryGetProperty("url", out var urlElement) ||
                    urlElement.ValueKind != JsonValueKind.String ||
                    !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute,
                        out var url) ||
                    url != new Uri(
                        EchoOrigin, "anything/" + nonce) ||
                    url.UserInfo.Length != 0 ||
                    url.Fragment.Length != 0 ||
                    !root.TryGetProperty("data", out var dataElement) ||
                    dataElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                // The echoed string is turned back into UTF-8 bytes and compared with the payload
                // in fixed time, after a length check.
                received = Encoding.UTF8.GetBytes(dataElement.GetString()!);
                return received.Length == expected.Length &&
                    System.Security.Cryptography.CryptographicOperations.
                        FixedTimeEquals(received, expected);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        internal static bool TryVerifyGoogleMapping(ReadOnlySpan<byte> body)
        {
            // An empty body, or one over 4096 bytes, fails before decoding. Non-ASCII bytes decode
            // to '?'.
            if (body.Length == 0 || body.Length > MaximumGoogleResponseBytes)
            {
                return false;
            }
            var text = Encoding.ASCII.GetString(body);
            // Only one trailing line ending is dropped; any other CR or LF makes the body fail.
            // For example, "a b => c\n" becomes "a b => c", the arrow is found at index 4, and the
            // trimmed prefix "a b" is compared with the expected exit.
            if (text.EndsWith("\r\n", StringComparison.Ordinal))
            {
                text = text[..^2];
            }
            else if (text.EndsWith("\n", StringComparison.Ordinal))
            {
                text = text[..^1];
            }
            return !text.Contains('\r') && !text.Contains('\n') &&
                text.IndexOf("=>", StringComparison.Ordinal) is var arrow and > 0 &&
                text[..arrow].Trim(' ', '\t') ==
                    ExpectedGoogleExit.ToString();
        }

        private static async Task<byte[]> ReadBoundedAsync(
            HttpResponseMessage response, int maximumBytes,
            CancellationToken cancellationToken)
        {
            // Reads in 1 KiB chunks and throws InvalidDataException as soon as the total would
            // pass maximumBytes. A body of exactly maximumBytes is returned whole.
            await using var input = await response.Content.ReadAsStreamAsync(
                cancellationToken).ConfigureAwait(false);
                using var output = new MemoryStream(
                    Math.Min(maximumBytes, 1024));
                var buffer = new byte[1024];
                while (true)
                {
                    var count = await input.ReadAsync(
                        buffer, cancellationToken).ConfigureAwait(false);
                    if (count == 0)
                    {
                        return output.ToArray();
                    }
                    if (output.Length + count > maximumBytes)
                    {
                        throw new InvalidDataException();
                    }
                    output.Write(buffer, 0, count);
                }
        }

        /// <summary>
        /// SHA-256 as 64 lowercase hex characters; used for every hash in the results and
        /// descriptors.
        /// </summary>
        private static string Hash(ReadOnlySpan<byte> value) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(value))
                .ToLowerInvariant();

        /// <summary>
        /// Used when the run is refused before any request: zero counts, empty hashes and no phase.
        /// </summary>
        private static CdnChecksumQaResult Empty(CdnChecksumQaStatus status) =>
            new CdnChecksumQaResult(status, 0, 0, 0, string.Empty,
                string.Empty, string.Empty, string.Empty, false, 0,
                null, null, null);

        /// <summary>
        /// Lists the configuration's eligible public user legs and keeps, of its VLESS user
        /// outbounds, only the one whose leg hash is legSha256, so the helper's engine can carry
        /// the QA on no other leg. Routing rules that named a dropped outbound name the pinned one.
        /// False, with the configuration unchanged, unless exactly one eligible leg matches.
        /// </summary>
        internal static bool TryPinNormalHelperLeg(
            string configJson, string legSha256, out string pinnedConfig,
            out CdnChecksumQaLegDescriptor? pinnedLeg, out CdnChecksumQaLegInventory eligibleLegs)
        {
            // Both out values start so that every false return leaves the caller with the input
            // text and no leg.
            pinnedConfig = configJson;
            pinnedLeg = null;
            JsonObject? root = null;
            // Unparsable JSON or a non-object root leaves root null, which yields an empty
            // inventory and false.
            try { root = JsonNode.Parse(configJson) as JsonObject; }
            catch (JsonException) { }
            var outbounds = root?["outbounds"] as JsonArray;
            // Candidates are VLESS outbounds whose tag starts with "outbound-". Those that fail
            // TryGetPublicLegDescriptor stay in this list and are removed below along with the
            // other unpinned ones.
            var users = (outbounds ?? []).OfType<JsonObject>()
                .Where(outbound => Text(outbound, "tag", out var tag) && tag.StartsWith("outbound-", StringComparison.Ordinal)
                    && Text(outbound, "protocol", out var protocol) && protocol == "vless")
                .ToList();
            var legs = users
                .Select(outbound => TryGetPublicLegDescriptor(outbound, out var descriptor) ? (outbound, descriptor) : default)
                .Where(leg => leg.descriptor is not null)
                .ToList();
            // The inventory is ordered ordinally by leg hash and hashed over that sorted list, so
            // reordering outbounds in the configuration does not change it. It is filled even when
            // pinning fails.
            var sorted = legs.Select(leg => leg.descriptor).OrderBy(leg => leg.LegSha256, StringComparer.Ordinal).ToList();
            eligibleLegs = new CdnChecksumQaLegInventory(DateTimeOffset.UtcNow, sorted.Count, sorted,
                Hash(JsonSerializer.SerializeToUtf8Bytes(sorted.Select(leg => leg.LegSha256))));
            var matches = legs.Where(leg => leg.descriptor.LegSha256 == legSha256).ToList();
            // Zero matches, or more than one leg with the same hash, refuses the pin.
            if (matches.Count != 1) return false;
            var pinned = matches[0].outbound;
            Text(pinned, "tag", out var pinnedTag);
            var others = users.Where(outbound => outbound != pinned).ToList();
            var dropped = others.Select(outbound => { Text(outbound, "tag", out var tag); return tag; })
                .ToHashSet(StringComparer.Ordinal);
            foreach (var outbound in others) outbounds!.Remove(outbound);
            // Only a rule's outboundTag is redirected, and only when it names a dropped tag.
            foreach (var rule in ((root!["routing"] as JsonObject)?["rules"] as JsonArray ?? []).OfType<JsonObject>())
                if (Text(rule, "outboundTag", out var target) && dropped.Contains(target)) rule["outboundTag"] = pinnedTag;
            pinnedConfig = root.ToJsonString();
            pinnedLeg = matches[0].descriptor;
            return true;
        }
    }
}
