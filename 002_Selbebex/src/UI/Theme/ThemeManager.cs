using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Selbebex.Core;

namespace Selbebex.UI.Theme;

/// <summary>
/// App-wide theming: applies the light/dark palette from the OS theme (with a Mica
/// background on window chrome) and keeps live windows in sync when the user switches
/// the accent colour or toggles light/dark mode.
/// </summary>
internal static class ThemeManager
{
    /// <summary>
    /// Weak references so a registered window that closes without firing Closed is still
    /// collectable; dead entries are pruned on close and before each enumeration.
    /// </summary>
    private static readonly List<WeakReference<Window>> _windows = new();

    private const string PaletteLight = "pack://application:,,,/Selbebex;component/UI/Theme/Palette.Light.xaml";
    private const string PaletteDark = "pack://application:,,,/Selbebex;component/UI/Theme/Palette.Dark.xaml";

    /// <summary>
    /// The palette dictionary currently merged, kept so the next Apply can remove exactly this
    /// instance before inserting the new one.
    /// </summary>
    private static ResourceDictionary? _paletteDict;
    /// <summary>
    /// Guards against subscribing to SystemEvents more than once when Initialize is called
    /// repeatedly, which would reapply the theme several times per OS change.
    /// </summary>
    private static bool _hooked;

    /// <summary>Fires after a live theme reapply, e.g. to rebuild hardcoded code-built chrome.</summary>
    public static event Action? ThemeChanged;

    /// <summary>True when the current theme is dark (drives title-bar and backdrop choices).</summary>
    public static bool IsDark => CurrentAppearance == SystemTheme.Appearance.Dark;

