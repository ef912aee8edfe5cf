/*
 * A user control whose Stroke dependency property is copied onto the ShieldPath element from its
 * markup by a change callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace ZalvoLio.App.Views.Components;

public sealed partial class ShieldMark : UserControl
{
    public ShieldMark()
    {
        this.InitializeComponent();
    }

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Microsoft.UI.Xaml.Media.Brush),
            typeof(ShieldMark),
            new PropertyMetadata(null, OnStrokeChanged));

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    private static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null or non-Brush new value is ignored, so clearing Stroke leaves the path with the
        // last brush it was given.
        if (d is ShieldMark mark && e.NewValue is Brush brush)
        {
            mark.ShieldPath.Stroke = brush;
        }
    }
}
