/*
 * Builds the shell's fixed look as static values: colours from packed 0xRRGGBB integers, frozen
 * brushes and gradients made from those colours, font families, and plain numeric constants for
 * sizes, spacing, radii, timing and geometry. Nested classes group the values. Brushes and
 * Gradients read Palette, and Brushes also reads Hud, so each group's values are built when that
 * group is first touched. Every brush and gradient is frozen right after it is made, so one
 * instance can be shared by any number of elements.
 */
using System;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MediaPoint = System.Windows.Point;

namespace Selbebex.App.DesignSystem;

/// <summary>
/// The design tokens the Windows shell builds its look from.
/// Pure constants — no IO, no XAML lookups.
/// </summary>
internal static class Tokens
{
    // -- colour helpers -------------------------------------------------
    static Color Rgb(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Splits the packed value the same way Rgb does. Each shift drops the lower channels and the
    /// byte cast keeps only the low eight bits, so 0x7C5CFF gives R 0x7C, G 0x5C and B 0xFF. It
    /// also turns an opacity from 0 to 1 into an alpha byte: 0.06 gives 15.3, which rounds to 15.
    /// </summary>
    static Color Rgba(uint rgb, double opacity) => Color.FromArgb(
        (byte)Math.Round(opacity * 255d), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Freezing makes the brush read-only, which lets a single static instance be shared across
    /// elements and threads.
    /// </summary>
    static SolidColorBrush Solid(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Start (0,0) and end (0,1) are relative to the painted element's bounds, so the gradient runs
    /// top to bottom at any size.
    /// </summary>
    static LinearGradientBrush Vertical(Color top, Color bottom)
    {
        var b = new LinearGradientBrush(top, bottom, new MediaPoint(0, 0), new MediaPoint(0, 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Runs from the top-left corner to the bottom-right corner, relative to the element's bounds.
    /// </summary>
    static LinearGradientBrush Diagonal(Color start, Color end)
    {
        var b = new LinearGradientBrush(start, end, new MediaPoint(0, 0), new MediaPoint(1, 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Runs left to right across the element's width, whatever that width is.
    /// </summary>
    static LinearGradientBrush Horizontal(Color left, Color right)
    {
        var b = new LinearGradientBrush(left, right, new MediaPoint(0, 0), new MediaPoint(1, 0));
        b.Freeze();
        return b;
    }

    /// <summary>Clear → first → second → clear stripe at the card top.</summary>
    static LinearGradientBrush Fading(Color first, double firstAlpha, Color second, double secondAlpha)
    {
        // The outer stops are fully transparent copies of the two colours. The stripe therefore
        // fades in over the first 35% of the width, blends between the colours across the middle
        // 30%, and fades out over the last 35%. The alphas pass through WithAlpha, so 0.5 becomes
        // 128.
        var b = new LinearGradientBrush
        {
            StartPoint = new MediaPoint(0, 0),
            EndPoint = new MediaPoint(1, 0),
            GradientStops =
            {
                new GradientStop(Clear(first), 0),
                new GradientStop(WithAlpha(first, firstAlpha), 0.35),
                new GradientStop(WithAlpha(second, secondAlpha), 0.65),
                new GradientStop(Clear(second), 1),
            },
        };
        b.Freeze();
        return b;
    }

    /// <summary>Radial state glow in a panel corner.</summary>
    static RadialGradientBrush Glow(Color color, double alpha, bool topLeft, double radius)
    {
        // Center and GradientOrigin sit on the same corner, so the glow spreads evenly outward
        // from it: from the top-left when topLeft is true, otherwise from the bottom-right.
        var corner = topLeft ? new MediaPoint(0, 0) : new MediaPoint(1, 1);
        // Radii are relative to the painted element's bounds. Dividing by 332 and 120, the same
        // values as Layout.HeroWidth and HeroHeight, turns a pixel radius into fractions of a box
        // of that size. A radius of 105 gives about 0.316 of the width and 0.875 of the height.
        var b = new RadialGradientBrush
        {
            Center = corner,
            GradientOrigin = corner,
            RadiusX = radius / 332d,
            RadiusY = radius / 120d,
            GradientStops =
            {
                new GradientStop(WithAlpha(color, alpha), 0),
                new GradientStop(Clear(color), 1),
            },
        };
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha. The alpha is a 0 to 1 fraction scaled to a
    /// byte and rounded, so 0.28 gives 71.4, which becomes 71.
    /// </summary>
    static Color WithAlpha(Color c, double alpha) => Color.FromArgb((byte)Math.Round(alpha * 255d), c.R, c.G, c.B);

    /// <summary>
    /// Keeps the same RGB with zero alpha. The gradients fade to this rather than to transparent
    /// black, so the blend between stops keeps its hue instead of passing through black.
    /// </summary>
    static Color Clear(Color c) => Color.FromArgb(0, c.R, c.G, c.B);

    // -- palette (named colours) ----------------------------------------
    internal static class Palette
    {
        /// <summary>
        /// Opaque colours come from Rgb. The translucent ones from Rgba carry their alpha in the
        /// colour itself; for example, Line is white at 0.07, which gives 17.85 and rounds to an
        /// alpha of 18.
        /// </summary>
        public static readonly Color BgGradTop = Rgb(0x15171C);
        public static readonly Color BgGradBottom = Rgb(0x101116);
        public static readonly Color Tx0 = Rgb(0xF3F4F7);
        public static readonly Color Tx1 = Rgb(0xC8CAD2);
        public static readonly Color Tx2 = Rgb(0x8E909A);
        public static readonly Color Tx3 = Rgb(0x5E616B);
        public static readonly Color Accent = Rgb(0x7C5CFF);
        public static readonly Color AccentDeep = Rgb(0x6C4DFF);
        public static readonly Color Accent2 = Rgb(0x5B8CFF);
        public static readonly Color Cyan = Rgb(0x3DDCFF);
        public static readonly Color Green = Rgb(0x4ADE80);
        public static readonly Color GreenDeep = Rgb(0x22C55E);
        public static readonly Color Rec = Rgb(0xFF5470);
        public static readonly Color Amber = Rgb(0xFF9F43);
        public static readonly Color OnAccent = Rgb(0xFFFFFF);
        public static readonly Color Violet = Rgb(0xB388FF);
        public static readonly Color Card = Rgba(0xFFFFFF, 0.06);
        public static readonly Color CardActive = Rgba(0x7C5CFF, 0.14);
        public static readonly Color Line = Rgba(0xFFFFFF, 0.07);
        public static readonly Color Line2 = Rgba(0xFFFFFF, 0.14);
        public static readonly Color ProPillBg = Rgba(0x7C5CFF, 0.18);
        public static readonly Color BarTrack = Rgba(0xFFFFFF, 0.06);
        public static readonly Color Field = Rgba(0x000000, 0.25);
        public static readonly Color SegTrack = Rgba(0x000000, 0.25);
        public static readonly Color ChipOnBg = Rgba(0x3DDCFF, 0.12);
        public static readonly Color ChipOnBd = Rgba(0x3DDCFF, 0.45);
        public static readonly Color TagBg = Rgba(0xFFFFFF, 0.05);
        public static readonly Color TagBd = Rgba(0xFFFFFF, 0.10);
        // Hero plate backdrop, a vertical gradient.
        public static readonly Color HeroBgTop = Rgb(0x1A1D27);
        public static readonly Color HeroBgBot = Rgb(0x121419);
    }

    // -- brushes ---------------------------------------------------------
    internal static class Brushes
    {
        /// <summary>
        /// Each entry is a frozen solid brush over a Palette colour, a Hud colour or an inline Rgba
        /// value. The inline ones, such as VioletPast and the CodeBox, Danger and Success brushes,
        /// have no matching Palette entry.
        /// </summary>
        public static readonly Brush Tx0 = Solid(Palette.Tx0);
        public static readonly Brush Tx1 = Solid(Palette.Tx1);
        public static readonly Brush Tx2 = Solid(Palette.Tx2);
        public static readonly Brush Tx3 = Solid(Palette.Tx3);
        public static readonly Brush Accent = Solid(Palette.Accent);
        public static readonly Brush AccentDeep = Solid(Palette.AccentDeep);
        public static readonly Brush Accent2 = Solid(Palette.Accent2);
        public static readonly Brush Rec = Solid(Palette.Rec);
        public static readonly Brush Amber = Solid(Palette.Amber);
        public static readonly Brush OnAccent = Solid(Palette.OnAccent);
        public static readonly Brush Cyan = Solid(Palette.Cyan);
        public static readonly Brush Green = Solid(Palette.Green);
        public static readonly Brush Violet = Solid(Palette.Violet);
        public static readonly Brush VioletPast = Solid(Rgba(0xB388FF, 0.50)); // .dot-2.past
        public static readonly Brush StatusOnBg = Solid(Rgba(0x4ADE80, 0.12));
        public static readonly Brush CodeBoxBorder = Solid(Rgba(0x7C5CFF, 0.42));
        public static readonly Brush CodeBoxErrBg = Solid(Rgba(0xFF5470, 0.07));
        public static readonly Brush CodeBoxErrBorder = Solid(Rgba(0xFF5470, 0.55));
        public static readonly Brush DangerBg = Solid(Rgba(0xFF5470, 0.06));
        public static readonly Brush DangerBorder = Solid(Rgba(0xFF5470, 0.30));
        public static readonly Brush SuccessBg = Solid(Rgba(0x4ADE80, 0.10));
        public static readonly Brush SuccessBorder = Solid(Rgba(0x4ADE80, 0.30));
        public static readonly Brush ExplainAmberBg = Solid(Rgba(0xFF9F43, 0.20));
        public static readonly Brush ExplainGreenBg = Solid(Rgba(0x4ADE80, 0.20));
        public static readonly Brush Card = Solid(Palette.Card);
        public static readonly Brush CardActive = Solid(Palette.CardActive);
        public static readonly Brush Line = Solid(Palette.Line);
        public static readonly Brush Line2 = Solid(Palette.Line2);
        public static readonly Brush SegTrack = Solid(Palette.SegTrack);
        public static readonly Brush ChipOnBg = Solid(Palette.ChipOnBg);
        public static readonly Brush ProPillBg = Solid(Palette.ProPillBg);
        public static readonly Brush BarTrack = Solid(Palette.BarTrack);
        public static readonly Brush Field = Solid(Palette.Field);
        public static readonly Brush TagBg = Solid(Palette.TagBg);
        public static readonly Brush TagBd = Solid(Palette.TagBd);
        /// <summary>
        /// Reading Hud here runs Hud's static initialisation first if it has not already run, so
        /// Fill and Border are set before they are wrapped.
        /// </summary>
        public static readonly Brush HudFill = Solid(Hud.Fill);
        public static readonly Brush HudBorder = Solid(Hud.Border);
    }

    internal static class Gradients
    {
        /// <summary>
        /// Vertical, Diagonal and Horizontal each take a start colour and then an end colour.
        /// TopAccent and TopAccentSoft feed PanelChrome's card and inner hairlines. The glows come
        /// in pairs: one from the top-left at radius 105 and one from the bottom-right at radius
        /// 80.
        /// </summary>
        public static readonly Brush WindowBg = Vertical(Palette.BgGradTop, Palette.BgGradBottom);
        public static readonly Brush Cta = Vertical(Palette.Accent, Palette.AccentDeep);
        public static readonly Brush HeroPlate = Vertical(Palette.HeroBgTop, Palette.HeroBgBot);
        public static readonly Brush PermIcon = Diagonal(Palette.Accent, Palette.Accent2);
        public static readonly Brush SentMark = Diagonal(Palette.Accent, Palette.AccentDeep);
        public static readonly Brush DoneMark = Diagonal(Palette.Green, Palette.GreenDeep);
        public static readonly Brush FillBar = Horizontal(Colors.White, Palette.Cyan);
        public static readonly Brush FillBarRec = Horizontal(Colors.White, Palette.Amber);
        public static readonly Brush TopAccent = Fading(Palette.Accent, 0.7, Palette.Cyan, 0.5);
        public static readonly Brush TopAccentSoft = Fading(Palette.Accent, 0.28, Palette.Cyan, 0.18);
        public static readonly Brush GlowFreeViolet = Glow(Palette.Accent, 0.55, true, 105);
        public static readonly Brush GlowFreeCyan = Glow(Palette.Cyan, 0.45, false, 80);
        public static readonly Brush GlowExhaustedRec = Glow(Palette.Rec, 0.55, true, 105);
        public static readonly Brush GlowExhaustedAmber = Glow(Palette.Amber, 0.40, false, 80);
        public static readonly Brush GlowProBlue = Glow(Palette.Accent2, 0.50, true, 105);
        public static readonly Brush GlowProCyan = Glow(Palette.Cyan, 0.50, false, 80);
    }

    // -- scrollbar -------------------------------------------------------
    internal static class Scroll
    {
        /// <summary>
        /// ThumbRadius is half of ThumbWidth, so a corner radius of 3 on a 6-wide thumb rounds both
        /// ends fully.
        /// </summary>
        public const double Width = 10;
        public const double ThumbWidth = 6;
        public const double ThumbRadius = 3;
        public const double ThumbMinHeight = 28;
        /// <summary>
        /// The two thumb colours differ only in alpha; at rest, 0.16 gives 40.8, which rounds to
        /// 41.
        /// </summary>
        public static readonly Color ThumbRest = Rgba(0xFFFFFF, 0.16);
        public static readonly Color ThumbHover = Rgba(0xFFFFFF, 0.30);
    }

    internal static class TypeFace
    {
        /// <summary>UI copy.</summary>
        public static readonly FontFamily Sans = new FontFamily("Segoe UI");

        /// <summary>Brand / hero numbers, from the app's bundled font resources.</summary>
        public static readonly FontFamily Display = Embedded("Bricolage Grotesque");

        /// <summary>Metrics/monospace UI, from the app's bundled font resources.</summary>
        public static readonly FontFamily Mono = Embedded("Spline Sans Mono");

        /// <summary>Icon glyphs, with Segoe MDL2 Assets as the fallback family.</summary>
        public static readonly FontFamily Icon = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>Base URI and folder the bundled font resources resolve against.</summary>
        public const string FontResourceBase = "pack://application:,,,/";
        public const string FontResourceFolder = "./Resources/Fonts/";

        /// <summary>
        /// The family string is the folder path, a '#', then the family name. The folder resolves
        /// against the pack base URI, and the name picks the matching family among the font files
        /// found there.
        /// </summary>
        static FontFamily Embedded(string family)
        {
            // Field initialisers run before a static constructor would, so the pack scheme is
            // registered here, before the first pack URI is built.
            _ = PackUriHelper.UriSchemePack;
            return new FontFamily(new System.Uri(FontResourceBase), FontResourceFolder + "#" + family);
        }
    }

    // -- HUD + motion ----------------------------------------------------
    internal static class Hud
    {
        /// <summary>
        /// Fill at 0.92 opacity gives an alpha of 235 (234.6 rounded), so the pill hides most of
        /// what lies beneath it.
        /// </summary>
        public const double PillCornerRadius = 16;
        public const double ShadowOpacity = 0.6;
        public const double ShadowBlur = 20;
        public const double ShadowDepth = 6;
        public const double ShadowPad = 24;
        public const double MeterCrossGap = 14;
        public const double CrossDividerWidth = 1;
        public const double DotSize = 10;
        public const double NoticeMaxWidth = 520;
        public const double BottomOffset = 24;
        public const double CursorOffsetX = 24;
        public const double CursorOffsetY = 24;
        public const double IslandGap = 4;
        public static readonly Color Fill = Rgba(0x14161C, 0.92);
        public static readonly Color Border = Rgba(0xFFFFFF, 0.10);
    }

    // -- first-run geometry ---------------------------------------------
    internal static class FirstRun
    {
        /// <summary>
        /// Names ending in Seconds hold durations in seconds, and ShakeSteps is a count. Names
        /// ending in Opacity are fractions from 0 to 1. The rest are sizes, offsets, paddings and
        /// blur amounts.
        /// </summary>
        public const double AppMarkSize = 56;
        public const double SentMarkSize = 64;
        public const double PermIconSize = 84;
        public const double DoneMarkSize = 80;
        public const double CodeBoxWidth = 44;
        public const double CodeBoxHeight = 54;
        public const double CodeBoxGap = 9;
        public const double CaretWidth = 2;
        public const double CaretHeight = 24;
        public const double CaretBlinkSeconds = 0.53;
        public const double CaretGlowOpacity = 0.16;
        public const double CaretGlowBlur = 3;
        public const double ShakeOffset = 5;
        public const double ShakeStepSeconds = 0.07;
        public const int ShakeSteps = 3;
        public const double StepDotSize = 6;
        public const double StepDotActiveWidth = 22;
        public const double FieldVPad = 11;
        public const double StatusDotSize = 8;    // ready status pill dot
        public const double StageMinHeight = 104; // mark/symbol block
        public const double ExplainIconSize = 22;
        public const double KeyCapHeight = 22;
        public const double KeyCapRadius = 6;
        public const double KeyCapHPad = 7;
        public const double KeyCapDimOpacity = 0.40;
        public const double SentShadowOpacity = 0.5;
        public const double SentShadowBlur = 14;
        public const double SentShadowDepth = 8;
        public const double SsoOpacity = 0.85;
        public const double CtaOffOpacity = 0.35;
        public const double StepFadeSeconds = 0.18;
        public const double StepSlidePx = 8;
    }

    internal static class Glyph
    {
        /// <summary>
        /// Each value is a single private-use code point, so it shows as an icon only when drawn in
        /// a font that maps it, such as the TypeFace.Icon families.
        /// </summary>
        public const string Dictionary = "\uE82D";
        public const string Book = "\uE8F1";
        public const string Globe = "\uE774";
        public const string Chat = "\uE8BD";
        public const string Card = "\uE8C7";
        public const string Tune = "\uEC7A";
        public const string ChevronRight = "\uE76C";
        public const string ChevronDown = "\uE70D";
        public const string Gear = "\uE713";
        public const string Power = "\uE7E8";
        public const string Check = "\uE73E";
        public const string Lock = "\uE72E";
        public const string Add = "\uE710";
        public const string Diamond = "\uE9D2";
        public const string Swap = "\uE8AB";
        public const string Contact = "\uE77B";
        public const string Microphone = "\uE720";
        public const string Keyboard = "\uE765";
        public const string Mail = "\uE715";
        public const string SignOut = "\uF3B1";
        public const string Trash = "\uE74D";
    }

    // -- locked geometry -------------------------------------------------
    internal static class Layout
    {
        /// <summary>
        /// HeroWidth and HeroHeight repeat the 332 and 120 that Glow divides by as literals, so
        /// changing them here does not change the glow radii. PanelWidth and DetailWidth are
        /// separate names even though both are 360.
        /// </summary>
        public const double QuotaBarHeight = 6;
        public const double PanelWidth = 360;
        public const double PanelAnchorInset = 18;
        public const double DetailWidth = 360;
        public const double DetailGap = 12;
        public const double DropdownMinWidth = 140;
        public const double DetailListMaxHeight = 300;
        public const double ModeChipHeight = 30;
        public const double HeroWidth = 332;
        public const double HeroHeight = 120;
        public const double ManageTileSize = 30;
        public const double MenuMaxHeight = 220;
    }

    internal static class Motion
    {
        /// <summary>
        /// Durations are in seconds, and SwapRotateDegrees is half a turn.
        /// </summary>
        public const double ModeSwitchSeconds = 0.30;
        public const double ModeSwitchOvershoot = 0.10;
        public const double SwapRotateSeconds = 0.40;
        public const double SwapRotateOvershoot = 0.30;
        public const double SwapRotateDegrees = 180;
        public const double DetailFadeSeconds = 0.22;
        public const double DetailSwitchOutSeconds = 0.18;
        public const double DetailSwitchInSeconds = 0.20;
    }

    internal static class Opacity
    {
        /// <summary>
        /// Both are fractions from 0 to 1. Disabled and Dormant share 0.55 but are separate names,
        /// so either can change without the other.
        /// </summary>
        public const double Disabled = 0.55;
        public const double Dormant = 0.55;
    }

    internal static class Panel
    {
        /// <summary>
        /// The first three feed PanelChrome's shared card shadow, which it casts straight down at a
        /// direction of 270. AccentHairline is the thickness of the line on Card, and
        /// AccentHairlineInner is the thickness of the line added by WithTopAccent.
        /// </summary>
        public const double ShadowOpacity = 0.6;
        public const double ShadowBlur = 28;
        public const double ShadowDepth = 10;
        public const double ShadowPad = 40;
        public const double AccentHairline = 1.5;
        public const double AccentHairlineInner = 1;
    }
    internal static class Radius
    {
        /// <summary>
        /// Pill at 999 is far beyond a typical half-height. WPF scales down corner radii that do
        /// not fit, so a pill's ends come out fully round.
        /// </summary>
        public const double Sm = 8;
        public const double Field = 9;
        public const double Tag = 10;
        public const double Md = 14;
        public const double Lg = 18;
        public const double Xl = 22;
        public const double Pill = 999;
    }
    internal static class RemoveGlyph
    {
        /// <summary>
        /// Kept apart from the shared Radius scale; its Radius of 5 sits below Radius.Sm.
        /// </summary>
        public const double Box = 17;
        public const double Radius = 5;
    }
    internal static class Space
    {
        /// <summary>
        /// A rising spacing scale from 4 to 28. The steps are uneven (12 then 14, 18 then 22), so
        /// pick values by name rather than by arithmetic.
        /// </summary>
        public const double Xxs = 4;
        public const double Xs = 6;
        public const double Sm = 8;
        public const double Md = 12;
        public const double Lg = 14;
        public const double Xl = 18;
        public const double Xxl = 22;
        public const double Xxxl = 28;
    }
    internal static class TypeSize
    {
        /// <summary>
        /// Font sizes, several of them fractional, such as Hint at 10.5 and SaidLabel at 9.5.
        /// GlyphPerm, GlyphSent and GlyphDone size the icons on the first-run marks.
        /// </summary>
        public const double Meta = 12;
        public const double Body = 13;
        public const double Heading = 15;
        public const double DisplayHero = 22;
        public const double PillTag = 10;
        public const double RemoveGlyph = 12;
        public const double Mono = 13;
        public const double HeroNumber = 36;
        public const double HeroSuffix = 14;
        public const double GlyphSmall = 10;
        public const double GlyphTile = 13;
        public const double GlyphAction = 15;
        public const double StepTitle = 17;
        public const double SectionMid = 19;
        public const double Code = 24;
        public const double Legal = 11;
        public const double Hint = 10.5;
        public const double Link = 12.5;
        public const double KeyCap = 12;
        public const double ExplainTitle = 12;
        public const double ExplainDetail = 11.5;
        public const double SaidLabel = 9.5;
        public const double Said = 13.5;
        public const double SummaryRow = 12.5;
        public const double GlyphPerm = 34;
        public const double GlyphSent = 26;
        public const double GlyphDone = 30;
    }
}