    /// <summary>Computes the theme from the OS and applies it; safe to call multiple times.</summary>
    public static void Initialize()
    {
        Apply();
        if (!_hooked)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _hooked = true;
        }
    }

    /// <summary>Registers a window for live theming and applies the native chrome.</summary>
    public static void RegisterWindow(Window? window)
    {
        if (window == null) return;
        _windows.Add(new WeakReference<Window>(window));
        // Closed fires after the window is gone, so its weak reference is already dead or soon
        // will be; Prune drops any dead entries.
        window.Closed += (_, _) => Prune();
        WindowBackdrop.Apply(window, IsDark);
    }

    /// <summary>
    /// SystemEvents raises this on its own thread, so all WPF work is marshalled onto the UI
    /// dispatcher below.
    /// </summary>
    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Colors/VisualStyle = theme or accent changed; General = light/dark flip.
        if (e.Category is not (UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle
            or UserPreferenceCategory.General))
            return;

        (System.Windows.Application.Current)?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // An exception here would run on the dispatcher and could tear down the app, so a
            // failed reapply is only logged.
            try
            {
                // Apply must run first: it updates IsDark, which the backdrop pass and
                // ThemeChanged handlers read.
                Apply();
                foreach (var w in LiveWindows()) WindowBackdrop.Apply(w, IsDark);
                ThemeChanged?.Invoke();
                Log.Info("System theme changed → reapplied ({0})", CurrentAppearance);
            }
            catch (Exception ex)
            {
                Log.Warn("Theme reapply failed: {0}", ex.Message);
            }
        }));
    }

    /// <summary>
    /// True when Windows is in a High Contrast mode (Settings → Accessibility → Contrast
    /// themes). The palette tokens then map to the user's contrast-theme system colours.
    /// </summary>
    public static bool IsHighContrast { get; private set; }

    /// <summary>Rebuilds the palette from the OS and re-keys our tokens.</summary>
    private static void Apply()
    {
        var app = System.Windows.Application.Current;
        // No Application yet (or after shutdown) means no resources to write; the theme stays as
        // last computed.
        if (app == null) return;

        IsHighContrast = SystemParameters.HighContrast;
        // CurrentAppearance must be set before IsDark is read on the next line to choose the
        // palette.
        CurrentAppearance = SystemTheme.CurrentAppearance();

        var dict = new ResourceDictionary { Source = new Uri(IsDark ? PaletteDark : PaletteLight, UriKind.Absolute) };
        var merged = app.Resources.MergedDictionaries;
        // Removing the previous palette keeps exactly one palette merged; without it each theme
        // change would stack another dictionary.
        if (_paletteDict != null) merged.Remove(_paletteDict);
        // Inserted at index 0 so dictionaries merged later, which win key lookups, can still
        // override palette tokens.
        merged.Insert(0, dict);
        _paletteDict = dict;

        // Drop stale overrides so the next write lands on the fresh palette.
        foreach (var key in _overrideKeys)
            app.Resources.Remove(key);

        // High contrast takes precedence over the accent: its system colours replace the accent
        // tokens entirely.
        if (IsHighContrast)
            ApplyHighContrast();
        else
            ApplyAccent(SystemTheme.CurrentAccent());
    }

    /// <summary>
    /// Re-points the accent tokens at whichever step of the OS accent ramp reads against
    /// the current background (WinUI convention), so the rest of the app picks up the new
    /// colour on the next rebuild.
    /// </summary>
    private static void ApplyAccent(SystemTheme.Accent a)
    {
        var res = System.Windows.Application.Current.Resources;
        System.Windows.Media.Color fill, fillSecondary, fillTertiary, text;
        // Dark backgrounds take the lighter ramp steps and light backgrounds the darker ones, so
        // fills and text keep contrast.
        if (IsDark)
        {
            fill = a.Light2;
            fillSecondary = a.Light3;
            fillTertiary = a.Light1;
            text = a.Light3;
        }
        else
        {
            fill = a.Base;
            fillSecondary = a.Dark1;
            fillTertiary = a.Dark2;
            text = a.Dark2;
        }

        // Written to the top-level resources, which take precedence over merged dictionaries;
        // these keys are in _overrideKeys so the next Apply removes them.
        res["AccentFillColor"] = fill;
        res["AccentFillSecondaryColor"] = fillSecondary;
        res["AccentFillTertiaryColor"] = fillTertiary;
        res["AccentTextColor"] = text;
    }

    /// <summary>
    /// WPF High Contrast: every surface collapses to the user's background color, every
    /// edge/text to the window text color, and accents to the highlight color.
    /// </summary>
    private static void ApplyHighContrast()
    {
        var res = System.Windows.Application.Current.Resources;
        void Set(string key, System.Windows.Media.Color color) => res[key] = color;

        // SystemColors reflect the active contrast theme, so every token below follows the user's
        // chosen colours.
        var window     = System.Windows.SystemColors.WindowColor;
        var windowText = System.Windows.SystemColors.WindowTextColor;
        var gray       = System.Windows.SystemColors.GrayTextColor;
        var highlight  = System.Windows.SystemColors.HighlightColor;
        var highlight1 = System.Windows.SystemColors.HighlightTextColor;
        var accent     = System.Windows.SystemColors.HotTrackColor;
        var control    = System.Windows.SystemColors.ControlColor;

        Set("TextPrimaryColor",      windowText);
        Set("TextSecondaryColor",    windowText);
        Set("TextTertiaryColor",     gray);
        Set("TextDisabledColor",     gray);
        Set("TextOnAccentPrimaryColor",   highlight1);
        Set("TextOnAccentSecondaryColor", highlight1);
        Set("TextOnAccentDisabledColor",  gray);

        Set("AccentFillColor",           highlight);
        Set("AccentFillSecondaryColor",  highlight);
        Set("AccentFillTertiaryColor",   highlight);
        Set("AccentFillDisabledColor",   gray);
        Set("AccentTextColor",           accent);

        Set("ControlFillColor",      control);
        Set("ControlFillSecondaryColor", control);
        Set("ControlFillTertiaryColor",  control);
        Set("ControlFillDisabledColor",  control);
        Set("ControlFillInputActiveColor", window);
        Set("SubtleFillSecondaryColor",   control);
        Set("SubtleFillTertiaryColor",    control);

        Set("ControlStrokeColor",          windowText);
        Set("ControlStrokeSecondaryColor", windowText);
        Set("ControlStrokeOnAccentColor",  highlight1);
        Set("ControlStrongStrokeColor",    windowText);
        Set("ControlStrongStrokeDisabledColor", gray);
        Set("DividerStrokeColor",          gray);
        Set("CardStrokeColor",             windowText);
        Set("FocusStrokeOuterColor",       windowText);
        // The inner focus ring uses the background colour so the two rings stay distinct against
        // the outer window-text ring.
        Set("FocusStrokeInnerColor",       window);

        Set("LayerFillColor",              window);
        Set("LayerFillAltColor",           window);
        Set("CardFillColor",               window);
        Set("CardFillSecondaryColor",      window);
        Set("SolidBaseColor",              window);
        Set("SolidBaseAltColor",           window);
        Set("SolidSecondaryColor",         window);
        Set("SolidTertiaryColor",          window);
        Set("MicaFallbackColor",           window);
        Set("SmokeColor",                  window);

        Set("SuccessColor",                windowText);
        Set("CautionColor",                windowText);
        Set("CriticalColor",               windowText);
        Set("AttentionColor",              accent);
        Set("SuccessBgColor",              window);
        Set("CautionBgColor",              window);
        Set("CriticalBgColor",             window);
        Set("AttentionBgColor",            window);
    }

    /// <summary>
    /// Prunes first so only windows still alive are returned; enumeration is lazy, so the list must
    /// not change while iterating.
    /// </summary>
    private static IEnumerable<Window> LiveWindows()
    {
        Prune();
        foreach (var wr in _windows)
            if (wr.TryGetTarget(out var w)) yield return w;
    }

    private static void Prune() => _windows.RemoveAll(wr => !wr.TryGetTarget(out _));

    /// <summary>Last computed system appearance (set by <see cref="Initialize"/>).</summary>
    public static SystemTheme.Appearance CurrentAppearance { get; private set; } = SystemTheme.Appearance.Light;

    /// <summary>Every token we override in code; cleared on each re-apply.</summary>
    private static readonly string[] _overrideKeys =
    {
        "AccentFillColor", "AccentFillSecondaryColor", "AccentFillTertiaryColor",
        "AccentFillDisabledColor", "AccentTextColor",
        "TextPrimaryColor", "TextSecondaryColor", "TextTertiaryColor", "TextDisabledColor",
        "TextOnAccentPrimaryColor", "TextOnAccentSecondaryColor", "TextOnAccentDisabledColor",
        "ControlFillColor", "ControlFillSecondaryColor", "ControlFillTertiaryColor",
        "ControlFillDisabledColor", "ControlFillInputActiveColor",
        "SubtleFillSecondaryColor", "SubtleFillTertiaryColor",
        "ControlStrokeColor", "ControlStrokeSecondaryColor", "ControlStrokeOnAccentColor",
        "ControlStrongStrokeColor", "ControlStrongStrokeDisabledColor",
        "DividerStrokeColor", "CardStrokeColor", "FocusStrokeOuterColor", "FocusStrokeInnerColor",
        "LayerFillColor", "LayerFillAltColor", "CardFillColor", "CardFillSecondaryColor",
        "SolidBaseColor", "SolidBaseAltColor", "SolidSecondaryColor", "SolidTertiaryColor",
        "MicaFallbackColor", "SmokeColor",
        "SuccessColor", "CautionColor", "CriticalColor", "AttentionColor",
        "SuccessBgColor", "CautionBgColor", "CriticalBgColor", "AttentionBgColor",
    };
}
