/*
 * Shows the Home page's connect button: each VpnState change recolors the outer ring and the
 * shield and turns the transition spinner on or off, and a click on the orb raises ConnectClicked.
 * The constructor calls ApplyVpnState once, because the setter skips the starting value of 0 as
 * unchanged.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZalvoLio.App.Views.Components;

/// <summary>
/// The round connect button of the Home page. VpnState: 0 idle, 1 a transition in progress,
/// 2 connected.
/// </summary>
public sealed partial class ConnectOrb : UserControl
{
    private int _vpnState;

    public event Action? ConnectClicked;

    public ConnectOrb()
    {
        InitializeComponent();
        // Runs after InitializeComponent because ApplyVpnState reads the named XAML elements.
        ApplyVpnState();
    }

    public int VpnState
    {
        get => _vpnState;
        set
        {
            if (_vpnState == value) return;
            _vpnState = value;
            ApplyVpnState();
        }
    }

    /// <summary>The text under the shield.</summary>
    public void SetActionName(string name)
    {
        ActionText.Text = name;
    }

    private void ApplyVpnState()
    {
        // Any value other than 1 or 2, for example 0 or 5, gets the idle gray.
        var brush = new SolidColorBrush(_vpnState switch
        {
            2 => Colors.MediumSeaGreen,
            1 => Colors.Goldenrod,
            _ => Colors.SlateGray,
        });
        OrbRing.Stroke = brush;
        Shield.Stroke = brush;
        TransitionRing.IsActive = _vpnState == 1;
    }

    private void OnOrbClick(object sender, RoutedEventArgs e) => ConnectClicked?.Invoke();
}
