/*
 * Reads and changes Windows network settings through the WMI scripting COM objects: the default
 * inbound and outbound firewall actions of each profile, the IPv6 binding of one adapter, the DNS
 * client cache and an adapter's DNS server list. Each public method runs inside WithServices,
 * which connects to a local WMI namespace and releases the connection afterwards. The IPv6 methods
 * also go through WithBinding, which must resolve exactly one binding object first. Property
 * access goes through GetProperty and SetProperty, method results through CheckResult, and COM
 * objects are passed to Release in finally blocks so references are dropped even when a step
 * throws.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvoLio.App.Services;

[SupportedOSPlatform("windows")]
internal static class WindowsManagement
{
    private const string NetworkNamespace = @"root\StandardCimv2";

    /// <summary>
    /// Returns one entry per firewall profile with its name and default actions as integers, the
    /// shape that SetFirewallDefaults takes back.
    /// </summary>
    public static FirewallPolicyState[] CaptureFirewall() =>
        WithServices(NetworkNamespace, services =>
        {
            dynamic query = services.ExecQuery("SELECT * FROM MSFT_NetFirewallProfile");
            var states = new List<FirewallPolicyState>();
            try
            {
                foreach (dynamic profile in query)
                {
                    try
                    {
                        states.Add(new FirewallPolicyState
                        {
                            Name = (string)GetProperty(profile, "Name"),
                            Inbound = Convert.ToInt32(GetProperty(profile, "DefaultInboundAction")),
                            Outbound = Convert.ToInt32(GetProperty(profile, "DefaultOutboundAction"))
                        });
                    }
                    finally
                    {
                        // Each profile is released at the end of its own iteration rather than
                        // being held until the enumeration finishes.
                        Release(profile);
                    }
                }
            }
            finally
            {
                Release(query);
            }
            return states.ToArray();
        });

    /// <summary>
    /// Writes the recorded default actions back to each live profile. Every profile must have
    /// exactly one entry with the same Name, or Single throws; profiles already written before that
    /// point stay changed.
    /// </summary>
    public static void SetFirewallDefaults(FirewallPolicyState[] state) =>
        WithServices(NetworkNamespace, services =>
        {
            dynamic options = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemNamedValueSet", true))!;
            dynamic? query = null;
            try
            {
                // The context object asks for the persistent policy store, and the __PUT_EXT
                // entries request a partial update that is limited to the two listed properties.
                options.Add("PolicyStore", "PersistentStore");
                options.Add("__PUT_EXTENSIONS", true);
                options.Add("__PUT_EXT_CLIENT_REQUEST", true);
                options.Add("__PUT_EXT_PROPERTIES", new[]
                {
                    "DefaultInboundAction",
                    "DefaultOutboundAction"
                });
                query = services.ExecQuery("SELECT * FROM MSFT_NetFirewallProfile");
                foreach (dynamic profile in query)
                {
                    dynamic? result = null;
                    try
                    {
                        var profileName = (string)GetProperty(profile, "Name");
                        var restore = state.Single(p => p.Name == profileName);
                        // The integers captured earlier are narrowed to ushort before being
                        // written.
                        SetProperty(profile, "DefaultInboundAction", (ushort)restore.Inbound);
                        SetProperty(profile, "DefaultOutboundAction", (ushort)restore.Outbound);
                        result = profile.Put_(1, options);
                    }
                    finally
                    {
                        Release(result);
                        Release(profile);
                    }
                }
            }
            finally
            {
                Release(query);
                Release(options);
            }
            return 0;
        });

    public static bool IsIpv6Bound(Guid adapterId) =>
        WithBinding(adapterId, binding => (bool)GetProperty(binding, "Enabled"));

    public static void SetIpv6Binding(Guid adapterId, bool enabled) =>
        WithBinding(adapterId, binding =>
        {
            // Enable or Disable runs only when the current state differs, so asking for the state
            // the binding already has issues no call.
            if ((bool)GetProperty(binding, "Enabled") != enabled)
            {
                dynamic result = binding.ExecMethod_(enabled ? "Enable" : "Disable");
                try
                {
                    CheckResult(result, "Change IPv6 adapter binding");
                }
                finally
                {
                    Release(result);
                }
            }
            return 0;
        });

    public static void FlushDnsCache() =>
        WithServices(NetworkNamespace, services =>
        {
            // Get returns the class object, so Clear is invoked on the class and not on an
            // instance. A null result is not checked.
            dynamic query = services.Get("MSFT_DNSClientCache");
            dynamic? result = null;
            try
            {
                result = query.ExecMethod_("Clear");
                if (result is not null)
                {
                    CheckResult(result, "Flush DNS client cache");
                }
            }
            finally
            {
                Release(result);
                Release(query);
            }
            return 0;
        });

    public static void SetDnsServers(Guid adapterId, string[] servers) =>
        WithServices(@"root\CIMV2", services =>
        {
            // The B format writes the GUID in its braced form, the form matched here against
            // SettingID.
            dynamic configurations = services.ExecQuery(
                $"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='{adapterId:B}'");
            var retainedComObjects = new List<object>();
            try
            {
                // All items are kept before the count check, so every enumerated object is still
                // released in the outer finally when the count is not one.
                foreach (object item in configurations)
                {
                    retainedComObjects.Add(item);
                }
                if (retainedComObjects.Count != 1)
                {
                    throw new InvalidOperationException("Cannot identify the adapter for DNS configuration.");
                }
                dynamic configuration = retainedComObjects[0];
                dynamic methods = configuration.Methods_;
                dynamic? method = null;
                dynamic? input = null;
                dynamic? instance = null;
                dynamic? result = null;
                try
                {
                    // Input parameters are built by spawning an instance of the method's
                    // in-parameter class and filling in the server array before ExecMethod_ runs.
                    method = methods.Item("SetDNSServerSearchOrder");
                    input = method.InParameters;
                    instance = input.SpawnInstance_();
                    SetProperty(instance, "DNSServerSearchOrder", servers);
                    result = configuration.ExecMethod_("SetDNSServerSearchOrder", instance);
                    CheckResult(result, "Set adapter DNS servers");
                }
                finally
                {
                    // Objects are released in reverse order of acquisition. Ones that were never
                    // assigned are null, and Release skips them.
                    Release(result);
                    Release(instance);
                    Release(input);
                    Release(method);
                    Release(methods);
                }
            }
            finally
            {
                foreach (object configuration in retainedComObjects)
                {
                    Release(configuration);
                }
                Release(configurations);
            }
            return 0;
        });

    /// <summary>
    /// Resolves the adapter's name and runs the operation on its single ms_tcpip6 binding. The
    /// operation's result must not depend on the binding after it returns, because the finally
    /// releases it.
    /// </summary>
    private static T WithBinding<T>(Guid adapterId, Func<dynamic, T> operation)
    {
        var adapter = WindowsIpHelper.GetAdapter(adapterId);
        // Backslashes are doubled before quotes are escaped so that the backslashes added for
        // quotes are not doubled again; a\b'c becomes a\\b\'c in the WQL literal.
        var alias = adapter.Name.Replace(@"\", @"\\").Replace("'", @"\'");
        return WithServices(NetworkNamespace, services =>
        {
            dynamic query = services.ExecQuery(
                "SELECT * FROM MSFT_NetAdapterBindingSettingData " +
                $"WHERE Name='{alias}' AND ComponentID='ms_tcpip6'");
            try
            {
                var bindings = new List<object>();
                try
                {
                    foreach (object binding in query)
                    {
                        bindings.Add(binding);
                    }
                    if (bindings.Count != 1)
                    {
                        throw new InvalidOperationException("Cannot identify the IPv6 binding for the recorded adapter.");
                    }
                    // The adapter is looked up a second time. If its name changed after the query
                    // ran, the binding found may belong to another adapter, so this throws instead
                    // of acting on it.
                    if (WindowsIpHelper.GetAdapter(adapterId).Name != adapter.Name)
                    {
                        throw new InvalidOperationException("Adapter changed during binding lookup.");
                    }
                    return operation(bindings[0]);
                }
                finally
                {
                    foreach (object binding in bindings)
                    {
                        Release(binding);
                    }
                }
            }
            finally
            {
                Release(query);
            }
        });
    }

    /// <summary>
    /// Creates a locator, connects it to the named namespace and passes the connection to the
    /// action. The connection and the locator are released even if the action throws. Callers with
    /// no result return 0 to satisfy Func.
    /// </summary>
    private static T WithServices<T>(string name, Func<dynamic, T> action)
    {
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true))!;
        dynamic? services = null;
        try
        {
            // The "." server name connects to the local machine.
            services = locator.ConnectServer(".", name);
            return action(services);
        }
        finally
        {
            Release(services);
            Release(locator);
        }
    }

    private static void CheckResult(dynamic result, string operation)
    {
        // Any nonzero ReturnValue throws. The message carries the operation label and the number,
        // for example "Set adapter DNS servers failed (Windows status 70)".
        var returnValue = Convert.ToUInt32(GetProperty(result, "ReturnValue"));
        if (returnValue != 0)
        {
            throw new InvalidOperationException($"{operation} failed (Windows status {returnValue}).");
        }
    }

    private static object GetProperty(dynamic instance, string name)
    {
        dynamic properties = instance.Properties_;
        dynamic? property = null;
        try
        {
            property = properties.Item(name);
            // The value is read before the finally releases the property and its collection.
            return property.Value;
        }
        finally
        {
            Release(property);
            Release(properties);
        }
    }

    private static void SetProperty(dynamic instance, string name, object value)
    {
        dynamic properties = instance.Properties_;
        dynamic? property = null;
        try
        {
            property = properties.Item(name);
            property.Value = value;
        }
        finally
        {
            Release(property);
            Release(properties);
        }
    }

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored, so callers can pass anything. FinalReleaseComObject
        // drops all wrapper references at once, so the object must not be used afterwards.
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
