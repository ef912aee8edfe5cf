/*
 * A card control that exposes a Content slot and a CardPadding thickness as dependency properties,
 * and recolors named brushes from its markup to match its effective theme. The constructor hooks
 * ApplyTheme to both Loaded and ActualThemeChanged, so the colors are set once the control is
 * loaded and set again after every light/dark switch.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZalvoLio.App.Views.Components;

public sealed partial class GlassCard : UserControl
{
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(nameof(Content), typeof(object), typeof(GlassCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Defaults to 20 on the left and right and 16 on the top and bottom until a consumer sets
    /// another value.
    /// </summary>
    public static readonly DependencyProperty CardPaddingProperty =
        DependencyProperty.Register(nameof(CardPadding), typeof(Thickness), typeof(GlassCard),
            new PropertyMetadata(new Thickness(20, 16, 20, 16)));

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public Thickness CardPadding
    {
        get => (Thickness)GetValue(CardPaddingProperty);
        set => SetValue(CardPaddingProperty, value);
    }

    public GlassCard()
    {
        InitializeComponent();
        ActualThemeChanged += (s, e) => ApplyTheme();
        Loaded += (s, e) => ApplyTheme();
    }

    private void ApplyTheme()
    {
        // Any theme other than Dark takes the light branch. FromArgb takes alpha first, and the
        // borders and highlights stay white in both themes; only their alpha changes.
        if (ActualTheme == ElementTheme.Dark)
        {
            CardBg.Color = Windows.UI.Color.FromArgb(92, 14, 30, 56);
            BorderTop.Color = Windows.UI.Color.FromArgb(71, 255, 255, 255);
            BorderBottom.Color = Windows.UI.Color.FromArgb(20, 255, 255, 255);
            SpecTop.Color = Windows.UI.Color.FromArgb(20, 255, 255, 255);
            SpecMid.Color = Windows.UI.Color.FromArgb(8, 255, 255, 255);
        }
        else
        {
            CardBg.Color = Windows.UI.Color.FromArgb(110, 255, 255, 255);
            BorderTop.Color = Windows.UI.Color.FromArgb(179, 255, 255, 255);
            BorderBottom.Color = Windows.UI.Color.FromArgb(102, 255, 255, 255);
            SpecTop.Color = Windows.UI.Color.FromArgb(102, 255, 255, 255);
            SpecMid.Color = Windows.UI.Color.FromArgb(38, 255, 255, 255);
        }
    }
}
