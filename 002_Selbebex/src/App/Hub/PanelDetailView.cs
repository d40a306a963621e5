using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selbebex.App.DesignSystem;
using static Selbebex.App.DesignSystem.Tokens;

namespace Selbebex.App.Hub;

/// <summary>
/// Right-hand detail surface of the hub.
/// It hosts exactly one section; the caller drives visibility from nav selection:
/// <c>Show</c> opens it (or cross-fades between sections when already open),
/// <c>Hide</c> closes it.
/// </summary>
internal sealed class PanelDetailView
{
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly ContentControl _body;
    private readonly RowDefinition _bodyRow = new() { Height = GridLength.Auto };
    /// <summary>
    /// The section whose title, subtitle and body are currently applied. Only ApplyContent sets it,
    /// and only a completed close clears it, so during a cross-fade it still names the outgoing
    /// section.
    /// </summary>
    private IHubSection? _shown;
    private IHubSection? _current; // the section the host asked for — diverges during a cross-fade

    /// <summary>The card element. Starts hidden.</summary>
    public FrameworkElement Root { get; }

    public bool IsOpen { get; private set; }

    public PanelDetailView()
    {
        _title = Chrome.Text(string.Empty, Brushes.Tx0, size: 15, weight: FontWeights.Bold);
        _subtitle = Chrome.Text(string.Empty, Brushes.Tx2, size: 12);
        _subtitle.Margin = new(0, 4, 0, 14);

        _body = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(_bodyRow);
        Grid.SetRow(_title, 0); Grid.SetRow(_subtitle, 1); Grid.SetRow(_body, 2);
        grid.Children.Add(_title); grid.Children.Add(_subtitle); grid.Children.Add(_body);

        var inner = new Border { Padding = new(14), Child = grid };

        Root = PanelChrome.Card(inner);
        Root.Width = 360;
        Root.VerticalAlignment = VerticalAlignment.Top;
        Root.Margin = new(0, 0, 12, 0);
        // The card starts collapsed and fully transparent, so the first Show fades in from 0.
        Root.Visibility = Visibility.Collapsed;
        Root.Opacity = 0;
    }

    public void Show(IHubSection section)
    {
        // The section already open (or fading in) stays as it is: no second fade, no second OnShown.
        if (IsOpen && ReferenceEquals(_current, section)) return;
        // Tell the outgoing section it is hidden — even when it is still fading out (e.g. switching
        // sections again mid-fade). This depends on `_current` and not `_shown`: `_shown` only updates
        // once the new content is applied, so during a cross-fade it still names the section being faded OUT.
        if (!ReferenceEquals(_current, section))
        {
            _current?.OnHidden();
        }
        _current = section;

        if (!IsOpen)
        {
            // Set before the fade starts, so a Hide during the fade-in takes the animated closing
            // path.
            IsOpen = true;
            ApplyContent(section);
            FadeTo(opacity: 1, seconds: 0.22, onDone: null);
            return;
        }

        // Already open → cross-fade to the new section only.
        FadeTo(opacity: 0, seconds: 0.18, onDone: () =>
        {
            // OnShown for the incoming section runs only after the fade-out finishes. The outgoing
            // section already got OnHidden when Show was called.
            ApplyContent(section);
            FadeTo(opacity: 1, seconds: 0.20, onDone: null);
        });
    }

    public void Hide()
    {
        // _current is nulled right after, so a second Hide never calls OnHidden twice.
        _current?.OnHidden();
        _current = null;
        if (!IsOpen)
        {
            // Never opened (or already fully closed): make the close unconditional.
            Root.Visibility = Visibility.Collapsed;
            // Clearing the content detaches the section's Root from this panel.
            _body.Content = null;
            _shown = null;
            return;
        }

        IsOpen = false;
        FadeTo(opacity: 0, seconds: 0.22, onDone: () =>
        {
            // A Show that ran during this fade-out has already set IsOpen and applied new content.
            // Collapsing here would hide that section.
            if (IsOpen)
            {
                return;
            }
            Root.Visibility = Visibility.Collapsed;
            _body.Content = null;
            _shown = null;
        });
    }

    private void ApplyContent(IHubSection section)
    {
        _title.Text = section.Title;
        _subtitle.Text = section.Subtitle;
        _body.Content = section.Root;

        // Pin short sections to the top; let long ones fill (and scroll within themselves).
        var fills = section.FillsHeight;
        Root.VerticalAlignment = fills ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        _bodyRow.Height = fills ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        _body.VerticalContentAlignment = fills ? VerticalAlignment.Stretch : VerticalAlignment.Top;

        Root.Visibility = Visibility.Visible;
        _shown = section;
        section.OnShown();
    }

    /// <summary>
    /// Animates the card's opacity to <paramref name="opacity"/>; <paramref name="onDone"/> runs when the
    /// animation completes.
    /// </summary>
    private void FadeTo(double opacity, double seconds, Action? onDone)
    {
        var op = new DoubleAnimation(opacity, TimeSpan.FromSeconds(seconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        if (onDone is not null)
        {
            op.Completed += (_, _) => onDone();
        }
        // BeginAnimation replaces any opacity animation already running on the card, so a new fade
        // starts from the current opacity, not from 0 or 1.
        Root.BeginAnimation(UIElement.OpacityProperty, op);
    }

    /// <summary>
    /// Hook for tests — whether the panel's header contains <paramref name="s"/>, scanned on the panel's
    /// LOGICAL tree without descending into the hosted section's content.
    /// </summary>
    internal bool HeaderContainsGlyphForTesting(string s) => ScanForGlyph(Root, s);

    private bool ScanForGlyph(DependencyObject node, string s)
    {
        // Stopping at the body keeps text inside the hosted section from counting as header text.
        if (ReferenceEquals(node, _body))
        {
            return false; // section's own content
        }
        if (node is TextBlock { Text: var t } && t.Contains(s, StringComparison.Ordinal))
        {
            return true;
        }
        // Text may also be carried as the string content of a ContentControl rather than a TextBlock.
        if (node is ContentControl { Content: string c } && c.Contains(s, StringComparison.Ordinal))
        {
            return true;
        }
        // The logical children can include plain strings, which the DependencyObject filter skips.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d && ScanForGlyph(d, s))
            {
                return true;
            }
        }
        return false;
    }

    internal IHubSection? ShownForTesting => _shown;
    internal double OpacityForTesting => Root.Opacity;
}
