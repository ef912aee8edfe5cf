using System.Net.NetworkInformation;

namespace ZalvoLio.App.Services;

/// <summary>
/// Calls back when the machine's addresses or network availability change, but only while
/// IsActive; the VPN service turns it on once connected.
/// </summary>
internal sealed class NetworkChangeMonitor : IDisposable
{
    private readonly Action _changed;

    public NetworkChangeMonitor(Action changed)
    {
        _changed = changed;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
    }

    public bool IsActive { get; set; }

    private void OnAddressChanged(object? sender, EventArgs e) => Raise();

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Raise();

    private void Raise()
    {
        if (IsActive) _changed();
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
    }
}
