using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoLio.App.Services
{
    /// <summary>
    /// Configuration transforms and summaries applied to the raw xray JSON.
    /// </summary>
    internal static class FerriteConfigHelper
    {
        /// <summary>
        /// Rewrites xhttpSettings.extra.downloadSettings.bootstrapAddresses
        /// of XHTTP outbounds. Every entry must be a canonical public IP
        /// literal. IPv4 is always retained; IPv6 literals are retained only
        /// when a physical IPv6 gateway exists.
        /// </summary>
        internal static string FilterCdnBootstrapAddresses(string configJson, bool hasPhysicalIpv6Gateway)
        {
            JsonObject root = JsonNode.Parse(configJson) as JsonObject ??
                throw new JsonException("The VPN configuration must be a JSON object.");
            if (root["outbounds"] is not JsonArray outbounds)
                return configJson;
            bool changed = false;
            foreach (JsonObject outbound in outbounds.OfType<JsonObject>())
            {
                // Only "xhttp" and its alias "splithttp" carry download bootstrap settings.
                // GetValue<string> throws if "network" is present but is not a string.
                if (outbound["streamSettings"] is not JsonObject stream ||
                    stream["network"]?.GetValue<string>() is not ("xhttp" or "splithttp"))
                    continue;
                if (stream["xhttpSettings"] is not JsonObject xhttp)
                    continue;
                // When "extra" is absent, downloadSettings is looked up directly under
                // xhttpSettings. A non-object "extra" is an error, not a skip.
                JsonObject parameters = xhttp["extra"] switch
                {
                    null => xhttp,
                    JsonObject extra => extra,
                    _ => throw new JsonException("XHTTP extra must be an object.")
                };
                if (parameters["downloadSettings"] is not JsonObject download ||
                    !download.TryGetPropertyValue("bootstrapAddresses", out JsonNode? bootstrapNode))
                    continue;
                // A present key that is not an array, or an array of more than 16 entries, stops
                // the whole transform with an exception; outbounds without the key are skipped.
                if (bootstrapNode is not JsonArray bootstrap || bootstrap.Count > 16)
                    throw new JsonException("CDN bootstrap requires a bounded public address array.");
                List<string> filtered = [];
                foreach (JsonNode? item in bootstrap)
                {
                    if (item is not JsonValue value ||
                        !value.TryGetValue(out string? address) ||
                        !IPAddress.TryParse(address, out IPAddress? ip) ||
                        ip.ToString() != address ||
                        !IsPublicBootstrapAddress(ip))
                        throw new JsonException("CDN bootstrap requires canonical public IP literals.");
                    // Addresses that are not IPv4 are dropped only when no physical IPv6 gateway
                    // exists; they have already passed validation, so an invalid entry throws even
                    // when it would have been dropped.
                    if (ip.AddressFamily == AddressFamily.InterNetwork || hasPhysicalIpv6Gateway)
                        filtered.Add(address);
                }
                // The array is replaced even when nothing was removed, so any outbound that
                // reaches this point marks the config as changed.
                download["bootstrapAddresses"] = new JsonArray(filtered
                    .Select(address => JsonValue.Create(address))
                    .ToArray());
                changed = true;
            }
            // The input string is returned untouched when no outbound qualified, which keeps its
            // original formatting.
            return changed ? root.ToJsonString() : configJson;
        }

        private static bool IsPublicBootstrapAddress(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            if (bytes.Length == 4)
            {
                if (bytes[0] == 0 || bytes[0] == 10 ||
                    bytes[0] == 127 || bytes[0] >= 224 ||
                    (bytes[0] == 100 && (bytes[1] & 0xC0) == 0x40) ||
                    (bytes[0] == 169 && bytes[1] == 254) ||
                    (bytes[0] == 172 && (bytes[1] & 0xF0) == 0x10) ||
                    (bytes[0] == 192 &&
                        (bytes[1] == 168 ||
                        (bytes[1] == 0 && (bytes[2] == 0 || bytes[2] == 2)) ||
                        (bytes[1] == 88 && bytes[2] == 99))) ||
                    (bytes[0] == 198 && ((bytes[1] & 0xFE) == 18 ||
                        (bytes[1] == 51 && bytes[2] == 100))) ||
                    (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113))
                    return false;
                return true;
            }
            // IPv6 literals with a zone index never count as public, and only the 2000::/3 global
            // unicast block passes this first test.
            if (address.ScopeId != 0 || (bytes[0] & 0xE0) != 0x20)
                return false;
            // Inside 2000::/3 these patterns reject further reserved prefixes. (b2 & 0xFE) == 0
            // covers 2001:0000 through 2001:01ff, and 0x3FFF with a zero high nibble in the third
            // byte covers 3fff:0000 through 3fff:0fff.
            return !(
                (bytes[0..3] is [0x20, 0x01, var b2] && (b2 & 0xFE) == 0) ||
                (bytes[0..3] is [0x20, 0x01, 0x0D] && bytes[3] == 0xB8) ||
                bytes[0..2] is [0x20, 0x02] ||
                bytes[0..6] is [0x26, 0x20, 0x00, 0x4F, 0x80, 0x00] ||
                (bytes[0] == 0x3F && bytes[1] == 0xFF && (bytes[2] & 0xF0) == 0));
        }

        /// <summary>
        /// Writes the captured physical egress interface indexes into the
        /// config. A missing IPv6 interface is written as zero.
        /// </summary>
        internal static string InjectWindowsEgressInterfaceIndex(string configJson, int physicalInterfaceIndex,
            int? physicalIpv6InterfaceIndex = null)
        {
            // The IPv4 index must fall in 1..0xFFFFFF. Zero or a negative value would leave egress
            // unpinned, so startup fails instead.
            if (physicalInterfaceIndex <= 0 || physicalInterfaceIndex > 0xFFFFFF)
                throw new ArgumentOutOfRangeException(nameof(physicalInterfaceIndex),
                    "A valid physical IPv4 interface index is required to start the VPN.");
            // A null IPv6 index is allowed and is written as 0; only negative values are rejected.
            if (physicalIpv6InterfaceIndex is < 0)
                throw new ArgumentOutOfRangeException(nameof(physicalIpv6InterfaceIndex));
            JsonObject root = JsonNode.Parse(configJson) as JsonObject ??
                throw new JsonException("The VPN configuration must be a JSON object.");
            // The values are in range at this point, so the uint casts cannot wrap.
            root["windowsEgressInterfaceIndex"] = (uint)physicalInterfaceIndex;
            root["windowsEgressIpv6InterfaceIndex"] = (uint)(physicalIpv6InterfaceIndex ?? 0);
            return root.ToJsonString();
        }

        /// <summary>
        /// Injects the geo asset directory path into xray JSON as "geoAssetDir".
        /// Direct xray invocations read the env var automatically, but the
        /// Ferrite wrapper loads config via JSON stdin so it must be put in
        /// the config itself.
        /// </summary>
        internal static string InjectGeoAssetDir(string configJson, string geoAssetDir)
        {
            // Any parse failure returns the input unchanged, so geoAssetDir is simply not injected
            // and the start is not blocked.
            try
            {
                JsonObject? obj = JsonNode.Parse(configJson) as JsonObject;
                if (obj == null) return configJson;
                obj["geoAssetDir"] = geoAssetDir;
                return obj.ToJsonString();
            }
            catch (Exception) { return configJson; }
        }

        /// <summary>
        /// Replaces /dev/stdout and /dev/stderr in accessLog / errorLog
        /// paths with empty strings. On Windows, /dev/stdout resolves to
        /// \dev\stdout relative to the CWD which does not exist, causing
        /// xray to exit with "fail to append: system cannot find the path
        /// specified". Empty string correctly disables file logging.
        /// </summary>
        internal static string PatchStdoutLogPaths(string configJson)
        {
            // This is a textual replace on the quoted literal, so it also empties any other string
            // value equal to "/dev/stdout" or "/dev/stderr", not only log paths.
            return configJson
                .Replace("\"/dev/stdout\"", "\"\"")
                .Replace("\"/dev/stderr\"", "\"\"");
        }

        /// <summary>
        /// Parses an xray config and returns the raw JSON of every tagged
        /// VLESS outbound, keyed by tag.
        /// </summary>
        internal static Dictionary<string, string> ExtractVlessOutbounds(string configJson)
        {
            try
            {
                Dictionary<string, string> found = new();
                using JsonDocument doc = JsonDocument.Parse(configJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return found;
                if (!doc.RootElement.TryGetProperty("outbounds", out JsonElement outbounds)
                    || outbounds.ValueKind != JsonValueKind.Array)
                    return found;
                foreach (JsonElement entry in outbounds.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    if (!entry.TryGetProperty("tag", out var tagEl)
                        || tagEl.ValueKind != JsonValueKind.String)
                        continue;
                    if (!entry.TryGetProperty("protocol", out var protoEl)
                        || protoEl.ValueKind != JsonValueKind.String)
                        continue;
                    if (protoEl.GetString() != "vless") continue;
                    string? tag = tagEl.GetString();
                    // When several outbounds share a tag, the later one overwrites the earlier
                    // one.
                    if (!string.IsNullOrEmpty(tag))
                        found[tag] = entry.GetRawText();
                }
                return found;
            }
            catch (Exception) { return new Dictionary<string, string>(); }
        }

        internal enum VlessTransportShape
        {
            Regular,
            Split,
            Unknown
        }

        /// <summary>
        /// Summarizes only observable configuration-shape counts. This makes
        /// no claim about validation coverage, which is not available from
        /// the configuration.
        /// </summary>
        internal static string SummarizeVlessTransportShapes(string configJson, int observableUserCount)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(configJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                    !doc.RootElement.TryGetProperty("outbounds", out JsonElement outbounds) ||
                    outbounds.ValueKind != JsonValueKind.Array)
                    return "Configured VLESS transport shape counts unavailable; observable user count unavailable.";

                int regular = 0, split = 0, otherShape = 0;
                int fallbackRegular = 0, fallbackSplit = 0, fallbackOther = 0;
                HashSet<(string Address, int Port)> regularUserEndpoints = [];
                bool unclassifiableRegularUserEndpoints = false;
                List<(string Address, int Port)?> splitUserEndpoints = [];
                foreach (JsonElement outbound in outbounds.EnumerateArray())
                {
                    if (outbound.ValueKind != JsonValueKind.Object ||
                        !outbound.TryGetProperty("protocol", out JsonElement protocol) ||
                        protocol.ValueKind != JsonValueKind.String ||
                        protocol.GetString() != "vless" ||
                        !outbound.TryGetProperty("tag", out JsonElement tag) ||
                        tag.ValueKind != JsonValueKind.String)
                        continue;
                    string? outboundTag = tag.GetString();
                    // Length > 9 requires at least one character after the 9-character prefix, so
                    // a bare "fallback-" or "outbound-" is ignored.
                    bool apiFallback = outboundTag?.StartsWith("fallback-", StringComparison.Ordinal) == true &&
                        outboundTag.Length > 9;
                    bool userOutbound = outboundTag?.StartsWith("outbound-", StringComparison.Ordinal) == true &&
                        outboundTag.Length > 9;
                    if (!apiFallback && !userOutbound) continue;
                    VlessTransportShape shape = GetVlessTransportShape(outbound);
                    if (apiFallback)
                    {
                        if (shape == VlessTransportShape.Regular) fallbackRegular++;
                        else if (shape == VlessTransportShape.Split) fallbackSplit++;
                        else fallbackOther++;
                    }
                    else
                    {
                        if (shape == VlessTransportShape.Regular) regular++;
                        else if (shape == VlessTransportShape.Split)
                        {
                            split++;
                            // A null entry records a split user whose endpoint could not be read;
                            // it is later counted as unclassifiable.
                            splitUserEndpoints.Add(
                                TryGetSingleVlessEndpoint(outbound, out (string Address, int Port) endpoint)
                                    ? endpoint
                                    : null);
                        }
                        else otherShape++;
                        if (shape == VlessTransportShape.Regular)
                        {
                            // A single unreadable regular endpoint taints every split comparison
                            // that is not already a confirmed match.
                            if (TryGetSingleVlessEndpoint(outbound, out (string Address, int Port) endpoint))
                                regularUserEndpoints.Add(endpoint);
                            else
                                unclassifiableRegularUserEndpoints = true;
                        }
                    }
                }

                int shared = 0, distinct = 0, endpointUnclassifiable = 0;
                foreach ((string Address, int Port)? splitEndpoint in splitUserEndpoints)
                {
                    // A confirmed match wins first; without any unreadable regular endpoints, a
                    // non-matching split counts as distinct. For example, 2 splits, one matching
                    // and one not, with one unreadable regular give shared=1 and unclassifiable=1.
                    if (splitEndpoint is { } endpoint && regularUserEndpoints.Contains(endpoint))
                        shared++;
                    else if (splitEndpoint is null || unclassifiableRegularUserEndpoints)
                        endpointUnclassifiable++;
                    else
                        distinct++;
                }
                return $"Configured VLESS outbound shapes (xhttpSettings.extra.downloadSettings object present; not validation): " +
                    $"user regular={regular}, split-shape={split}, other-shape={otherShape}; " +
                    $"split endpoint relation to regular users (configured endpoint only): shared={shared}, distinct={distinct}, unclassifiable={endpointUnclassifiable}; " +
                    $"API fallback regular={fallbackRegular}, split-shape={fallbackSplit}, other-shape={fallbackOther}; " +
                    $"configured observable user count={Math.Max(0, observableUserCount)}.";
            }
            catch
            {
                return "Configured VLESS transport shape counts unavailable; observable user count unavailable.";
            }
        }

        /// <summary>
        /// Extracts stable configured user outbound tags from a Ferrite
        /// config. API fallback outbounds are intentionally excluded.
        /// </summary>
        internal static string ExtractUserHealthTags(string config)
        {
            using JsonDocument doc = JsonDocument.Parse(config);
            if (!doc.RootElement.TryGetProperty("outbounds", out var outs) || outs.ValueKind != JsonValueKind.Array)
                return "[]";

            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (JsonElement ob in outs.EnumerateArray())
            {
                if (ob.ValueKind != JsonValueKind.Object) continue;
                if (!ob.TryGetProperty("protocol", out var p) || p.ValueKind != JsonValueKind.String || p.GetString() != "vless") continue;
                if (ob.TryGetProperty("tag", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    string? tag = t.GetString();
                    if (tag?.StartsWith("outbound-", StringComparison.Ordinal) == true && tag.Length > 9)
                        ids.Add(tag);
                }
            }

            // A HashSet removes duplicate tags; it serializes as a JSON array of strings.
            return JsonSerializer.Serialize(ids);
        }

        /// <summary>
        /// Maps each user VLESS outbound tag to its configured transport
        /// shape. Tags configured with conflicting shapes become Unknown.
        /// </summary>
        internal static Dictionary<string, VlessTransportShape> ExtractUserTransportShapes(string configJson)
        {
            Dictionary<string, VlessTransportShape> shapes = new(StringComparer.Ordinal);
            try
            {
                using JsonDocument doc = JsonDocument.Parse(configJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                    !doc.RootElement.TryGetProperty("outbounds", out JsonElement outbounds) ||
                    outbounds.ValueKind != JsonValueKind.Array)
                    return shapes;

                HashSet<string> conflicts = new(StringComparer.Ordinal);
                foreach (JsonElement outbound in outbounds.EnumerateArray())
                {
                    if (outbound.ValueKind != JsonValueKind.Object) continue;
                    if (!outbound.TryGetProperty("protocol", out var protocol) ||
                        protocol.ValueKind != JsonValueKind.String ||
                        protocol.GetString() != "vless")
                        continue;
                    if (!outbound.TryGetProperty("tag", out var tag) ||
                        tag.ValueKind != JsonValueKind.String)
                        continue;

                    string? outboundTag = tag.GetString();
                    if (outboundTag?.StartsWith("outbound-", StringComparison.Ordinal) != true ||
                        outboundTag.Length <= 9)
                        continue;

                    VlessTransportShape shape = GetVlessTransportShape(outbound);
                    // The first shape seen is kept unless a later duplicate disagrees, in which
                    // case the tag is collected and then marked Unknown.
                    if (!shapes.TryGetValue(outboundTag, out VlessTransportShape existing))
                        shapes.Add(outboundTag, shape);
                    else if (existing != shape)
                        conflicts.Add(outboundTag);
                }
                foreach (string tag in conflicts)
                    shapes[tag] = VlessTransportShape.Unknown;
            }
            catch { shapes.Clear(); }
            return shapes;
        }

        /// <summary>
        /// Summarizes probe results by configured user transport shape.
        /// </summary>
        internal static string SummarizeProbeHealth(
            IReadOnlyDictionary<string, VlessTransportShape> shapes,
            Func<string, bool> probeHealthy,
            Func<string, int> latency)
        {
            try
            {
                Dictionary<VlessTransportShape, (int Configured, int Healthy, int Latency)> totals = new()
                {
                    [VlessTransportShape.Regular] = (0, 0, 0),
                    [VlessTransportShape.Split] = (0, 0, 0),
                    [VlessTransportShape.Unknown] = (0, 0, 0)
                };
                foreach (var (tag, shape) in shapes)
                {
                    // Any shape value outside Regular and Split is counted in the Unknown bucket.
                    var key = shape is VlessTransportShape.Regular or VlessTransportShape.Split
                        ? shape
                        : VlessTransportShape.Unknown;
                    var value = totals[key];
                    value.Configured++;
                    if (probeHealthy(tag)) value.Healthy++;
                    // A negative latency means "not known"; 0 or more counts as a known latency.
                    if (latency(tag) >= 0) value.Latency++;
                    // The tuple is a value copy, so it has to be written back to the dictionary.
                    totals[key] = value;
                }
                var regular = totals[VlessTransportShape.Regular];
                var split = totals[VlessTransportShape.Split];
                var unknown = totals[VlessTransportShape.Unknown];
                return $"Probe health by configured VLESS transport shape: regular configured={regular.Configured}, probe-healthy={regular.Healthy}, latency-known={regular.Latency}; " +
                    $"split configured={split.Configured}, probe-healthy={split.Healthy}, latency-known={split.Latency}; " +
                    $"unknown configured={unknown.Configured}, probe-healthy={unknown.Healthy}, latency-known={unknown.Latency}.";
            }
            catch { return "Probe health by configured VLESS transport shape unavailable."; }
        }

        /// <summary>
        /// A missing key at any level means Regular, a present key of the wrong JSON kind means
        /// Unknown, and only a downloadSettings object present under extra means Split.
        /// </summary>
        private static VlessTransportShape GetVlessTransportShape(JsonElement outbound)
        {
            if (!outbound.TryGetProperty("streamSettings", out JsonElement stream))
                return VlessTransportShape.Regular;
            if (stream.ValueKind != JsonValueKind.Object)
                return VlessTransportShape.Unknown;
            if (!stream.TryGetProperty("xhttpSettings", out JsonElement xhttp))
                return VlessTransportShape.Regular;
            if (xhttp.ValueKind != JsonValueKind.Object)
                return VlessTransportShape.Unknown;
            if (!xhttp.TryGetProperty("extra", out JsonElement extra))
                return VlessTransportShape.Regular;
            if (extra.ValueKind != JsonValueKind.Object)
                return VlessTransportShape.Unknown;
            if (!extra.TryGetProperty("downloadSettings", out JsonElement download))
                return VlessTransportShape.Regular;
            if (download.ValueKind != JsonValueKind.Object)
                return VlessTransportShape.Unknown;
            return VlessTransportShape.Split;
        }

        /// <summary>
        /// Only one vnext server with a non-blank address and a port in 1..65535 yields an
        /// endpoint; otherwise the endpoint is left at default and false is returned.
        /// </summary>
        private static bool TryGetSingleVlessEndpoint(JsonElement outbound, out (string Address, int Port) endpoint)
        {
            endpoint = default;
            if (!outbound.TryGetProperty("settings", out JsonElement settings) ||
                settings.ValueKind != JsonValueKind.Object ||
                !settings.TryGetProperty("vnext", out JsonElement vnext) ||
                vnext.ValueKind != JsonValueKind.Array ||
                vnext.GetArrayLength() != 1)
                return false;
            JsonElement server = vnext[0];
            if (server.ValueKind != JsonValueKind.Object ||
                !server.TryGetProperty("address", out JsonElement address) ||
                address.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(address.GetString()) ||
                !server.TryGetProperty("port", out JsonElement port) ||
                port.ValueKind != JsonValueKind.Number ||
                !port.TryGetInt32(out int value) ||
                value is < 1 or > 65535)
                return false;
            // The address is upper-cased so that matching against regular endpoints ignores case.
            endpoint = (address.GetString()!.ToUpperInvariant(), value);
            return true;
        }
    }
}
