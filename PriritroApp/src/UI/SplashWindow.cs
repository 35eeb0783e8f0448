/*
 * Shows an animated splash window. SplashView holds the visuals, and its Apply maps one
 * SplashFrame onto them. SplashWindow asks SplashTimeline for a frame on each render tick, timed
 * by a Stopwatch that starts at first render. A click, a key or reaching FinishAt calls Finish,
 * which records the fade start and completes the task ShowAsync returned, so callers resume while
 * the window fades. OnFrame keeps going until CloseAt of that fade start, then unhooks itself and
 * closes; RenderFrame snapshots any instant offscreen.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Priritro.Core.Localization;
using Priritro.Core.Motion;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Priritro.App.UI;

/// <summary>Vue du splash</summary>
internal sealed class SplashView : Grid
{
    public const double WindowWidth = 600;
    public const double WindowHeight = 560;
    private const double CornerRadius = 12;
    private const double GlowRadius = 280;

    private readonly PriritroMark _mark = new() { Width = 340, Height = 340, Progress = 0 };
    private readonly System.Windows.Shapes.Ellipse _glow;
    private readonly ScaleTransform _glowScale = new();
    private readonly StackPanel _name = new()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        UseLayoutRounding = false,
    };

    private readonly StackPanel _nameGroup = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TranslateTransform _nameOffset = new();
    private readonly Border _version;
    private readonly ScaleTransform _versionScale = new();
    /// <summary>
    /// NaN means no letter spacing has been applied yet, so the first Apply always writes the
    /// margins.
    /// </summary>
    private double _tracking = double.NaN;

    public SplashView()
    {
        // The rounded card is added first so the glow layer and text draw above it.
        Children.Add(new Border
        {
            Background = new LinearGradientBrush(BrandColors.Deep, BrandColors.Deeper, 90),
            BorderBrush = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CornerRadius),
        });

        var burst = new RadialGradientBrush();
        burst.GradientStops.Add(new GradientStop(Color.FromArgb(56, BrandColors.Leaf.R,
            BrandColors.Leaf.G, BrandColors.Leaf.B), 0.03571428571428571));
        burst.GradientStops.Add(new GradientStop(Color.FromArgb(0, BrandColors.Leaf.R,
            BrandColors.Leaf.G, BrandColors.Leaf.B), 1));
        _glow = new System.Windows.Shapes.Ellipse
        {
            Width = WindowHeight,
            Height = WindowHeight,
            Fill = burst,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _glowScale,
        };
        // The glow can be larger than the card, so this layer clips it.
        var glowLayer = new Grid { ClipToBounds = true };
        glowLayer.Children.Add(_glow);
        // The clip uses ActualWidth and ActualHeight, so it is rebuilt on every resize to keep the
        // card's rounded corners; ClipToBounds alone would leave square corners.
        SizeChanged += (_, _) => glowLayer.Clip = new RectangleGeometry(
            new Rect(0, 0, ActualWidth, ActualHeight), CornerRadius, CornerRadius);
        Children.Add(glowLayer);

        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _mark.Margin = new Thickness(0, 0, 0, 18);
        column.Children.Add(_mark);

        var font = Application.Current?.TryFindResource("UiFont") as FontFamily
                   ?? new FontFamily("Segoe UI");
        var accent = new SolidColorBrush(BrandColors.LeafLight);
        // Each letter gets its own TextBlock so tracking can be applied as a right margin per
        // letter.
        foreach (var character in "Priritro")
        {
            _name.Children.Add(new TextBlock
            {
                Text = character.ToString(),
                FontFamily = font,
                FontSize = Typo.Mac(38),
                FontWeight = FontWeights.Light,
                Foreground = accent,
                TextWrapping = TextWrapping.NoWrap,
            });
        }
        _nameGroup.Children.Add(_name);

        var versionColor = AppTheme.Color("AccentColor");
        _version = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Color.FromArgb(38, versionColor.R,
                versionColor.G, versionColor.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(89, versionColor.R,
                versionColor.G, versionColor.B)),
            BorderThickness = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _versionScale,
            Child = new TextBlock
            {
                Text = AppInfo.VersionLabel,
                FontFamily = font,
                FontSize = Typo.Caption,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(versionColor),
                TextWrapping = TextWrapping.NoWrap,
            },
        };
        _nameGroup.Children.Add(_version);
        _nameGroup.RenderTransform = _nameOffset;
        column.Children.Add(_nameGroup);
        Children.Add(column);

        AutomationProperties.SetName(this, "Priritro");
    }

    /// <summary>
    /// Writes every animated property from the frame on each call.
    /// </summary>
    public void Apply(SplashFrame frame)
    {
        _mark.Progress = frame.Progress;
        _glowScale.ScaleX = _glowScale.ScaleY = frame.GlowScale;
        _glow.Opacity = frame.GlowOpacity;
        _nameGroup.Opacity = frame.NameOpacity;
        _nameOffset.Y = frame.NameOffset;

        // Margins are rewritten only when tracking moves by more than 0.01, which avoids relayout
        // on each tick; from 2.000, a value of 2.005 is skipped, while 2.02 is applied.
        if (double.IsNaN(_tracking) || Math.Abs(frame.NameTracking - _tracking) > 0.01)
        {
            _tracking = frame.NameTracking;
            foreach (var character in _name.Children.OfType<TextBlock>())
            {
                character.Margin = new Thickness(0, 0, _tracking, 0);
            }
        }

        _version.Opacity = frame.VersionOpacity;
        _versionScale.ScaleX = _versionScale.ScaleY = frame.VersionScale;
    }
}

/// <summary>Fenêtre du splash</summary>
public sealed class SplashWindow : Window
{
    private readonly SplashView _view = new();
    private readonly Stopwatch _clock = new();
    private readonly SplashTimeline _timeline;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the splash does not run inline inside
    /// Finish or the Closed handler during a render tick.
    /// </summary>
    private readonly TaskCompletionSource _fadeStarted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Clock time in seconds when the fade began; it stays null until Finish runs.
    /// </summary>
    private double? _fadeStart;
    private bool _closing;

    private SplashWindow(bool quick)
    {
        _timeline = new SplashTimeline(quick);
        Title = "Priritro";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = SplashView.WindowWidth;
        Height = SplashView.WindowHeight;
        Content = _view;
        Cursor = System.Windows.Input.Cursors.Arrow;
        // Applying frame zero before Show makes the window appear in its starting state rather
        // than with default visuals.
        _view.Apply(_timeline.At(0));
        Opacity = 1;

        // Timing starts only after the first render, so window creation does not eat into the
        // animation.
        ContentRendered += (_, _) =>
        {
            _clock.Start();
            CompositionTarget.Rendering += OnFrame;
        };
        MouseLeftButtonDown += (_, _) => Finish();
        // The key is marked handled so it goes no further than skipping the splash.
        KeyDown += (_, e) => { e.Handled = true; Finish(); };
        // Closing by any route completes the task, so an awaiter is released even if no fade
        // started; TrySetResult ignores an already completed task.
        Closed += (_, _) => { CompositionTarget.Rendering -= OnFrame; _fadeStarted.TrySetResult(); };
    }

    internal TimeSpan? FadeStartedAt { get; private set; }

    /// <summary>Affiche le splash et rend la main dès que son fondu
    /// commence — l'interface se construit derrière pendant qu'il s'efface</summary>
    public static Task ShowAsync(bool? quick = null)
    {
        if (!Enabled)
        {
            return Task.CompletedTask;
        }

        return ShowAsync(quick, out _);
    }

    public static bool Enabled => true;

    internal static Task ShowAsync(bool? quick, out SplashWindow window)
    {
        // A null quick falls back to Motion.Reduced.
        window = new SplashWindow(quick ?? Motion.Reduced);
        window.Show();
        window.Activate();
        return window._fadeStarted.Task;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var elapsed = _clock.Elapsed.TotalSeconds;
        // Without user input, the fade starts automatically once FinishAt is reached.
        if (_fadeStart is null && elapsed >= _timeline.FinishAt)
        {
            Finish();
        }
        // Before any fade, the timeline is evaluated as if the fade will start at FinishAt.
        var fade = _fadeStart ?? _timeline.FinishAt;
        var frame = _timeline.At(elapsed, fade);
        _view.Apply(frame);
        Opacity = frame.Opacity;
        // _closing makes sure Close runs once, even if another tick arrives before the handler is
        // removed.
        if (_fadeStart is { } fadeAt && elapsed >= _timeline.CloseAt(fadeAt) && !_closing)
        {
            _closing = true;
            CompositionTarget.Rendering -= OnFrame;
            Close();
        }
    }

    /// <summary>
    /// Calling it more than once does nothing after the first call.
    /// </summary>
    private void Finish()
    {
        if (_fadeStart is not null)
        {
            return;
        }
        // Input can come before the first render; starting the clock here makes that fade start at
        // about zero seconds.
        if (!_clock.IsRunning)
        {
            _clock.Start();
        }
        _fadeStart = _clock.Elapsed.TotalSeconds;
        FadeStartedAt = _clock.Elapsed;
        _fadeStarted.TrySetResult();
    }

    /// <summary>
    /// Builds a detached view and evaluates the timeline at the given second, without a window or
    /// clock.
    /// </summary>
    internal static BitmapSource RenderFrame(double seconds, bool quick, double scale = 1)
    {
        var view = new SplashView();
        var size = new Size(SplashView.WindowWidth, SplashView.WindowHeight);
        var frame = new SplashTimeline(quick).At(seconds);
        view.Apply(frame);
        view.Opacity = frame.Opacity;
        // A detached view gets no layout pass of its own, so Measure, Arrange and UpdateLayout are
        // needed before rendering.
        view.Measure(size);
        view.Arrange(new Rect(size));
        view.UpdateLayout();
        // Scale multiplies both the pixel size and the DPI, so the layout stays at 600 by 560
        // units; with scale 2 the bitmap is 1200 by 1120 pixels at 192 DPI.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling((size.Width * scale)),
            (int)Math.Ceiling((size.Height * scale)), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(view);
        // Freezing makes the bitmap immutable, so it can be used from other threads.
        bitmap.Freeze();
        return bitmap;
    }
}
