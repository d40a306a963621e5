using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Selbebex.Core.Audio;
using Selbebex.Core.Hud;
using Selbebex.Core.Settings;
using Selbebex.Core.Ui;
using static Selbebex.App.DesignSystem.Tokens;
using Brushes = Selbebex.App.DesignSystem.Tokens.Brushes;

namespace Selbebex.App;

/// <summary>
/// The heads-up display: a small pill that follows <see cref="HudStateMachine"/>. Recording shows
/// the live level meter, Processing the throb, Notice the message with its motion; Hidden hides
/// the window. It never takes focus, so the paste still goes to the foreground window.
/// </summary>
internal sealed class HudWindow : Window
{
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000;
    private const long WsExToolWindow = 0x00000080;
    private const string CancelGlyph = "\uE711";

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint newLong);

    private readonly HudStateMachine _hud;
    private readonly Action<string> _log;
    private readonly Border _pill;
    private readonly Rectangle[] _bars = new Rectangle[Waveform.BarCount];
    private readonly StackPanel _barRow;
    private readonly TextBlock _noticeText;
    private readonly Border _divider;
    private readonly TextBlock _cancel;
    // The display ticks at 30 Hz; levels arrive at 20 Hz and are smoothed between frames.
    private readonly DispatcherTimer _frame;
    private readonly DispatcherTimer _dismiss;
    private readonly LevelRing _ring = new();
    private LevelEnvelope _envelope;
    private HudMode _shown = HudMode.Hidden;
    private DateTime _modeStartedAt;
    private DateTime? _silenceSince;
    private int _decayStepsDone;
    private int _noticeGeneration;
    private bool _closed;

    /// <summary>True while the cancel control must stay hidden (hold-to-talk).</summary>
    public Func<bool> SuppressCancel { get; set; } = () => false;

    public Func<HudPlacement> PlacementProvider { get; set; } = () => HudPlacement.BottomCenter;

    public Action? OnCancel { get; set; }

    public HudWindow(HudStateMachine hud, Action<string> log)
    {
        _hud = hud;
        _log = log;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;

        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = Waveform.BarWidth,
                Height = Waveform.BarMinHeight,
                RadiusX = Waveform.BarWidth / 2,
                RadiusY = Waveform.BarWidth / 2,
                Fill = Brushes.Accent,
                Margin = new Thickness(i == 0 ? 0 : Waveform.BarSpacing, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        _barRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = Waveform.BarMaxHeight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        foreach (var bar in _bars) _barRow.Children.Add(bar);

        _noticeText = new TextBlock
        {
            FontFamily = TypeFace.Sans,
            FontSize = TypeSize.Body,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Hud.NoticeMaxWidth,
            Margin = new Thickness(Space.Md, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _divider = new Border
        {
            Width = Hud.CrossDividerWidth,
            Height = Waveform.BarMaxHeight,
            Background = new SolidColorBrush(Hud.Border),
            Margin = new Thickness(Hud.MeterCrossGap, 0, 0, 0),
        };
        _cancel = new TextBlock
        {
            Text = CancelGlyph,
            FontFamily = TypeFace.Icon,
            FontSize = TypeSize.GlyphSmall,
            Foreground = Brushes.Tx2,
            Margin = new Thickness(Hud.MeterCrossGap, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Cancel",
        };
        _cancel.MouseLeftButtonUp += (_, _) => OnCancel?.Invoke();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_barRow);
        row.Children.Add(_noticeText);
        row.Children.Add(_divider);
        row.Children.Add(_cancel);

        _pill = new Border
        {
            Background = new SolidColorBrush(Hud.Fill),
            BorderBrush = new SolidColorBrush(Hud.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Hud.PillCornerRadius),
            Padding = new Thickness(Space.Lg, Space.Sm, Space.Lg, Space.Sm),
            Child = row,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = Hud.ShadowOpacity,
                BlurRadius = Hud.ShadowBlur,
                ShadowDepth = Hud.ShadowDepth,
                Direction = 270,
            },
        };
        // The pad leaves room for the shadow; HudPlacer returns the window origin including it.
        Content = new Grid { Margin = new Thickness(Hud.ShadowPad), Children = { _pill } };

        _frame = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1 / 30.0) };
        _frame.Tick += (_, _) => DrawFrame();
        _dismiss = new DispatcherTimer();
        _dismiss.Tick += (_, _) =>
        {
            _dismiss.Stop();
            // A stale generation is a no-op in the state machine, so a newer notice survives.
            _hud.DismissNotice(_noticeGeneration);
        };

        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var style = (long)GetWindowLongPtrW(handle, GwlExStyle);
            SetWindowLongPtrW(handle, GwlExStyle, (nint)(style | WsExNoActivate | WsExToolWindow));
        };

        _hud.Changed += OnHudChanged;
    }

    /// <summary>
    /// Called on the capture thread at about 20 Hz; only a Recording HUD draws it (the onboarding
    /// mic check pushes levels while the HUD is hidden).
    /// </summary>
    public void PushLevel(float level)
    {
        if (_closed || _hud.Mode != HudMode.Recording) return;
        Dispatcher.BeginInvoke(() => Ingest(level));
    }

    private void Ingest(float level)
    {
        if (_shown != HudMode.Recording) return;
        _ring.Push(_envelope.Ingest(level));
        if (AudioLevel.Classify(level) == AudioLevelZone.Quiet)
        {
            _silenceSince ??= DateTime.UtcNow;
        }
        else
        {
            _silenceSince = null;
            _decayStepsDone = 0;
        }
    }

    private void OnHudChanged()
    {
        if (_closed) return;
        // Changed is raised on whichever thread moved the state machine.
        Dispatcher.BeginInvoke(Render);
    }

    private void Render()
    {
        if (_closed) return;
        var mode = _hud.Mode;
        if (mode == HudMode.Hidden)
        {
            StopTimers();
            _shown = HudMode.Hidden;
            Hide();
            return;
        }

        var entering = mode != _shown;
        _shown = mode;
        _modeStartedAt = DateTime.UtcNow;
        _dismiss.Stop();

        var notice = mode == HudMode.Notice ? _hud.Notice : null;
        _noticeText.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        if (notice is not null)
        {
            _noticeText.Text = notice.Text;
            _noticeText.Foreground = notice.Severity switch
            {
                NoticeSeverity.Error => Brushes.Rec,
                NoticeSeverity.Warning => Brushes.Amber,
                _ => Brushes.Tx0,
            };
            _noticeGeneration = _hud.Generation;
            _dismiss.Interval = notice.DismissAfter;
            _dismiss.Start();
        }

        var cancellable = mode is HudMode.Recording or HudMode.Processing && !SuppressCancel();
        _divider.Visibility = _cancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;

        if (mode == HudMode.Recording && entering)
        {
            _envelope.Reset();
            _ring.Reset();
            _silenceSince = null;
            _decayStepsDone = 0;
        }

        _log($"hud_show mode={mode}");
        DrawFrame();
        Place();
        if (!IsVisible) Show();
        _frame.Start();
    }

    private void DrawFrame()
    {
        var seconds = (DateTime.UtcNow - _modeStartedAt).TotalSeconds;
        double[] heights;
        var opacity = 1.0;
        switch (_shown)
        {
            case HudMode.Recording:
                DecayInSilence();
                heights = Waveform.SpeakingHeights(_ring.Levels);
                opacity = Waveform.Opacity(_envelope.Value);
                break;
            case HudMode.Processing:
                heights = Waveform.ThrobHeights(seconds);
                break;
            case HudMode.Notice:
                heights = _hud.Notice?.Motion switch
                {
                    NoticeMotion.QuotaDance => Waveform.QuotaDanceHeights(seconds),
                    NoticeMotion.ErrorGlitch => Waveform.ErrorGlitchHeights(seconds),
                    NoticeMotion.SavedBreath => Waveform.SavedBreathHeights(seconds),
                    _ => Waveform.FlatHeights(),
                };
                break;
            default:
                return;
        }

        for (var i = 0; i < _bars.Length; i++) _bars[i].Height = heights[i];
        _barRow.Opacity = opacity;
    }

    /// <summary>
    /// In silence the ring fades in SilenceDecaySteps steps spread over SilenceDecaySeconds, each
    /// scaling it by SilenceDecayFactor, instead of cutting to flat.
    /// </summary>
    private void DecayInSilence()
    {
        if (_silenceSince is not { } since) return;
        var stepSeconds = Waveform.SilenceDecaySeconds / Waveform.SilenceDecaySteps;
        var due = Math.Min(Waveform.SilenceDecaySteps, (int)((DateTime.UtcNow - since).TotalSeconds / stepSeconds));
        for (; _decayStepsDone < due; _decayStepsDone++) _ring.Decay(Waveform.SilenceDecayFactor);
    }

    private void Place()
    {
        _pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _pill.DesiredSize;
        var work = SystemParameters.WorkArea;
        var area = new PanelRect(work.Left, work.Top, work.Width, work.Height);
        if (PlacementProvider() == HudPlacement.NearCursor)
        {
            // The cursor and its screen come in device pixels; the HUD is placed in DIPs.
            var dpi = VisualTreeHelper.GetDpi(this);
            var cursor = System.Windows.Forms.Cursor.Position;
            var screen = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            area = new PanelRect(screen.Left / dpi.DpiScaleX, screen.Top / dpi.DpiScaleY,
                screen.Width / dpi.DpiScaleX, screen.Height / dpi.DpiScaleY);
            (Left, Top) = HudPlacer.NearCursor(cursor.X / dpi.DpiScaleX, cursor.Y / dpi.DpiScaleY, area,
                size.Width, size.Height, Hud.CursorOffsetX, Hud.CursorOffsetY, Hud.ShadowPad);
            return;
        }
        (Left, Top) = HudPlacer.BottomCenter(area, size.Width, size.Height, Hud.BottomOffset, Hud.ShadowPad);
    }

    private void StopTimers()
    {
        _frame.Stop();
        _dismiss.Stop();
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _hud.Changed -= OnHudChanged;
        StopTimers();
        base.OnClosed(e);
    }
}
