/*
 * Wraps Windows IP Helper calls to list adapters, pick the physical default gateway, snapshot and
 * restore routes, interface metrics and weak-host flags, and set up the VPN TUN adapter with
 * addresses, metric, MTU and DNS. Saved state names adapters by GUID, and each native call turns
 * that GUID into a LUID first, usually through ResolveLuid. Interface rows are always read with
 * GetIpInterfaceEntry, edited, and written back through WriteInterface. Capture methods return
 * state records that the Restore and Remove methods take back, and those skip adapters or routes
 * that have since vanished. Nonzero native results end in Check, which throws Win32Exception,
 * unless first recognised as missing or already existing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZalvoLio.App.Services;

internal static class WindowsIpHelper
{
    private const ushort Inet = 2;
    private const ushort Inet6 = 23;
    /// <summary>
    /// Adapter name skipped, case-insensitively, when searching for a physical gateway, and the
    /// only name ConfigureTun accepts, compared exactly.
    /// </summary>
    private const string TunName = "VLESS.io VPN";

    /// <summary>
    /// Native socket address large enough for IPv6. Sequential layout puts each DataN field at byte
    /// offset N. IPv4 uses Ipv4Address; IPv6 keeps its 16 address bytes in Data8 to Data20 and the
    /// scope id in Data24. Port is never set and stays 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct SockaddrInet
    {
        internal ushort Family;
        internal ushort Port;
        internal uint Ipv4Address;
        internal uint Data8, Data12, Data16, Data20, Data24;

        /// <summary>
        /// Accepts IPv4 or IPv6 text. BitConverter packs the address bytes into uints and ToAddress
        /// unpacks them the same way, so the bytes keep their network order in memory.
        /// </summary>
        internal static SockaddrInet FromAddress(string value)
        {
            if (!IPAddress.TryParse(value, out var address)) throw new ArgumentException("An IP address is required.");
            var bytes = address.GetAddressBytes();
            return address.AddressFamily switch
            {
                AddressFamily.InterNetwork => new() { Family = Inet, Ipv4Address = BitConverter.ToUInt32(bytes) },
                AddressFamily.InterNetworkV6 => new()
                {
                    Family = Inet6, Data8 = BitConverter.ToUInt32(bytes, 0), Data12 = BitConverter.ToUInt32(bytes, 4),
                    Data16 = BitConverter.ToUInt32(bytes, 8), Data20 = BitConverter.ToUInt32(bytes, 12), Data24 = checked((uint)address.ScopeId)
                },
                _ => throw new ArgumentException("An IPv4 or IPv6 address is required."),
            };
        }

        /// <summary>
        /// Inverse of FromAddress. Any family other than Inet or Inet6, such as a zeroed row,
        /// throws.
        /// </summary>
        internal readonly IPAddress ToAddress()
        {
            if (Family == Inet) return new(BitConverter.GetBytes(Ipv4Address));
            if (Family != Inet6) throw new InvalidDataException("Expected a native IPv4 or IPv6 address.");
            var bytes = new byte[16];
            BitConverter.GetBytes(Data8).CopyTo(bytes, 0); BitConverter.GetBytes(Data12).CopyTo(bytes, 4);
            BitConverter.GetBytes(Data16).CopyTo(bytes, 8); BitConverter.GetBytes(Data20).CopyTo(bytes, 12);
            return new(bytes, Data24);
        }

        /// <summary>
        /// Stricter than FromAddress: IPv6 text is rejected here.
        /// </summary>
        internal static SockaddrInet FromIpv4(string value)
        {
            if (!IPAddress.TryParse(value, out var a) || a.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("An IPv4 address is required.");
            return new() { Family = Inet, Ipv4Address = BitConverter.ToUInt32(a.GetAddressBytes()) };
        }

        internal readonly string ToIpv4()
            => Family == Inet ? new IPAddress(BitConverter.GetBytes(Ipv4Address)).ToString()
                : throw new InvalidDataException("Expected a native IPv4 address.");
    }

    /// <summary>
    /// Index is the IPv4 interface index when there is one, otherwise the IPv6 one; Ipv6Index is
    /// the IPv6 index when IPv6 is supported.
    /// </summary>
    internal sealed record AdapterInfo(int Index, Guid Id, string Name, int? Ipv6Index = null);
    [StructLayout(LayoutKind.Sequential)] internal struct AddressPrefix
    {
        internal SockaddrInet Prefix;
        internal byte PrefixLength;
        public override readonly string ToString()
        {
            var address = Prefix.ToAddress();
            // ToAddress returns a new object, so clearing the scope leaves Prefix untouched and
            // gives plain text such as "fe80::/64", which is the zone-free form ParsePrefix
            // accepts.
            if (address.AddressFamily == AddressFamily.InterNetworkV6) address.ScopeId = 0;
            return $"{address}/{PrefixLength}";
        }
    }

    /// <summary>
    /// Route row read by ReadRoutes and used as the key for GetIpForwardEntry2,
    /// CreateIpForwardEntry2 and DeleteIpForwardEntry2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct ForwardRow
    {
        internal ulong InterfaceLuid;
        internal uint InterfaceIndex;
        internal AddressPrefix DestinationPrefix;
        internal SockaddrInet NextHop;
        internal byte SitePrefixLength;
        internal uint ValidLifetime, PreferredLifetime, Metric, Protocol;
        internal byte Loopback, AutoconfigureAddress, Publish, Immortal;
        internal uint Age, Origin;
    }

    /// <summary>
    /// Interface row keyed by Family and InterfaceLuid; GetIpInterfaceEntry fills the other fields,
    /// which are then edited and passed to SetIpInterfaceEntry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct IpInterfaceRow
    {
        internal ushort Family; internal ulong InterfaceLuid; internal uint InterfaceIndex, MaxReassemblySize;
        internal ulong InterfaceIdentifier; internal uint MinRouterAdvertisementInterval, MaxRouterAdvertisementInterval;
        internal byte AdvertisingEnabled, ForwardingEnabled, WeakHostSend, WeakHostReceive, UseAutomaticMetric;
        internal byte UseNeighborUnreachabilityDetection, ManagedAddressConfigurationSupported, OtherStatefulConfigurationSupported, AdvertiseDefaultRoute;
        internal int RouterDiscoveryBehavior;
        internal uint DadTransmits, BaseReachableTime, RetransmitTime, PathMtuDiscoveryTimeout;
        internal int LinkLocalAddressBehavior;
        internal uint LinkLocalAddressTimeout;
        internal uint Zone0, Zone1, Zone2, Zone3, Zone4, Zone5, Zone6, Zone7, Zone8, Zone9, Zone10, Zone11, Zone12, Zone13, Zone14, Zone15;
        internal uint SitePrefixLength, Metric, NlMtu;
        internal byte Connected, SupportsWakeUpPatterns, SupportsNeighborDiscovery, SupportsRouterDiscovery;
        internal uint ReachableTime;
        internal byte TransmitOffload, ReceiveOffload, DisableDefaultRoutes;
    }

    [StructLayout(LayoutKind.Sequential)] internal struct UnicastRow
    {
        internal SockaddrInet Address;
        internal ulong InterfaceLuid;
        internal uint InterfaceIndex, PrefixOrigin, SuffixOrigin, ValidLifetime, PreferredLifetime;
        internal byte OnLinkPrefixLength, SkipAsSource;
        internal uint DadState, ScopeId;
        internal long CreationTimeStamp;
    }

    /// <summary>
    /// Domain, NameServer and SearchList are pointers to unmanaged wide strings; SetDns fills only
    /// NameServer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct DnsInterfaceSettings
    {
        internal uint Version;
        internal ulong Flags;
        internal nint Domain, NameServer, SearchList;
        internal uint RegistrationEnabled, RegisterAdapterName, EnableLLMNR, QueryAdapterName;
        internal nint ProfileNameServer;
    }

    /// <summary>
    /// Only used to find the offset of the first row, which includes any padding after NumEntries;
    /// the remaining rows follow it contiguously.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct ForwardTable { internal uint NumEntries; internal ForwardRow First; }

    [DllImport("iphlpapi.dll")] private static extern uint ConvertInterfaceGuidToLuid(ref Guid guid, out ulong luid);
    [DllImport("iphlpapi.dll")] private static extern uint ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);
    [DllImport("iphlpapi.dll")] private static extern uint GetIpInterfaceEntry(ref IpInterfaceRow row);
    [DllImport("iphlpapi.dll")] private static extern uint SetIpInterfaceEntry(ref IpInterfaceRow row);
    [DllImport("iphlpapi.dll")] private static extern uint GetIpForwardTable2(ushort family, out nint table);
    [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(nint table);
    [DllImport("iphlpapi.dll")] private static extern void InitializeIpForwardEntry(out ForwardRow row);
    [DllImport("iphlpapi.dll")] private static extern uint GetIpForwardEntry2(ref ForwardRow row);
    [DllImport("iphlpapi.dll")] private static extern uint CreateIpForwardEntry2(ref ForwardRow row);
    [DllImport("iphlpapi.dll")] private static extern uint DeleteIpForwardEntry2(ref ForwardRow row);
    [DllImport("iphlpapi.dll")] private static extern void InitializeUnicastIpAddressEntry(out UnicastRow row);
    [DllImport("iphlpapi.dll")] private static extern uint CreateUnicastIpAddressEntry(ref UnicastRow row);
    [DllImport("iphlpapi.dll")] private static extern uint GetUnicastIpAddressEntry(ref UnicastRow row);
    [DllImport("iphlpapi.dll")] private static extern uint SetInterfaceDnsSettings(Guid guid, ref DnsInterfaceSettings settings);

    /// <summary>
    /// Adapters that have no usable interface index, or whose Id is not a GUID, are dropped. For
    /// example, an IPv6-only adapter with index 12 yields Index 12 and Ipv6Index 12.
    /// </summary>
    internal static AdapterInfo[] GetAdapters() => NetworkInterface.GetAllNetworkInterfaces().Select(adapter =>
    {
        var properties = adapter.GetIPProperties();
        var expected = adapter.Supports(NetworkInterfaceComponent.IPv6) ? properties.GetIPv6Properties()?.Index : null;
        var index = SelectInterfaceIndex(
            adapter.Supports(NetworkInterfaceComponent.IPv4), adapter.Supports(NetworkInterfaceComponent.IPv6),
            () => properties.GetIPv4Properties()?.Index, () => expected);
        return index.HasValue && Guid.TryParse(adapter.Id, out var guid) ? new AdapterInfo(index.Value, guid, adapter.Name, expected) : null;
    }).OfType<AdapterInfo>().ToArray();

    /// <summary>
    /// The lambdas are called only for supported protocols, and the IPv4 index wins. If IPv4 is
    /// supported but its index is null, the IPv6 index is used.
    /// </summary>
    internal static int? SelectInterfaceIndex(
        bool supportsIpv4, bool supportsIpv6, Func<int?> ipv4Index, Func<int?> ipv6Index)
        => (supportsIpv4 ? ipv4Index() : null) ?? (supportsIpv6 ? ipv6Index() : null);

    /// <summary>
    /// SingleOrDefault also throws if two adapters share the index.
    /// </summary>
    internal static AdapterInfo GetAdapter(int index) => GetAdapters().SingleOrDefault(a => a.Index == index)
        ?? throw new InvalidOperationException("The network adapter is unavailable.");

    internal static AdapterInfo GetAdapter(Guid id) => GetAdapters().SingleOrDefault(a => a.Id == id)
        ?? throw new InvalidOperationException("The network adapter for restoration is unavailable.");

    /// <summary>
    /// Unlike GetPhysicalIpv6Gateway, which returns null, a missing IPv4 gateway throws here.
    /// </summary>
    internal static (int Index, string NextHop) GetPhysicalGateway(string excludedName = TunName)
    {
        var selected = FindPhysicalGateway(Inet, excludedName)
            ?? throw new InvalidOperationException("No connected physical IPv4 gateway is available.");
        (AdapterInfo adapter, string nextHop) = selected;
        return (adapter.Index, nextHop);
    }

    internal static (AdapterInfo Adapter, string NextHop)? GetPhysicalIpv6Gateway()
        => FindPhysicalGateway(Inet6, TunName);

    /// <summary>
    /// Scans routes of every family and keeps only default routes (prefix length 0) of the
    /// requested family. Each candidate is ranked by route metric plus interface metric.
    /// </summary>
    private static (AdapterInfo Adapter, string NextHop)? FindPhysicalGateway(ushort family, string excludedName)
    {
        var adapters = GetAdapters().ToDictionary(a => a.Id);
        var candidates = new List<(AdapterInfo, string, ulong)>();
        foreach (var route in ReadRoutes())
        {
            if (route.DestinationPrefix.Prefix.Family != family || route.DestinationPrefix.PrefixLength != 0
                || (family == Inet && route.NextHop.Ipv4Address == 0)) continue;
            ulong luid = route.InterfaceLuid;
            // A failed LUID conversion throws and stops the whole search, not just this route.
            Check(ConvertInterfaceLuidToGuid(ref luid, out var guid), "Resolve gateway adapter identity");
            if (!adapters.TryGetValue(guid, out var adapter) || string.Equals(adapter.Name, excludedName, StringComparison.OrdinalIgnoreCase)) continue;
            var row = ReadInterface(adapter.Id, family);
            if (row.Connected == 0) continue;
            // The sum is taken in ulong so two large uints cannot wrap. For example, route 0 plus
            // interface 25 gives 25, which beats route 10 plus interface 35, which gives 45.
            candidates.Add((adapter, route.NextHop.ToAddress().ToString(), (ulong)route.Metric + row.Metric));
        }
        if (candidates.Count == 0) return null;
        // Equal costs are settled by the lower adapter Index, so the choice does not depend on
        // route-table order.
        var selected = candidates.OrderBy(c => c.Item3).ThenBy(c => c.Item1.Index).First();
        return (selected.Item1, selected.Item2);
    }

    /// <summary>
    /// Snapshots every route of both families with its adapter GUID. The identity list starts from
    /// GetAdapters and gains an entry for each route whose (GUID, InterfaceIndex) pair is not
    /// listed yet. Such a pair can share a GUID with an existing entry, for example an IPv6 route
    /// on an adapter whose Index is the IPv4 one.
    /// </summary>
    internal static RouteInventory CaptureInventory()
    {
        var adapters = GetAdapters().Select(a => new AdapterIdentity { Index = a.Index, Id = a.Id }).ToList();
        var routes = new List<NetworkRouteState>();
        foreach (var route in ReadRoutes())
        {
            ulong luid = route.InterfaceLuid;
            Check(ConvertInterfaceLuidToGuid(ref luid, out var id), "Resolve route adapter identity");
            // The checked casts throw rather than store a negative index or metric.
            var index = checked((int)route.InterfaceIndex);
            if (!adapters.Any(a => a.Id == id && a.Index == index)) adapters.Add(new AdapterIdentity { Index = index, Id = id });
            routes.Add(new()
                { AdapterId = id, Prefix = route.DestinationPrefix.ToString(), Gateway = route.NextHop.ToAddress().ToString(), Metric = checked((int)route.Metric) });
        }
        return new() { Adapters = adapters, Routes = [.. routes] };
    }

    /// <summary>
    /// Captures only the IPv4 interface metric and its automatic flag, which is the same state
    /// SetMetric writes.
    /// </summary>
    internal static InterfaceMetricState CaptureMetric(int index)
    {
        var adapter = GetAdapter(index);
        var row = ReadInterface(adapter.Id, Inet);
        return new() { AdapterId = adapter.Id, Metric = checked((int)row.Metric), Automatic = row.UseAutomaticMetric != 0 };
    }

    internal static void SetMetric(int index, int metric, bool automatic = false)
        => SetMetric(GetAdapter(index).Id, metric, automatic);

    /// <summary>
    /// Checks the metric is not negative before the uint cast. The metric is written even when
    /// automatic is true.
    /// </summary>
    private static void SetMetric(Guid id, int metric, bool automatic)
    {
        if (metric < 0) throw new ArgumentOutOfRangeException(nameof(metric));
        var row = ReadInterface(id, Inet);
        row.Metric = (uint)metric;
        row.UseAutomaticMetric = (byte)(automatic ? 1 : 0);
        WriteInterface(ref row);
    }

    internal static void RestoreMetric(InterfaceMetricState state) => SetMetric(state.AdapterId, state.Metric, state.Automatic);

    /// <summary>
    /// Records weak-host send and receive flags for each family the adapter has. A family whose
    /// interface is missing is skipped, and the call throws only if both are missing.
    /// </summary>
    internal static InterfaceHostState CaptureHost(int index)
    {
        var adapter = GetAdapter(index);
        var protocols = new List<HostModeState>();
        foreach (var family in new[] { Inet, Inet6 })
        {
            var row = InterfaceKey(adapter.Id, family);
            var error = GetIpInterfaceEntry(ref row);
            if (!IsMissing(error))
            {
                Check(error, "Read interface host mode");
                protocols.Add(new() { Family = family, Send = row.WeakHostSend != 0, Receive = row.WeakHostReceive != 0 });
            }
        }
        if (protocols.Count == 0) throw new InvalidOperationException("The adapter has no IP interfaces.");
        return new() { AdapterId = adapter.Id, Protocols = protocols.ToArray() };
    }

    /// <summary>
    /// Strong host means both weak-host flags are cleared for every captured family. required: true
    /// makes any missing adapter or interface throw instead of being skipped.
    /// </summary>
    internal static void SetStrongHost(int index)
    {
        var original = CaptureHost(index);
        RestoreHost(original with { Protocols = [.. original.Protocols.Select(p => p with { Send = false, Receive = false })] }, required: true);
    }

    /// <summary>
    /// With required false, a vanished adapter or a vanished family interface is skipped silently.
    /// With required true, both cases throw through Check.
    /// </summary>
    internal static void RestoreHost(InterfaceHostState state, bool required)
    {
        ulong luid = 0;
        var id = state.AdapterId;
        var resolve = ConvertInterfaceGuidToLuid(ref id, out luid);
        // IsMissingAdapterGuid throws on an empty GUID, so that check runs before the resolve
        // error is judged.
        if (!required && IsMissingAdapterGuid(id, resolve)) return;
        Check(resolve, "Resolve host-mode adapter identity");
        foreach (var item in state.Protocols)
        {
            if (item.Family is not Inet and not Inet6) throw new InvalidDataException("Invalid saved IP address family.");
            // Uses the LUID already resolved above rather than calling ResolveLuid again.
            var row = new IpInterfaceRow { Family = (ushort)item.Family, InterfaceLuid = luid };
            if (!CanRestoreHostInterface(GetIpInterfaceEntry(ref row), required)) continue;
            row.WeakHostSend = (byte)(item.Send ? 1 : 0);
            row.WeakHostReceive = (byte)(item.Receive ? 1 : 0);
            WriteInterface(ref row);
        }
    }

    /// <summary>
    /// Adds the IPv4 address from VpnConnectionManager and a fixed IPv6 address, waits for both to
    /// become usable, and only then sets the metric, MTU and DNS.
    /// </summary>
    internal static void ConfigureTun(int index)
    {
        var adapter = GetAdapter(index);
        if (!string.Equals(adapter.Name, TunName, StringComparison.Ordinal)) throw new InvalidOperationException("Only the owned VPN TUN can be configured.");
        var luid = ResolveLuid(adapter.Id);
        const byte maximumPrefixLength = 128;
        const uint preferMetric = 1;
        const uint tunMtu = 1500;
        var ipv4 = CreateTunAddress(luid, VpnConnectionManager.TunAddress, VpnConnectionManager.TunPrefixLength);
        // Each stopwatch starts right after its own address is created, giving each address its
        // own five-second budget. The IPv6 address is created before waiting on IPv4, so both
        // settle at the same time.
        var ipv4Deadline = Stopwatch.StartNew();
        var ipv6 = CreateTunAddress(luid, "fdff:ffff::2", maximumPrefixLength);
        var ipv6Deadline = Stopwatch.StartNew();
        WaitForTunAddress(ref ipv4, VpnConnectionManager.TunPrefixLength, ipv4Deadline);
        WaitForTunAddress(ref ipv6, maximumPrefixLength, ipv6Deadline);
        foreach (var protocol in new ushort[] { Inet, Inet6 })
        {
            var row = ReadInterface(adapter.Id, protocol);
            // Metric 1 with automatic metric off, on both families, ranks the TUN ahead of
            // interfaces with higher metrics.
            row.Metric = preferMetric; row.UseAutomaticMetric = 0; row.NlMtu = tunMtu;
            WriteInterface(ref row);
        }
        SetDns(adapter.Id);
    }

    /// <summary>
    /// An address that already exists counts as success. The returned row is the key
    /// WaitForTunAddress polls with, so an existing entry with a different prefix length is caught
    /// there.
    /// </summary>
    private static UnicastRow CreateTunAddress(ulong luid, string value, byte prefixLength)
    {
        const uint validForever = uint.MaxValue;
        const uint manualPrefixOrigin = 1;
        const uint manualSuffixOrigin = 1;
        InitializeUnicastIpAddressEntry(out var row);
        row.InterfaceLuid = luid; row.Address = SockaddrInet.FromAddress(value); row.OnLinkPrefixLength = prefixLength;
        row.PrefixOrigin = manualPrefixOrigin; row.SuffixOrigin = manualSuffixOrigin;
        row.ValidLifetime = validForever; row.PreferredLifetime = validForever;
        var error = CreateUnicastIpAddressEntry(ref row);
        if (!IsAlreadyExists(error)) Check(error, "Configure TUN IP address");
        return row;
    }

    /// <summary>
    /// Polls every 100 ms. The loop ends only by returning or by an exception from Check or
    /// IsTunAddressReady.
    /// </summary>
    private static void WaitForTunAddress(ref UnicastRow address, byte prefixLength, Stopwatch deadline)
    {
        while (true)
        {
            Check(GetUnicastIpAddressEntry(ref address), "Check TUN IP address");
            if (IsTunAddressReady(address, prefixLength, deadline.Elapsed)) return;
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// State 4 is ready. State 1 keeps the caller waiting until 5 seconds have passed, and any
    /// other state throws at once. For example, state 1 at 4.9 s returns false, and at 5.0 s it
    /// throws. A prefix-length mismatch throws before the state is looked at.
    /// </summary>
    internal static bool IsTunAddressReady(UnicastRow address, byte prefixLength, TimeSpan elapsed)
    {
        if (address.OnLinkPrefixLength != prefixLength) throw new InvalidOperationException("Existing TUN address has a different prefix length.");
        if (address.DadState == 4) return true;
        if (address.DadState != 1 || elapsed >= TimeSpan.FromSeconds(5)) throw new InvalidOperationException("TUN duplicate-address detection did not reach Preferred state.");
        return false;
    }

    /// <summary>
    /// Returns true only when this call created the route. An existing route, whether found by the
    /// probe or reported by create, returns false.
    /// </summary>
    internal static bool CreateRoute(NetworkRouteState route)
    {
        var row = RouteKey(route);
        // The probe is a copy because GetIpForwardEntry2 overwrites the row it is given, and row
        // must stay the requested key for the create.
        var probe = row;
        var error = GetIpForwardEntry2(ref probe);
        if (error == 0) return false;
        if (!IsMissing(error)) Check(error, "Read existing IP route");
        error = CreateIpForwardEntry2(ref row);
        if (IsAlreadyExists(error)) return false;
        Check(error, "Create IP route");
        return true;
    }

    /// <summary>
    /// Returns without change if the adapter or the route is gone, or if the route's metric no
    /// longer matches the saved one.
    /// </summary>
    internal static void RemoveRoute(NetworkRouteState route)
    {
        var id = route.AdapterId;
        // The LUID is discarded here; RouteKey resolves it again.
        var resolve = ConvertInterfaceGuidToLuid(ref id, out _);
        if (IsMissingAdapterGuid(id, resolve)) return;
        Check(resolve, "Resolve route adapter for restoration");
        var row = RouteKey(route);
        var error = GetIpForwardEntry2(ref row);
        if (IsMissing(error)) return;
        Check(error, "Read IP route for restoration");
        // Only remove the exact saved route; intervening configuration owns the new value.
        if (row.Metric != route.Metric) return;
        // Deletes using the row just read back from the system rather than the built key.
        error = DeleteIpForwardEntry2(ref row);
        if (!IsMissing(error)) Check(error, "Remove owned IP route");
    }

    /// <summary>
    /// Builds a full route key from saved text: destination prefix, next hop, adapter LUID, metric
    /// and protocol. The prefix and gateway must be the same family.
    /// </summary>
    private static ForwardRow RouteKey(NetworkRouteState route)
    {
        if (route.Metric < 0) throw new ArgumentOutOfRangeException(nameof(route.Metric));
        var prefix = ParsePrefix(route.Prefix);
        var gateway = SockaddrInet.FromAddress(route.Gateway);
        if (prefix.Prefix.Family != gateway.Family) throw new ArgumentException("Route prefix and next hop must use the same address family.");
        InitializeIpForwardEntry(out var row);
        row.InterfaceLuid = ResolveLuid(route.AdapterId);
        // A link-local IPv6 next hop is scoped to this adapter's current IPv6 interface index,
        // replacing any saved zone.
        if (gateway.Family == Inet6 && gateway.ToAddress().IsIPv6LinkLocal) gateway.Data24 = ReadInterface(route.AdapterId, Inet6).InterfaceIndex;
        row.DestinationPrefix = prefix;
        row.NextHop = gateway;
        row.Metric = (uint)route.Metric;
        row.Protocol = 3; // MIB_IPPROTO_NETMGMT
        return row;
    }

    internal static AddressPrefix ParsePrefix(string value)
    {
        var parts = value.Split('/');
        if (parts.Length != 2 || !byte.TryParse(parts[1], out var length) || !IPAddress.TryParse(parts[0], out var address)
            || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            || length > address.GetAddressBytes().Length * 8 || parts[0].Contains('%'))
            throw new ArgumentException("An unscoped IPv4 or IPv6 CIDR prefix is required.");
        var sockaddr = SockaddrInet.FromAddress(parts[0]);
        var bytes = address.GetAddressBytes();
        for (int bit = length; bit < bytes.Length * 8; bit++)
            if ((bytes[bit/8] & (1 << (7 - bit%8))) != 0) throw new ArgumentException("The IP prefix contains host bits.");
        return new() { Prefix = sockaddr, PrefixLength = length };
    }

    /// <summary>
    /// With family 0, routes of both IPv4 and IPv6 are returned.
    /// </summary>
    private static ForwardRow[] ReadRoutes(ushort family = 0)
    {
        Check(GetIpForwardTable2(family, out var table), "Read IP route inventory");
        if (table == 0) throw new InvalidDataException("Windows returned a null route table.");
        try
        {
            // NumEntries is the table's first 32 bits; the checked cast throws if the count
            // exceeds int.MaxValue.
            int count = checked((int)(uint)Marshal.ReadInt32(table));
            var rows = new ForwardRow[count];
            int offset = Marshal.OffsetOf<ForwardTable>(nameof(ForwardTable.First)).ToInt32(), size = Marshal.SizeOf<ForwardRow>();
            for (int index = 0; index < count; index++) rows[index] = Marshal.PtrToStructure<ForwardRow>(IntPtr.Add(table, checked(offset + (index * size))));
            return rows;
        }
        finally
        {
            // The rows are managed copies, so the native table can be freed here even if
            // marshaling threw.
            FreeMibTable(table);
        }
    }

    /// <summary>
    /// Only the key fields are set; GetIpInterfaceEntry fills the rest.
    /// </summary>
    private static IpInterfaceRow InterfaceKey(Guid id, ushort family) => new() { Family = family, InterfaceLuid = ResolveLuid(id) };

    private static IpInterfaceRow ReadInterface(Guid id, ushort family)
    {
        var row = InterfaceKey(id, family);
        Check(GetIpInterfaceEntry(ref row), "Read IP interface");
        return row;
    }

    /// <summary>
    /// Before writing, IPv4 rows get SitePrefixLength 0 and InterfaceIndex is cleared, so the row
    /// is keyed by the LUID from InterfaceKey.
    /// </summary>
    private static void WriteInterface(ref IpInterfaceRow row)
    {
        if (row.Family == Inet) row.SitePrefixLength = 0;
        row.InterfaceIndex = 0;
        Check(SetIpInterfaceEntry(ref row), "Set IP interface");
    }

    private static ulong ResolveLuid(Guid id)
    {
        // Rejects an empty GUID before the native call.
        if (id == Guid.Empty) throw new ArgumentException("An adapter GUID is required.");
        Check(ConvertInterfaceGuidToLuid(ref id, out ulong luid), "Resolve adapter identity");
        return luid;
    }

    private static void SetDns(Guid id)
    {
        // Both servers go in one comma-separated wide string, which is freed in the finally after
        // either path.
        var servers = Marshal.StringToHGlobalUni("8.8.8.8,1.1.1.1");
        try
        {
            var settings = new DnsInterfaceSettings { Version = 1, Flags = 0x2, NameServer = servers };
            try { Check(SetInterfaceDnsSettings(id, ref settings), "Set TUN DNS servers"); }
            catch (EntryPointNotFoundException) { WindowsManagement.SetDnsServers(id, ["8.8.8.8", "1.1.1.1"]); }
        }
        finally { Marshal.FreeHGlobal(servers); }
        // The cache is flushed after either path so old lookups are not reused.
        WindowsManagement.FlushDnsCache();
    }

    /// <summary>
    /// Zero means success. Any other code throws, with the operation name placed before the system
    /// message for that code.
    /// </summary>
    internal static void Check(uint error, string operation)
    {
        if (error != 0) throw new Win32Exception(unchecked((int)error), $"{operation}: {new Win32Exception(unchecked((int)error)).Message}");
    }

    /// <summary>
    /// Returns false only to skip an optional restore whose interface is missing; every other error
    /// throws.
    /// </summary>
    internal static bool CanRestoreHostInterface(uint error, bool required)
    {
        if (!required && IsMissing(error)) return false;
        Check(error, "Read interface for host-mode restoration");
        return true;
    }

    /// <summary>
    /// The two codes treated as "not found" by capture, route and restore paths.
    /// </summary>
    private static bool IsMissing(uint error) => error == 2 || error == 1168;
    /// <summary>
    /// Broader than IsMissing because it also accepts 87. It throws on an empty GUID so a blank
    /// saved id cannot pass as a missing adapter.
    /// </summary>
    internal static bool IsMissingAdapterGuid(Guid id, uint error)
    {
        if (id == Guid.Empty) throw new ArgumentException("A saved adapter GUID is required.");
        return IsMissing(error) || error == 87;
    }
    /// <summary>
    /// Codes treated as "already exists" when creating routes and TUN addresses.
    /// </summary>
    private static bool IsAlreadyExists(uint error) => error == 183 || error == 5010;
}
