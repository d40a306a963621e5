/*
 * Wraps panel content in a rounded, shadowed card with a thin gradient line across its top. Card
 * and WithTopAccent both go through Layered, which stacks the card and the line in a one-cell
 * Grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static Selbebex.App.DesignSystem.Tokens;

namespace Selbebex.App.DesignSystem;

internal static class PanelChrome
{
    /// <summary>
    /// Frozen once and then reused by every card that Card builds.
    /// </summary>
    static readonly Effect Shadow = BuildShadow();

    public static FrameworkElement Card(UIElement child)
    {
        var card = new Border
        {
            Background = Gradients.WindowBg,
            CornerRadius = new CornerRadius(Radius.Lg),
            Child = child,
            Effect = Shadow,
        };
        return Layered(card, Radius.Lg, Gradients.TopAccent, Tokens.Panel.AccentHairline);
    }

    public static FrameworkElement WithTopAccent(Border block, double radius)
        => Layered(block, radius, Gradients.TopAccentSoft, Tokens.Panel.AccentHairlineInner);

    static Grid Layered(Border card, double radius, Brush accent, double thickness)
    {
        // Inset by the corner radius on each side so the line stays off the rounded corners; hit
        // testing is off so clicks pass through to the card.
        var hairline = new Rectangle
        {
            Height = thickness,
            Fill = accent,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(radius, 0, radius, 0),
            IsHitTestVisible = false,
        };
        var grid = new Grid();
        grid.Children.Add(card);
        // Added after the card, so the line draws on top of it.
        grid.Children.Add(hairline);
        return grid;
    }

    static Effect BuildShadow()
    {
        var effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Opacity = Tokens.Panel.ShadowOpacity,
            BlurRadius = Tokens.Panel.ShadowBlur,
            ShadowDepth = Tokens.Panel.ShadowDepth,
            Direction = 270,
        };
        effect.Freeze();
        return effect;
    }
}
