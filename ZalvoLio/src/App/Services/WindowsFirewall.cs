/*
 * Saves, checks and restores the Windows Firewall default actions for the Domain, Private and
 * Public profiles, and adds, counts and removes firewall rules through the firewall COM objects. A
 * snapshot from Capture is checked by ValidateSnapshot before any defaults are written.
 * SetDefaults reads the defaults back after writing them and throws if they differ. Each rule
 * operation opens its own policy object through WithPolicy. Every COM object obtained is released
 * in a finally block or on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZalvoLio.App.Services;

internal static class WindowsFirewall
{
    private static readonly (string Name, int Current)[] Profiles =
    [
        ("Domain", 1),
        ("Private", 2),
        ("Public", 4)
    ];

    internal const string LoopbackRemoteAddresses = "127.0.0.0/8";

    internal static void ValidateRecordedAction(int action)
    {
        // Only the values 0, 2 and 4 are accepted, so a damaged or edited snapshot is rejected
        // before anything is written to Windows.
        if (action is not (0 or 2 or 4)) throw new InvalidDataException("Unknown saved firewall policy action.");
    }

    public static FirewallPolicyState[] Capture()
    {
        FirewallPolicyState[] state = WindowsManagement.CaptureFirewall();
        ValidateSnapshot(state);
        return state;
    }

    public static void Restore(FirewallPolicyState[] state)
    {
        // Defaults are restored first. If they fail to verify, the exception skips RemoveRules, so
        // the rules with the prefix stay in place.
        SetDefaults(state);
        RemoveRules("ZalvoLio-KS-");
    }

    private static void SetDefaults(FirewallPolicyState[] state)
    {
        ValidateSnapshot(state);
        WindowsManagement.SetFirewallDefaults(state);
        // Both sides are sorted by name before comparing, so the order Windows reports the
        // profiles in does not matter, only each profile's values.
        if (!Capture()
            .OrderBy(static p => p.Name)
            .SequenceEqual(state.OrderBy(static p => p.Name)))
        {
            throw new InvalidOperationException("Windows did not restore the saved firewall defaults.");
        }
    }

    private static void ValidateSnapshot(FirewallPolicyState[] state)
    {
        // The sorted names must equal exactly Domain, Private and Public. A missing profile, an
        // extra profile or a duplicate such as two Domain entries makes the sequences differ and
        // is rejected.
        if (!state.Select(static p => p.Name).OrderBy(static n => n).SequenceEqual(Profiles.Select(static p => p.Name).OrderBy(static n => n))) throw new InvalidDataException("Cannot restore an incomplete firewall snapshot.");
        foreach (FirewallPolicyState profile in state)
        {
            ValidateRecordedAction(profile.Inbound);
            ValidateRecordedAction(profile.Outbound);
        }
    }

    internal static FirewallPolicyState[] PlanOutboundBlock(FirewallPolicyState[] original)
    {
        ValidateSnapshot(original);
        // Only Outbound changes and Inbound keeps its captured value. The new value 4 is one of
        // the accepted actions, so SetDefaults validates the plan.
        return original.Select(profile => profile with { Outbound = 4 }).ToArray();
    }

    public static void BlockOutboundDefaults(FirewallPolicyState[] original)
    {
        SetDefaults(PlanOutboundBlock(original));
    }

    internal sealed record LanBypassRule(string NameSuffix, string Adapter, string Addresses);

    internal static LanBypassRule[] PlanLanBypassRules(bool bypassLan, IReadOnlyList<WindowsIpHelper.AdapterInfo> physicalAdapters, string ipv4Gateway)
    {
        // An empty plan when the bypass is off, before any check of the adapters.
        if (!bypassLan) return Array.Empty<LanBypassRule>();
        if (physicalAdapters.Count == 0 || physicalAdapters.Any(static adapter => string.IsNullOrWhiteSpace(adapter.Name)))
        {
            throw new InvalidDataException("LAN bypass requires named captured physical adapters.");
        }
        var result = physicalAdapters
            .Select(adapter => new LanBypassRule($"LAN-LocalSubnet-{adapter.Id}", adapter.Name, "LocalSubnet"))
            .ToList();
        // The private-range rule is bound to the first adapter only and is added only when a
        // gateway is given. For example, two adapters with a gateway give three rules, and without
        // one they give two.
        if (!string.IsNullOrEmpty(ipv4Gateway)) result.Add(new LanBypassRule("LAN-RFC1918", physicalAdapters[0].Name, "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16"));
        return result.ToArray();
    }

    public static void AddRule(string name, bool allow, string? program = null, string? interfaceAlias = null, string? remoteAddresses = null, int protocol = 256, string? localPorts = null, string? remotePorts = null, string? icmpTypesCodes = null)
    {
        WithPolicy(policy =>
        {
            dynamic rule = CreateRule(name, allow, program, interfaceAlias, remoteAddresses, protocol, localPorts, remotePorts, icmpTypesCodes);
            dynamic rules = null;
            try
            {
                rules = policy.Rules;
                rules.Add(rule);
                // The return value is only there to fit WithPolicy's Func signature.
                return 0;
            }
            finally
            {
                Release(rules);
                Release(rule);
            }
        });
    }

    internal static object CreateRule(string name, bool allow, string? application = null, string? adapter = null, string? addresses = null, int protocol = 256, string? localPorts = null, string? remotePorts = null, string? icmpTypes = null)
    {
        object value = Create("HNetCfg.FWRule");
        try
        {
            dynamic rule = value;
            rule.Name = name;
            rule.Direction = 2;
            rule.Protocol = protocol;
            if (application is not null) rule.ApplicationName = application;
            if (adapter is not null) rule.Interfaces = new object[] { adapter };
            if (addresses is not null) rule.RemoteAddresses = addresses;
            if (localPorts is not null) rule.LocalPorts = localPorts;
            if (remotePorts is not null) rule.RemotePorts = remotePorts;
            if (icmpTypes is not null) rule.IcmpTypesAndCodes = icmpTypes;
            rule.Profiles = int.MaxValue;
            rule.Action = allow ? 1 : 0;
            rule.Enabled = true;
            // On success the caller owns the returned COM object and must release it. The catch
            // releases it only when setting a property throws.
            return value;
        }
        catch
        {
            Release(value);
            throw;
        }
    }

    public static void RemoveRules(string prefix)
    {
        WithPolicy(policy =>
        {
            dynamic rules = policy.Rules;
            try
            {
                var names = new List<string>();
                foreach (object item in rules)
                {
                    try
                    {
                        string name = (string)((dynamic)item).Name;
                        if (name.StartsWith(prefix, StringComparison.Ordinal)) names.Add(name);
                    }
                    finally { Release(item); }
                }
                // Names are collected first and removed after the loop, so the collection is not
                // changed while it is being enumerated.
                foreach (string name in names) rules.Remove(name);
                return 0;
            }
            finally
            {
                Release(rules);
            }
        });
    }

    public static int CountRules(string prefix, bool allow)
    {
        return WithPolicy(policy =>
        {
            dynamic rules = policy.Rules;
            int count = 0;
            try
            {
                foreach (object item in rules)
                {
                    try
                    {
                        // A rule counts only when its name starts with the prefix (ordinal,
                        // case-sensitive), it is enabled, and its Action matches 1 for allow or 0
                        // for block.
                        if (((string)((dynamic)item).Name).StartsWith(prefix, StringComparison.Ordinal) &&
                            ((bool)((dynamic)item).Enabled) && (int)((dynamic)item).Action == (allow ? 1 : 0))
                            count++;
                    }
                    finally { Release(item); }
                }
                return count;
            }
            finally
            {
                Release(rules);
            }
        });
    }

    private static T WithPolicy<T>(Func<dynamic, T> action)
    {
        // A new policy object is created for each call and always released, so no COM reference is
        // kept between calls.
        object policy = Create("HNetCfg.FwPolicy2");
        try { return action(policy); }
        finally { Release(policy); }
    }

    private static object Create(string name)
    {
        // Passing true makes GetTypeFromProgID throw when the ProgID is not registered, instead of
        // returning null.
        return Activator.CreateInstance(Type.GetTypeFromProgID(name, true)!)
            ?? throw new InvalidOperationException("Windows Firewall COM activation failed.");
    }

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored. FinalReleaseComObject drops every runtime reference
        // at once, so the object must not be used after this call.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
