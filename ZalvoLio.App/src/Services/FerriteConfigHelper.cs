/*
 * Rewrites and reads a proxy-client configuration held as a JSON string. Each rewriting method
 * parses the text, changes one area and serializes it again; some return the input unchanged when
 * there is nothing to do, and InjectGeoAssetDir also does so when parsing fails. The reading
 * methods sort VLESS outbounds tagged "outbound-" or "fallback-" by whether
 * xhttpSettings.extra.downloadSettings is an object, and turn those classes into maps or
 * diagnostic text. ExtractUserTransportShapes builds the tag-to-shape map that
 * SummarizeProbeHealth consumes. The class has no fields, so calls share no state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoLio.App.Services;

/// <summary>
/// Transforms Ferrite/Xray configuration JSON for ZalvoLio-specific adjustments.
/// - Filters XHTTP download CDN bootstrap addresses to public IP literals.
/// - Blanks /dev/stdout and /dev/stderr log paths.
/// - Injects the Windows egress IPv4 and IPv6 interface indices.
/// - Injects the geo asset directory into the configuration root.
/// </summary>
internal static class FerriteConfigHelper
{
    internal static string FilterCdnBootstrapAddresses(
        string configJson, bool hasPhysicalIpv6Gateway)
    {
        // A root that is not an object throws here instead of passing through; invalid JSON throws
        // from Parse itself.
        var root = JsonNode.Parse(configJson) as JsonObject
            ?? throw new JsonException("The VPN configuration must be a JSON object.");
        // Without an outbounds array the original text is returned exactly as given.
        if (root["outbounds"] is not JsonArray outbounds)
            return configJson;

        var changed = false;
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            // Outbounds lacking a streamSettings object or a network value are skipped, because
            // the null-conditional chain yields null, which fails the pattern.
            if ((outbound["streamSettings"] as JsonObject)?["network"]?.GetValue<string>()
                is not ("xhttp" or "splithttp"))
                continue;
            JsonObject xhttp;
            // The null-forgiving access relies on the check above, which only passes when
            // streamSettings is an object.
            if (outbound["streamSettings"]!["xhttpSettings"] is JsonObject xhttpSettings)
            {
                JsonObject settingsParent;
                // When extra exists it must be an object and fully replaces the lookup, so a
                // downloadSettings placed directly under xhttpSettings is then ignored.
                if (xhttpSettings["extra"] is { } extra)
                {
                    if (extra is not JsonObject extraObject)
                        throw new JsonException("XHTTP extra must be an object.");
                    settingsParent = extraObject;
                }
                else
                    settingsParent = xhttpSettings;
                if (settingsParent["downloadSettings"] is not JsonObject downloadSettings)
                    continue;
                xhttp = downloadSettings;
            }
            else
                continue;
            // Only a missing key skips the outbound; an explicit null reaches the next check and
            // throws as a non-array.
            if (!xhttp.TryGetPropertyValue("bootstrapAddresses", out var bootstrapNode))
                continue;
            // The limit is 16 entries: an array of 17 throws rather than being truncated.
            if (bootstrapNode is not JsonArray bootstrap || bootstrap.Count > 16)
                throw new JsonException("CDN bootstrap requires a bounded public address array.");
            var retained = new List<string>();
            foreach (var candidateNode in bootstrap)
            {
                // Canonical means the text equals IPAddress.ToString of the parsed value. For
                // example, "2A01::1" parses but prints as "2a01::1", so it throws.
                if (candidateNode is not JsonValue value ||
                    !value.TryGetValue<string>(out var text) ||
                    !IPAddress.TryParse(text, out var candidate) ||
                    candidate.ToString() != text ||
                    !IsPublicBootstrapAddress(candidate))
                    throw new JsonException("CDN bootstrap requires canonical public IP literals.");
                // IPv6 entries are dropped silently here; they are not an error.
                if (candidate.AddressFamily == AddressFamily.InterNetwork ||
                    hasPhysicalIpv6Gateway)
                    retained.Add(text);
            }
            // The rebuilt array replaces the old one. The flag is set even when every entry was
            // kept, so the output is re-serialized whenever any bootstrap list was processed.
            xhttp["bootstrapAddresses"] = new JsonArray(
                retained.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
            changed = true;
        }

        // When nothing was processed, the caller gets the identical input string back.
        return changed ? root.ToJsonString() : configJson;
    }

    private static bool IsPublicBootstrapAddress(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4)
        {
            // Octet masks cover ranges: 172.20.x gives 20 & 0xF0 = 0x10 and is rejected, while
            // 172.32.x gives 0x20 and passes; the 198 mask (b & 0xFE) == 0x12 matches second
            // octets 18 and 19; a first octet of 224 or above is rejected whole.
            if (bytes[0] is 0 or 10 or 127 || bytes[0] >= 224 ||
                (bytes[0] == 100 && (bytes[1] & 0b1100_0000) == 0b0100_0000) || // CGNAT
                (bytes[0] == 169 && bytes[1] == 254) ||                         // link-local
                bytes[0] == 172 && (bytes[1] & 0b1111_0000) == 0b0001_0000 ||
                bytes[0] == 192 && (bytes[1] == 168 ||
                    bytes[1] == 0 && bytes[2] is 0 or 2 ||
                    bytes[1] == 88 && bytes[2] == 99) ||
                bytes[0] == 198 && ((bytes[1] & 0b1111_1110) == 0b0001_0010 ||
                    bytes[1] == 51 && bytes[2] == 100) ||
                bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113)
                return false;
            return true;
        }
        // A nonzero ScopeId rejects any scoped address. The first-byte mask admits only 0x20–0x3F.
        // (bytes[2] & 0xfe) == 0 matches third bytes 0 and 1 after 2001. The last test matches
        // 3fff followed by a third byte from 0x00 to 0x0f.
        if (address.ScopeId != 0 ||
            (bytes[0] & 0b1110_0000) != 0b0010_0000 ||                 // outside global unicast
            bytes[0] == 0x20 && bytes[1] == 0x01 && (bytes[2] & 0xfe) == 0 || // IETF protocol assignments
            bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0d && bytes[3] == 0xb8 || // documentation
            bytes[0] == 0x20 && bytes[1] == 0x02 || // 6to4
            bytes[0] == 0x26 && bytes[1] == 0x20 && bytes[2] == 0 && bytes[3] == 0x4f &&
                bytes[4] == 0x80 && bytes[5] == 0 || // AS112
            bytes[0] == 0x3f && bytes[1] == 0xff && (bytes[2] & 0xf0) == 0)
            return false;
        return true;
    }

    /// <summary>
    /// Writes both egress indices at the root, overwriting any existing values. The IPv4 index must
    /// be 1 to 0xFFFFFF (16,777,215). A null IPv6 index is written as 0, an explicit 0 is accepted,
    /// and a negative value throws. Arguments are checked before parsing, so bad indices throw even
    /// for invalid JSON.
    /// </summary>
    internal static string InjectWindowsEgressInterfaceIndex(
        string configJson,
        int physicalInterfaceIndex,
        int? physicalIpv6InterfaceIndex = null)
    {
        if (physicalInterfaceIndex is <= 0 or > 0xff_ffff)
        {
            throw new ArgumentOutOfRangeException(
                nameof(physicalInterfaceIndex),
                "A valid physical IPv4 interface index is required to start the VPN.");
        }

        if (physicalIpv6InterfaceIndex is < 0)
            throw new ArgumentOutOfRangeException(nameof(physicalIpv6InterfaceIndex));

        var root = JsonNode.Parse(configJson) as JsonObject
            ?? throw new JsonException("The VPN configuration must be a JSON object.");
        // The unsigned casts cannot wrap because both values were range-checked above.
        root["windowsEgressInterfaceIndex"] = (uint)physicalInterfaceIndex;
        root["windowsEgressIpv6InterfaceIndex"] = (uint)(physicalIpv6InterfaceIndex ?? 0);
        return root.ToJsonString();
    }

    /// <summary>
    /// Sets or overwrites geoAssetDir at the root. Invalid JSON, a non-object root or any other
    /// exception returns the input unchanged.
    /// </summary>
    internal static string InjectGeoAssetDir(string configJson, string geoAssetDir)
    {
        try
        {
            var root = JsonNode.Parse(configJson) as JsonObject;
            if (root is null)
                return configJson;
            root["geoAssetDir"] = geoAssetDir;
            return root.ToJsonString();
        }
        catch (Exception) { return configJson; }
    }

    /// <summary>
    /// Plain text replacement without parsing. Every JSON string exactly equal to "/dev/stdout" or
    /// "/dev/stderr", wherever it appears, becomes an empty string. Escaped forms such as
    /// "\/dev\/stdout", and longer strings that contain those paths, are left alone.
    /// </summary>
    internal static string PatchStdoutLogPaths(string configJson) =>
        configJson.Replace("\"/dev/stdout\"", "\"\"")
                   .Replace("\"/dev/stderr\"", "\"\"");

    /// <summary>
    /// Maps each non-empty tag of a VLESS outbound to that outbound's raw JSON. When tags repeat,
    /// the last outbound wins. Any exception gives an empty dictionary.
    /// </summary>
    internal static Dictionary<string, string> ExtractVlessOutbounds(string configJson)
    {
        try
        {
            var result = new Dictionary<string, string>();
            using var doc = JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return result;
            if (!doc.RootElement.TryGetProperty("outbounds", out var outbounds))
                return result;
            if (outbounds.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var element in outbounds.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                if (!element.TryGetProperty("tag", out var tagEl))
                    continue;
                if (tagEl.ValueKind != JsonValueKind.String)
                    continue;
                if (!element.TryGetProperty("protocol", out var protoEl))
                    continue;
                if (protoEl.ValueKind != JsonValueKind.String || protoEl.GetString() != "vless")
                    continue;
                var tag = tagEl.GetString();
                if (string.IsNullOrEmpty(tag))
                    continue;
                // GetRawText keeps the outbound's original formatting rather than re-serializing
                // it.
                result[tag] = element.GetRawText();
            }
            return result;
        }
        catch (Exception) { return new Dictionary<string, string>(); }
    }

    /// <summary>
    /// Counts user and fallback VLESS outbounds by shape and relates the endpoints of split-shaped
    /// users to those of regular users. Any failure, including invalid JSON, gives the fixed
    /// "unavailable" sentence instead of throwing.
    /// </summary>
    internal static string SummarizeVlessTransportShapes(
        string configJson, int observableUserCount)
    {
        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("outbounds", out var outbounds) ||
                outbounds.ValueKind != JsonValueKind.Array)
                return "Configured VLESS transport shape counts unavailable; observable user count unavailable.";

            var regular = 0;
            var specialSplit = 0;
            var specialOther = 0;
            var fallbackRegular = 0;
            var fallbackSplit = 0;
            var fallbackOther = 0;
            // Endpoints of regular-shaped users are the reference set that split endpoints are
            // compared against.
            var userServers = new HashSet<(string Host, int Port)>();
            var anyUnknownUserServer = false;
            // Holds one entry per split user, with null when that user has no single endpoint, so
            // every split user is classified exactly once.
            var splitServers = new List<(string Host, int Port)?>();

            foreach (var outbound in outbounds.EnumerateArray())
            {
                if (outbound.ValueKind != JsonValueKind.Object ||
                    !outbound.TryGetProperty("protocol", out var protocol) ||
                    protocol.ValueKind != JsonValueKind.String ||
                    protocol.GetString() != "vless" ||
                    !outbound.TryGetProperty("tag", out var tagElement) ||
                    tagElement.ValueKind != JsonValueKind.String)
                    continue;

                var tag = tagElement.GetString();
                // Both prefixes are 9 characters, so Length > 9 requires a suffix: a bare
                // "fallback-" is ignored and "fallback-1" counts.
                var isFallback = tag is { } fallbackTag &&
                    fallbackTag.StartsWith("fallback-", StringComparison.Ordinal) &&
                    fallbackTag.Length > 9;
                var isUser = tag is { } userTag &&
                    userTag.StartsWith("outbound-", StringComparison.Ordinal) &&
                    userTag.Length > 9;
                if (!isFallback && !isUser)
                    continue;

                var shape = GetVlessTransportShape(outbound);
                // Fallbacks go only into their own totals and never take part in the endpoint
                // comparison.
                if (isFallback)
                {
                    if (shape == VlessTransportShape.Regular)
                        fallbackRegular++;
                    else if (shape == VlessTransportShape.Split)
                        fallbackSplit++;
                    else
                        fallbackOther++;
                    continue;
                }

                if (shape == VlessTransportShape.Regular)
                    regular++;
                else if (shape == VlessTransportShape.Split)
                {
                    specialSplit++;
                    splitServers.Add(TryGetSingleVlessEndpoint(outbound, out var splitServer)
                        ? splitServer
                        : null);
                }
                else
                    specialOther++;

                // Only regular users supply comparison endpoints. One regular user without a
                // single endpoint sets the flag, and the flag affects every split comparison
                // below.
                if (shape == VlessTransportShape.Regular)
                {
                    if (TryGetSingleVlessEndpoint(outbound, out var regularServer))
                        userServers.Add(regularServer);
                    else
                        anyUnknownUserServer = true;
                }
            }

            var sharedSplitServers = 0;
            var distinctSplitServers = 0;
            var unclassifiableSplitServers = 0;
            // Example: regular users at a.example:443 and b.example:8443; split users at
            // A.example:443, c.example:443 and one with two vnext entries give shared=1,
            // distinct=1, unclassifiable=1. With the unknown-regular flag set, c.example would
            // count as unclassifiable instead.
            foreach (var splitServer in splitServers)
            {
                if (splitServer is not null && userServers.Contains(splitServer.Value))
                    sharedSplitServers++;
                else if (splitServer is null || anyUnknownUserServer)
                    unclassifiableSplitServers++;
                else
                    distinctSplitServers++;
            }

            // A negative observable count is reported as 0; for example, -3 prints as 0.
            return
                $"Configured VLESS outbound shapes (xhttpSettings.extra.downloadSettings object present; not validation): " +
                $"user regular={regular}, split-shape={specialSplit}, other-shape={specialOther}; " +
                $"split endpoint relation to regular users (configured endpoint only): shared={sharedSplitServers}, distinct={distinctSplitServers}, unclassifiable={unclassifiableSplitServers}; " +
                $"API fallback regular={fallbackRegular}, split-shape={fallbackSplit}, other-shape={fallbackOther}; " +
                $"configured observable user count={Math.Max(0, observableUserCount)}.";
        }
        catch
        {
            return "Configured VLESS transport shape counts unavailable; observable user count unavailable.";
        }
    }

    /// <summary>
    /// Returns the tag list of VLESS user outbounds ("outbound-") as a JSON array.
    /// Fallback outbounds ("fallback-") are excluded.
    /// </summary>
    internal static string ExtractUserHealthTags(string config)
    {
        // There is no try block: invalid JSON throws, and a non-object root makes TryGetProperty
        // throw InvalidOperationException.
        using var doc = JsonDocument.Parse(config);
        if (!doc.RootElement.TryGetProperty("outbounds", out var outs) ||
            outs.ValueKind != JsonValueKind.Array)
            return "[]";
        // The set removes repeats, so a tag used by several outbounds appears once in the result.
        var tags = new HashSet<string>(StringComparer.Ordinal);
        foreach (var outbound in outs.EnumerateArray())
        {
            if (outbound.ValueKind != JsonValueKind.Object)
                continue;
            if (!outbound.TryGetProperty("protocol", out var proto) ||
                proto.ValueKind != JsonValueKind.String ||
                proto.GetString() != "vless")
                continue;
            if (!outbound.TryGetProperty("tag", out var tagEl) ||
                tagEl.ValueKind != JsonValueKind.String)
                continue;
            var tag = tagEl.GetString();
            if (tag is not null && tag.StartsWith("outbound-", StringComparison.Ordinal) && tag.Length > 9)
                tags.Add(tag);
        }
        // Serialized as a JSON array of strings; with no matches it is "[]".
        return JsonSerializer.Serialize(tags);
    }

    /// <summary>
    /// Regular means the path down to downloadSettings stops early. Split means
    /// extra.downloadSettings is an object. Unknown means some step has the wrong JSON type, or one
    /// tag appears with conflicting shapes.
    /// </summary>
    internal enum VlessTransportShape
    {
        Regular,
        Split,
        Unknown
    }

    /// <summary>
    /// Maps each "outbound-" VLESS tag to its shape. A repeated tag with the same shape keeps it,
    /// and one with differing shapes becomes Unknown. Any exception clears the map, so callers
    /// never get a partial result.
    /// </summary>
    internal static Dictionary<string, VlessTransportShape> ExtractUserTransportShapes(
        string configJson)
    {
        var result = new Dictionary<string, VlessTransportShape>(
            StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("outbounds", out var outbounds) ||
                outbounds.ValueKind != JsonValueKind.Array)
                return result;

            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            foreach (var outbound in outbounds.EnumerateArray())
            {
                if (outbound.ValueKind != JsonValueKind.Object ||
                    !outbound.TryGetProperty("protocol", out var protocol) ||
                    protocol.ValueKind != JsonValueKind.String ||
                    protocol.GetString() != "vless" ||
                    !outbound.TryGetProperty("tag", out var tagElement) ||
                    tagElement.ValueKind != JsonValueKind.String)
                    continue;
                var tag = tagElement.GetString() ?? "";
                if (!tag.StartsWith("outbound-", StringComparison.Ordinal) ||
                    tag.Length <= 9)
                    continue;
                var shape = GetVlessTransportShape(outbound);
                if (!result.TryGetValue(tag, out var existing))
                    result.Add(tag, shape);
                else if (existing != shape)
                    ambiguous.Add(tag);
            }
            // Applied after the loop, so each later duplicate is compared with the first shape
            // recorded. Example: Regular, Split, Regular for one tag ends as Unknown.
            foreach (var tag in ambiguous)
                result[tag] = VlessTransportShape.Unknown;
        }
        catch { result.Clear(); }
        return result;
    }

    /// <summary>
    /// Tallies each shape as configured, probe-healthy and latency-known, where latency-known means
    /// latency returned 0 or more. Each callback runs once per tag. An exception from either
    /// callback turns the whole result into the "unavailable" sentence.
    /// </summary>
    internal static string SummarizeProbeHealth(
        IReadOnlyDictionary<string, VlessTransportShape> shapes,
        Func<string, bool> probeHealthy,
        Func<string, int> latency)
    {
        try
        {
            var counts = new Dictionary<VlessTransportShape, (int Configured, int Healthy, int Measured)>
            {
                [VlessTransportShape.Regular] = (0, 0, 0),
                [VlessTransportShape.Split] = (0, 0, 0),
                [VlessTransportShape.Unknown] = (0, 0, 0)
            };
            foreach (var (tag, original) in shapes)
            {
                // Any value other than Regular or Split, including a cast enum value with no name,
                // is counted under Unknown.
                var shape = original is VlessTransportShape.Regular
                    or VlessTransportShape.Split
                    ? original
                    : VlessTransportShape.Unknown;
                // The tuple is a value type, so it is changed as a copy and stored back below;
                // without that store every count stays 0.
                var current = counts[shape];
                current.Configured++;
                if (probeHealthy(tag))
                    current.Healthy++;
                if (latency(tag) >= 0)
                    current.Measured++;
                counts[shape] = current;
            }
            var regular = counts[VlessTransportShape.Regular];
            var split = counts[VlessTransportShape.Split];
            var unknown = counts[VlessTransportShape.Unknown];
            return
                $"Probe health by configured VLESS transport shape: regular configured={regular.Configured}, probe-healthy={regular.Healthy}, latency-known={regular.Measured}; " +
                $"split configured={split.Configured}, probe-healthy={split.Healthy}, latency-known={split.Measured}; " +
                $"unknown configured={unknown.Configured}, probe-healthy={unknown.Healthy}, latency-known={unknown.Measured}.";
        }
        catch
        {
            return "Probe health by configured VLESS transport shape unavailable.";
        }
    }

    /// <summary>
    /// Walks streamSettings → xhttpSettings → extra → downloadSettings. A missing step gives
    /// Regular, a step that is not an object gives Unknown, and an object downloadSettings gives
    /// Split. The network field is not consulted, and a downloadSettings directly under
    /// xhttpSettings still gives Regular.
    /// </summary>
    private static VlessTransportShape GetVlessTransportShape(JsonElement outbound)
    {
        if (!outbound.TryGetProperty("streamSettings", out var stream))
            return VlessTransportShape.Regular;
        if (stream.ValueKind is not JsonValueKind.Object)
            return VlessTransportShape.Unknown;
        if (!stream.TryGetProperty("xhttpSettings", out var xhttp))
            return VlessTransportShape.Regular;
        if (xhttp.ValueKind is not JsonValueKind.Object)
            return VlessTransportShape.Unknown;
        if (!xhttp.TryGetProperty("extra", out var extra))
            return VlessTransportShape.Regular;
        if (extra.ValueKind is not JsonValueKind.Object)
            return VlessTransportShape.Unknown;
        if (!extra.TryGetProperty("downloadSettings", out var download))
            return VlessTransportShape.Regular;
        return download.ValueKind is JsonValueKind.Object
            ? VlessTransportShape.Split
            : VlessTransportShape.Unknown;
    }

    /// <summary>
    /// Succeeds only when settings.vnext holds exactly one object with a non-blank string address
    /// and an integer port from 1 to 65535; a port of 70000 or a string "443" fails.
    /// </summary>
    private static bool TryGetSingleVlessEndpoint(
        JsonElement outbound,
        out (string Host, int Port) endpoint)
    {
        endpoint = default;
        if (!outbound.TryGetProperty("settings", out var settings) ||
            settings.ValueKind is not JsonValueKind.Object ||
            !settings.TryGetProperty("vnext", out var vnext) ||
            vnext.ValueKind is not JsonValueKind.Array ||
            vnext.GetArrayLength() != 1)
            return false;
        var server = vnext[0];
        if (server.ValueKind is not JsonValueKind.Object ||
            !server.TryGetProperty("address", out var address) ||
            address.ValueKind is not JsonValueKind.String ||
            string.IsNullOrWhiteSpace(address.GetString()) ||
            !server.TryGetProperty("port", out var port) ||
            port.ValueKind is not JsonValueKind.Number ||
            !port.TryGetInt32(out var parsedPort) ||
            parsedPort is < 1 or > 65535)
            return false;
        // The host is upper-cased so endpoint comparisons ignore letter case: "a.example" and
        // "A.EXAMPLE" match.
        endpoint = (address.GetString()!.ToUpperInvariant(), parsedPort);
        return true;
    }
}
