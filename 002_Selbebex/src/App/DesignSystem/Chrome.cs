/*
 * Builds the WPF controls used across the app's dark chrome: factory methods return TextBlocks,
 * Buttons, TextBoxes, Borders and ScrollViewers preset with Tokens brushes, gradients and
 * typefaces. The look of each Button and TextBox comes from a control template built once in a
 * static readonly field, using FrameworkElementFactory or, for the scroll bar, parsed from a XAML
 * string. Each template is sealed and shared by every control that uses it. The factories only set
 * properties and assign a template, so each call returns a fresh control. ApplyDark is the one
 * piece that reaches native code: it calls DWM through P/Invoke once the window has a handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;

namespace Selbebex.App.DesignSystem;

/// Shared building blocks of the dark-frosted chrome: the translucent card surface,
/// flat web-style controls and small label helpers.
internal static class Chrome
{
    /// <summary>
    /// PreserveSig keeps the HRESULT as a plain int instead of turning failures into exceptions.
    /// The call site ignores that result, so a failed call just leaves the default title bar.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// Dark window: gradient surface bg and a dark title bar.
    public static void ApplyDark(Window w)
    {
        // The brush can be set right away. Only the title-bar attribute below needs the native
        // window.
        w.Background = Tokens.Gradients.WindowBg;
        // The HWND exists only from SourceInitialized onward, and WindowInteropHelper.Handle is
        // zero before that, so the DWM call is deferred. This means ApplyDark must run before the
        // window is first shown, because the event has already fired after that and the handler
        // would never run.
        w.SourceInitialized += (_, _) =>
        {
            // The API reads the value through a pointer, hence a local passed by ref, with its
            // size given as sizeof(int) (4 bytes).
            int dark = 1;
            var hwnd = new WindowInteropHelper(w).Handle;
            // Attribute 20 is set to 1. The returned HRESULT is discarded.
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        };
    }

    /// <summary>
    /// Body text in the sans typeface, 13px Normal unless overridden. It is the only text helper
    /// here that wraps, so long strings break onto new lines instead of clipping.
    /// </summary>
    public static TextBlock Text(string text, Brush brush, double size = 13, FontWeight? weight = null) => new()
    {
        Text = text,
        Foreground = brush,
        FontFamily = Tokens.TypeFace.Sans,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Headline text in the display typeface. Size has no default and weight defaults to SemiBold.
    /// No wrapping is set, so the text keeps WPF's NoWrap default.
    /// </summary>
    public static TextBlock Display(string text, Brush brush, double size, FontWeight? weight = null) => new()
    {
        Text = text,
        Foreground = brush,
        FontFamily = Tokens.TypeFace.Display,
        FontSize = size,
        FontWeight = weight ?? FontWeights.SemiBold,
    };

    /// <summary>
    /// Monospace text. A null size falls back to 13 and wrapping stays off.
    /// </summary>
    public static TextBlock Mono(string text, Brush brush, double? size = null, FontWeight? weight = null) => new()
    {
        Text = text,
        Foreground = brush,
        FontFamily = Tokens.TypeFace.Mono,
        FontSize = size ?? 13,
        FontWeight = weight ?? FontWeights.Normal,
    };

    /// Icon glyph rendered in the icon typeface, centred.
    public static TextBlock Glyph(string code, Brush brush, double size) => new()
    {
        Text = code,
        Foreground = brush,
        FontFamily = Tokens.TypeFace.Icon,
        FontSize = size,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// Flat accent button: gradient fill (no bevel, no drop shadow), semibold on-accent
    /// label. Hover swaps in the deep colour.
    public static Button Cta(string label) => new()
    {
        Content = label,
        Foreground = Tokens.Brushes.OnAccent,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
        Template = CtaTemplate,
    };

    /// A ScrollViewer with the thin overlay scrollbar applied through control-type style
    /// resources, so nested ScrollViewers (multi-line editors, dropdown lists) inherit it.
    public static ScrollViewer VScroller(UIElement content, double? maxHeight = null, bool horizontal = false)
    {
        // The content is hosted directly. Any number of children must be wrapped in a panel by the
        // caller.
        var sv = new ScrollViewer { Content = content };
        // A null maxHeight becomes PositiveInfinity, the WPF default, so the viewer grows with its
        // content unless a parent limits it.
        sv.MaxHeight = maxHeight ?? double.PositiveInfinity;
        sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal false, horizontal scrolling is Disabled rather than Hidden. That
        // measures the content at the viewer's own width, which lets wrapping TextBlocks wrap
        // instead of stretching past the edge.
        sv.HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        // Keying the resource by type makes it an implicit style. Every ScrollBar below this
        // viewer that has no explicit style picks it up, including bars inside nested
        // ScrollViewers. The thin style is vertical only, so a viewer that scrolls sideways keeps
        // the system bars.
        if (!horizontal) sv.Resources[typeof(ScrollBar)] = ThinScrollBarStyle;   // thin overlay for every nested bar
        return sv;
    }

    // Built once: every nested ScrollBar reuses the same style + template.
    private static readonly Style ThinScrollBarStyle = BuildThinScrollBarStyle();

    /// <summary>
    /// Parsed from XAML text because the nested Track, RepeatButtons and Thumb trigger are simpler
    /// to express there than with factories. The Track must be named PART_Track for ScrollBar to
    /// drive it. IsDirectionReversed puts the minimum value at the top for a vertical bar. The
    /// transparent RepeatButtons bound to PageUp/PageDown make clicks on the empty track page the
    /// content. The 28px thumb MinHeight keeps it grabbable on very long content.
    /// </summary>
    private static Style BuildThinScrollBarStyle()
    {
        // Thin overlay bar (10px, thumb rest→brighten on hover) — web idiom: faint at rest,
        // legible on scroll/hover.
        var rest = Hex(Tokens.Scroll.ThumbRest);
        var hover = Hex(Tokens.Scroll.ThumbHover);
        // Numbers are formatted with the invariant culture so a UI culture with a comma decimal
        // separator cannot change the text the XAML parser reads.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The default WPF presentation namespace lets the parser resolve Style, Track, Thumb and
        // the rest. The trailing space inside the raw string separates it from TargetType once
        // both are joined into the tag.
        const string ns = """xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" """;
        // This is a single-$ interpolated raw string, so each single brace pair is a hole. Markup
        // extensions such as {Binding} cannot be written literally here without switching to $$
        // and doubling the holes.
        var xaml = $"""
            <Style {ns}TargetType="ScrollBar">
              <Setter Property="Width" Value="{10d.ToString(inv)}"/>
              <Setter Property="MinWidth" Value="{10d.ToString(inv)}"/>
              <Setter Property="Background" Value="Transparent"/>
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="ScrollBar">
                    <Grid Background="Transparent">
                      <Track Name="PART_Track" IsDirectionReversed="True">
                        <Track.DecreaseRepeatButton>
                          <RepeatButton Command="ScrollBar.PageUpCommand" Focusable="False">
                            <RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template>
                          </RepeatButton>
                        </Track.DecreaseRepeatButton>
                        <Track.Thumb>
                          <Thumb MinHeight="{28d.ToString(inv)}">
                            <Thumb.Template>
                              <ControlTemplate TargetType="Thumb">
                                <Border Name="tb" Width="{6d.ToString(inv)}" HorizontalAlignment="Center" CornerRadius="{3d.ToString(inv)}" Background="{rest}"/>
                                <ControlTemplate.Triggers>
                                  <Trigger Property="IsMouseOver" Value="True">
                                    <Setter TargetName="tb" Property="Background" Value="{hover}"/>
                                  </Trigger>
                                </ControlTemplate.Triggers>
                              </ControlTemplate>
                            </Thumb.Template>
                          </Thumb>
                        </Track.Thumb>
                        <Track.IncreaseRepeatButton>
                          <RepeatButton Command="ScrollBar.PageDownCommand" Focusable="False">
                            <RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template>
                          </RepeatButton>
                        </Track.IncreaseRepeatButton>
                      </Track>
                    </Grid>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
            """;
        // A malformed string throws here. Because this runs from a static field initializer, the
        // failure shows up as a TypeInitializationException the first time Chrome is used.
        var style = (Style)XamlReader.Parse(xaml);
        // Sealing freezes the style so one instance can be shared by every ScrollBar under every
        // VScroller.
        style.Seal();
        return style;
    }

    /// <summary>
    /// Formats a colour as #AARRGGBB, the form WPF's colour converter accepts. For example, A=0x80,
    /// R=0xFF, G=0x00, B=0x10 gives "#80FF0010".
    /// </summary>
    private static string Hex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// Flat framed editor: field fill, hairline border, brightens on focus. Bare
    /// ScrollViewer host with hidden scrollbars.
    public static TextBox Field()
    {
        // No FontFamily is set, so the field inherits it from its ancestors like any other
        // Control.
        return new TextBox
        {
            Foreground = Tokens.Brushes.Tx0,
            CaretBrush = Tokens.Brushes.Tx0,
            SelectionBrush = Tokens.Brushes.Accent,
            FontSize = 13,
            Template = FieldTemplate,
        };
    }

    /// Borderless rounded editor on the hairline fill; a border appears on focus.
    public static TextBox LightField()
    {
        // The template keeps a 1px border at rest, drawn transparent. Focus only swaps the brush,
        // so the text does not shift when the border appears.
        return new TextBox
        {
            Foreground = Tokens.Brushes.Tx0,
            CaretBrush = Tokens.Brushes.Tx0,
            SelectionBrush = Tokens.Brushes.Accent,
            FontSize = 13,
            Template = LightFieldTemplate,
        };
    }

    /// <summary>
    /// Static initializers run in textual order when the class initializes. Each builder reads only
    /// Tokens, so any order works, but a template that reads another field must be declared after
    /// it.
    /// </summary>
    private static readonly ControlTemplate RemoveButtonTemplate = BuildRemoveButtonTemplate();
    private static readonly ControlTemplate CtaTemplate = BuildCtaTemplate();
    /// <summary>
    /// Argument order for BuildFieldTemplate is radius, resting border, padding, focused border,
    /// fill. This one gives 8px corners, Line turning to Line2 on focus, 8/6 padding and the Field
    /// fill.
    /// </summary>
    private static readonly ControlTemplate FieldTemplate = BuildFieldTemplate(8, Tokens.Brushes.Line, new Thickness(8, 6, 8, 6),
                                                                  Tokens.Brushes.Line2, Tokens.Brushes.Field);
    /// <summary>
    /// Same builder with 9px corners and roomier 14/11 padding. It starts at Line2 and switches to
    /// CodeBoxBorder on focus.
    /// </summary>
    private static readonly ControlTemplate SignInFieldTemplate = BuildFieldTemplate(9, Tokens.Brushes.Line2, new Thickness(14, 11, 14, 11),
                                                                      Tokens.Brushes.CodeBoxBorder, Tokens.Brushes.Field);
    /// <summary>
    /// Uses a 14px radius, a transparent resting border and the Line brush as fill. The focused
    /// border is Line2.
    /// </summary>
    private static readonly ControlTemplate LightFieldTemplate = BuildFieldTemplate(14, Brushes.Transparent, new Thickness(8),
                                                                     Tokens.Brushes.Line2, Tokens.Brushes.Line);
    /// <summary>
    /// Accent and Link share one builder, differing only in resting and hover label brushes:
    /// Accent→AccentDeep here, Tx2→Tx0 for Link.
    /// </summary>
    private static readonly ControlTemplate AccentButtonTemplate = BuildTextButtonTemplate(Tokens.Brushes.Accent, Tokens.Brushes.AccentDeep);
    private static readonly ControlTemplate SecondaryButtonTemplate = BuildSecondaryButtonTemplate();
    private static readonly ControlTemplate GhostButtonTemplate = BuildGhostButtonTemplate();
    private static readonly ControlTemplate LinkTemplate = BuildTextButtonTemplate(Tokens.Brushes.Tx2, Tokens.Brushes.Tx0);
    /// <summary>
    /// The Ob templates share a shape. Arguments are fill, hover fill, label brush and horizontal
    /// padding: 18px for the gradient CTA, 12px for the card-filled secondary.
    /// </summary>
    private static readonly ControlTemplate ObCtaTemplate = BuildObButtonTemplate(Tokens.Gradients.Cta, Tokens.Brushes.AccentDeep,
                                                               Tokens.Brushes.OnAccent, 18);
    private static readonly ControlTemplate ObSecondaryTemplate = BuildObButtonTemplate(Tokens.Brushes.Card, Tokens.Brushes.Line2,
                                                                    Tokens.Brushes.Tx2, 12);

    /// Sign-in h1 field: tx0 text, 9px rounded border brightening on focus, 14/11 padding.
    public static TextBox SignInField()
    {
        // Uses the sign-in template. Colours, caret, selection and size otherwise match Field.
        return new TextBox
        {
            Foreground = Tokens.Brushes.Tx0,
            CaretBrush = Tokens.Brushes.Tx0,
            SelectionBrush = Tokens.Brushes.Accent,
            FontSize = 13,
            Template = SignInFieldTemplate,
        };
    }

    /// Rounded translucent "Pro" badge (pro-pill): accent text on the pill fill, 10px,
    /// semibold, compact padding.
    public static Border Pill(string label) => new()
    {
        Background = Tokens.Brushes.ProPillBg,
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(6, 4, 6, 4),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = label,
            Foreground = Tokens.Brushes.Accent,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
        },
    };

    /// Flat text button with an accent label that deepens on hover.
    public static Button AccentButton(string label) => new()
    {
        Content = label,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
        Template = AccentButtonTemplate,
    };

    /// Translucent card fill, hairline border, tx1 text — the `.sec` pill button.
    public static Button SecondaryButton(string label) => new()
    {
        Content = label,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
        Template = SecondaryButtonTemplate,
    };

    /// Transparent fill, tx2 label, brightens on hover — the `.ghost` button.
    public static Button GhostButton(string label) => new()
    {
        Content = label,
        FontSize = 13,
        FontWeight = FontWeights.Medium,
        Cursor = Cursors.Hand,
        Template = GhostButtonTemplate,
    };

    /// Sign-in OAuth button: gradient accent fill, on-accent semibold label,
    /// 8px radius, hover → accent-deep.
    public static Button ObCta(string label) => new()
    {
        Content = label,
        Foreground = Tokens.Brushes.OnAccent,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
        Template = ObCtaTemplate,
    };

    /// Sign-in secondary (magic link) button: card fill at rest, brighter fill on
    /// hover, subtle tx2 label.
    public static Button ObSecondary(string label) => new()
    {
        Content = label,
        FontSize = 13,
        Cursor = Cursors.Hand,
        Template = ObSecondaryTemplate,
    };

    /// Flat text action (`.lk.mono`): tx2, tx0 on hover.
    public static Button Link(string label) => new()
    {
        Content = label,
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        Cursor = Cursors.Hand,
        Template = LinkTemplate,
    };

    /// Rounded card chip with a flat hover-✕ remove button (the pronunciation tag).
    public static Border Tag(string label, Action onRemove)
    {
        // The label is centred vertically so it lines up with the 17px remove box beside it.
        var text = new TextBlock
        {
            Text = label,
            Foreground = Tokens.Brushes.Tx0,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tip is passed by name. Positional (onRemove) selects the public overload, which
        // forwards to the private one.
        var remove = RemoveButton(onRemove, tip: "Remove");
        // Adds a 6px gap between the label and the ×.
        remove.Margin = new Thickness(6, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(text);
        row.Children.Add(remove);
        // The chip is a 1px bordered, 10px-rounded box. Right padding is 8 against 12 on the left.
        return new Border
        {
            Background = Tokens.Brushes.TagBg,
            BorderBrush = Tokens.Brushes.TagBd,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 8, 6),
            Child = row,
        };
    }

    /// Flat "×" remove/dismiss button (tag chips, history rows, key rows).
    public static Button RemoveButton(Action onClick, string tip = "Remove") => RemoveButton(tip, onClick);
    /// <summary>
    /// The private overload takes (string, Action) while the public one takes (Action, string).
    /// This lets both exist without ambiguity and keeps callers on the Action-first form.
    /// </summary>
    private static Button RemoveButton(string tip, Action onClick)
    {
        var b = new Button
        {
            Content = "×",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Template = RemoveButtonTemplate,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Sender and args are discarded. A null onClick only fails when the button is clicked, not
        // when it is built.
        b.Click += (_, _) => onClick();
        return b;
    }

    // ----------------------------------------------------------- control templates
    private static ControlTemplate BuildRemoveButtonTemplate()
    {
        // 17×17 rounded-square × in Tokens.Brushes.Tx2, rec-tinted on hover.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        // A Transparent fill, unlike a null one, makes the whole 17×17 box hit-testable. Hover and
        // click then work anywhere in it, not just on the glyph.
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.WidthProperty, 17.0);
        bd.SetValue(Border.HeightProperty, 17.0);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        // The foreground is set locally on the presenter through the inherited TextElement
        // attached property. It therefore overrides Button.Foreground, so setting Foreground on
        // the returned button does not recolour the ×.
        cp.SetValue(TextElement.ForegroundProperty, Tokens.Brushes.Tx2);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        // The factory names "bd" and "cp" are what the trigger setters' TargetName values look up.
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover the Rec tint fills the box and the glyph brightens to Tx0. Both revert
        // automatically when the mouse leaves.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Tokens.Brushes.Rec, "bd"));
        hover.Setters.Add(new Setter(TextElement.ForegroundProperty, Tokens.Brushes.Tx0, "cp"));
        t.Triggers.Add(hover);
        t.Seal();
        return t;
    }

    /// Sign-in OAuth/secondary button template: shared shape (CornerRadius, horizontal
    /// padding, vertical center/center, hover + disabled opacity 0.35 triggers); only fill,
    /// hover fill and label brush differ per variant.
    private static ControlTemplate BuildObButtonTemplate(Brush fill, Brush hoverFill, Brush label, double horizontalPad)
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, fill);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // Vertical padding is fixed at 10. Horizontal padding comes from the caller: 18 for ObCta,
        // 12 for ObSecondary.
        bd.SetValue(Border.PaddingProperty, new Thickness(horizontalPad, 10, horizontalPad, 10));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        cp.SetValue(TextElement.ForegroundProperty, label);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverFill, "bd"));
        t.Triggers.Add(hover);
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // The opacity is applied to the named border, not the Button, so the whole template visual
        // dims to 0.35 when disabled.
        off.Setters.Add(new Setter(Control.OpacityProperty, 0.35, "bd"));
        t.Triggers.Add(off);
        t.Seal();
        return t;
    }

    /// <summary>
    /// Uses 10px corners and 14/8 padding. On hover the gradient is replaced by solid AccentDeep
    /// for as long as the mouse stays over it.
    /// </summary>
    private static ControlTemplate BuildCtaTemplate()
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Tokens.Gradients.Cta);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        bd.SetValue(Border.PaddingProperty, new Thickness(14, 8, 14, 8));
        // This presenter sets no foreground, so the label uses Button.Foreground, which Cta sets
        // to OnAccent. A caller can recolour it, unlike the templates that set the presenter's
        // foreground.
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Tokens.Brushes.AccentDeep, "bd"));
        t.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Disabled buttons built from this template dim to 0.55, lighter than the 0.35 used by the
        // sign-in buttons.
        disabled.Setters.Add(new Setter(Control.OpacityProperty, 0.55, "bd"));
        t.Triggers.Add(disabled);
        t.Seal();
        return t;
    }

    /// <summary>
    /// The card-filled pill keeps its fill on hover. Only the border (Line→Line2) and label
    /// (Tx1→Tx0) brighten.
    /// </summary>
    private static ControlTemplate BuildSecondaryButtonTemplate()
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Tokens.Brushes.Card);
        bd.SetValue(Border.BorderBrushProperty, Tokens.Brushes.Line);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        bd.SetValue(Border.PaddingProperty, new Thickness(14, 8, 14, 8));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        cp.SetValue(TextElement.ForegroundProperty, Tokens.Brushes.Tx1);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Tokens.Brushes.Line2, "bd"));
        hover.Setters.Add(new Setter(TextElement.ForegroundProperty, Tokens.Brushes.Tx0, "cp"));
        t.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.OpacityProperty, 0.55, "bd"));
        t.Triggers.Add(disabled);
        t.Seal();
        return t;
    }

    /// <summary>
    /// There is no border, so the ghost button's size matches the secondary one only through the
    /// shared 14/8 padding. Hover lifts the label from Tx2 to Tx1.
    /// </summary>
    private static ControlTemplate BuildGhostButtonTemplate()
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        bd.SetValue(Border.PaddingProperty, new Thickness(14, 8, 14, 8));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        cp.SetValue(TextElement.ForegroundProperty, Tokens.Brushes.Tx2);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(TextElement.ForegroundProperty, Tokens.Brushes.Tx1, "cp"));
        t.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.OpacityProperty, 0.55, "bd"));
        t.Triggers.Add(disabled);
        t.Seal();
        return t;
    }

    private static ControlTemplate BuildFieldTemplate(double radius, Brush border, Thickness padding, Brush focusBorder, Brush fill)
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, fill);
        bd.SetValue(Border.BorderBrushProperty, border);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        bd.SetValue(Border.PaddingProperty, padding);
        // TextBox looks for an element named PART_ContentHost in its template to host the editable
        // text. Renaming this ScrollViewer would leave the box with no text area.
        var sv = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        // Hidden, not Disabled, keeps the content scrollable, so caret movement and long lines
        // still scroll, while no bars are drawn.
        sv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        sv.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        bd.AppendChild(sv);
        var t = new ControlTemplate(typeof(TextBox)) { VisualTree = bd };
        // IsKeyboardFocusWithin is true when focus is on the TextBox or anything inside its
        // template, so the border highlights wherever focus lands in the editor.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, focusBorder, "bd"));
        t.Triggers.Add(focus);
        t.Seal();
        return t;
    }

    /// <summary>
    /// Text-only button. A Transparent fill keeps the padded area clickable, and 4px side padding
    /// with none vertically lets the height follow the label.
    /// </summary>
    private static ControlTemplate BuildTextButtonTemplate(Brush baseFg, Brush hoverFg)
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new Thickness(4, 0, 4, 0));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        cp.SetValue(TextElement.ForegroundProperty, baseFg);
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(TextElement.ForegroundProperty, hoverFg, "cp"));
        t.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.OpacityProperty, 0.55, "bd"));
        t.Triggers.Add(disabled);
        t.Seal();
        return t;
    }
}
