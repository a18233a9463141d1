/*
 * Draws a glow, a halo and a fixed pool of fourteen sparkle ellipses that follow the pointer
 * across the host window. Property changes, load, unload, visibility and system-parameter changes
 * all go through RefreshPolicy, which subscribes to or unsubscribes from the host window's events
 * according to ShouldAttach. Each accepted mouse sample glides the glow and halo toward the
 * pointer. When the spawn interval has elapsed, it reuses a pool slot for a sparkle whose offset,
 * lifetime, opacity and scale come from random draws passed to CursorSparkle. Detaching or window
 * deactivation clears the sampling timestamps and fades everything out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SolvaVia.UI.Motion;

namespace SolvaVia.UI.DesignSystem;

public partial class CursorSparkleLayer : UserControl
{
    /// <summary>
    /// Enabled, ReducedMotion and Preset share OnPolicyChanged, so a change to any of them
    /// re-evaluates whether pointer tracking is attached.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.Register(
            nameof(Enabled),
            typeof(bool),
            typeof(CursorSparkleLayer),
            new FrameworkPropertyMetadata(false, OnPolicyChanged));

    public static readonly DependencyProperty ReducedMotionProperty =
        DependencyProperty.Register(
            nameof(ReducedMotion),
            typeof(bool),
            typeof(CursorSparkleLayer),
            new FrameworkPropertyMetadata(false, OnPolicyChanged));

    public static readonly DependencyProperty PresetProperty =
        DependencyProperty.Register(
            nameof(Preset),
            typeof(Core.Models.AmbientVisualPreset),
            typeof(CursorSparkleLayer),
            new FrameworkPropertyMetadata(Core.Models.AmbientVisualPreset.Light, OnPolicyChanged));

    /// <summary>
    /// The cast holds because these properties are registered with CursorSparkleLayer as their
    /// owner type.
    /// </summary>
    private static void OnPolicyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        ((CursorSparkleLayer)dependencyObject).RefreshPolicy();
    }

    private readonly System.Random _random = new();
    /// <summary>
    /// Parallel arrays: index i of _sparkleScales and _sparkleTranslates holds the transforms
    /// installed on _sparkles[i].
    /// </summary>
    private readonly Ellipse[] _sparkles;
    private readonly ScaleTransform[] _sparkleScales;
    private readonly TranslateTransform[] _sparkleTranslates;
    private Window? _host;
    private bool _pointerAttached;
    /// <summary>
    /// Starts true and is overwritten from the host's IsActive on attach; DetachPointer sets it
    /// back to true.
    /// </summary>
    private bool _hostIsActive = true;
    /// <summary>
    /// -1 is the value restored on detach and on deactivation, and it is passed as is to
    /// CursorSparkle.ShouldResample and ShouldSpawn.
    /// </summary>
    private long _lastSampleTicks = -1;
    private long _lastSpawnTicks = -1;
    /// <summary>
    /// This is only the first interval; after each spawn it is replaced by
    /// CursorSparkle.NextSpawnIntervalMilliseconds of a fresh random draw.
    /// </summary>
    private int _spawnIntervalMilliseconds = 141;
    private double _lastX;
    private double _lastY;
    /// <summary>
    /// Never reset: CursorSparkle.PoolSlot maps it to a pool slot, and ResolveBrush derives the
    /// colour from it.
    /// </summary>
    private int _spawnIndex;

    public CursorSparkleLayer()
    {
        // Must run first, because the named sparkle elements read below are only assigned once the
        // XAML has loaded.
        InitializeComponent();
        _sparkles =
        [
            SparkleZero, SparkleOne, SparkleTwo, SparkleThree, SparkleFour, SparkleFive, SparkleSix,
            SparkleSeven, SparkleEight, SparkleNine, SparkleTen, SparkleEleven, SparkleTwelve, SparkleThirteen
        ];
        _sparkleScales = new ScaleTransform[_sparkles.Length];
        _sparkleTranslates = new TranslateTransform[_sparkles.Length];

        // Scale comes before translate in each group, so scaling acts about the ellipse's own
        // origin before the translate moves it into place.
        for (var index = 0; index < _sparkles.Length; index++)
        {
            var scale = new ScaleTransform(1, 1);
            var translate = new TranslateTransform();
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(translate);
            _sparkles[index].RenderTransform = group;
            _sparkleScales[index] = scale;
            _sparkleTranslates[index] = translate;
        }
    }

    public bool Enabled
    {
        get => (bool)GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }

    public bool ReducedMotion
    {
        get => (bool)GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    public Core.Models.AmbientVisualPreset Preset
    {
        get => (Core.Models.AmbientVisualPreset)GetValue(PresetProperty);
        set => SetValue(PresetProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // The handler is removed in OnUnloaded, because a static event would otherwise keep
        // referencing this control.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        RefreshPolicy();
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        DetachPointer();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
    {
        RefreshPolicy();
    }

    private void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        RefreshPolicy();
    }

    private bool ShouldAttach()
    {
        // Every condition must hold; for example, Enabled with the Light preset still yields false
        // while Windows high contrast is on.
        return Enabled
            && IsLoaded
            && IsVisible
            && Preset != Core.Models.AmbientVisualPreset.Disabled
            && !ReducedMotion
            && !SystemParameters.HighContrast
            && SystemParameters.ClientAreaAnimation;
    }

    private bool ShouldRun()
    {
        // Attaching and running are kept apart, so a deactivated window keeps its handlers but
        // draws nothing.
        return ShouldAttach() && _hostIsActive;
    }

    private void RefreshPolicy()
    {
        // AttachPointer returns early if it is already attached, while DetachPointer always resets
        // state and fades out, even when nothing was attached.
        if (ShouldAttach())
        {
            AttachPointer();
        }
        else
        {
            DetachPointer();
        }
    }

    private void AttachPointer()
    {
        if (_pointerAttached)
        {
            return;
        }

        // When the control is not inside a window, nothing is subscribed and _pointerAttached
        // stays false, so a later refresh can try again.
        _host = Window.GetWindow(this);
        if (_host is null)
        {
            return;
        }

        // PreviewMouseMove on the window tunnels, so moves are seen over any child element,
        // including those that handle the bubbling event.
        _host.PreviewMouseMove += OnHostMouseMove;
        _host.Activated += OnHostActivated;
        _host.Deactivated += OnHostDeactivated;
        _pointerAttached = true;
        _hostIsActive = _host.IsActive;
    }

    private void DetachPointer()
    {
        if (_pointerAttached && _host is not null)
        {
            _host.PreviewMouseMove -= OnHostMouseMove;
            _host.Activated -= OnHostActivated;
            _host.Deactivated -= OnHostDeactivated;
        }

        // Clearing the host and timestamps means the next attach starts with no stale sample or
        // spawn time.
        _host = null;
        _pointerAttached = false;
        _hostIsActive = true;
        _lastSampleTicks = -1;
        _lastSpawnTicks = -1;
        FadeOut();
    }

    private void OnHostDeactivated(object? sender, EventArgs eventArgs)
    {
        // The handlers stay attached, so sparkles resume on the first mouse move after
        // reactivation.
        _hostIsActive = false;
        _lastSampleTicks = -1;
        _lastSpawnTicks = -1;
        FadeOut();
    }

    private void OnHostActivated(object? sender, EventArgs eventArgs)
    {
        // Only the flag changes here; nothing is redrawn until the next mouse move passes the
        // sampling checks.
        _hostIsActive = true;
    }

    private void OnHostMouseMove(object sender, MouseEventArgs eventArgs)
    {
        if (!_hostIsActive)
        {
            return;
        }

        // The position is taken relative to this layer, so all translate values below are in the
        // layer's coordinates.
        var position = eventArgs.GetPosition(this);
        var tick = Environment.TickCount64;

        // Throttling is checked before ShouldRun, so moves that are rejected here skip the policy
        // evaluation.
        if (!CursorSparkle.ShouldResample(
                tick,
                _lastSampleTicks,
                position.X,
                position.Y,
                _lastX,
                _lastY))
        {
            return;
        }

        // The full policy is re-checked on every accepted sample, and not only when RefreshPolicy
        // runs.
        if (!ShouldRun())
        {
            return;
        }

        // The sample is recorded only after both checks pass, so rejected moves never update the
        // throttle baseline.
        _lastSampleTicks = tick;
        _lastX = position.X;
        _lastY = position.Y;
        FollowPointer(position.X, position.Y);

        if (CursorSparkle.ShouldSpawn(tick, _lastSpawnTicks, _spawnIntervalMilliseconds))
        {
            _lastSpawnTicks = tick;
            // Re-drawing the interval after each spawn makes the spacing between sparkles vary.
            _spawnIntervalMilliseconds = CursorSparkle.NextSpawnIntervalMilliseconds(_random.NextDouble());
            Spawn(position.X, position.Y);
        }
    }

    private void FollowPointer(double x, double y)
    {
        // The glow and halo use separate glide durations, so each trails the pointer at its own
        // pace.
        AnimateTranslate(GlowTranslate, x, y, CursorSparkle.GlowGlideMilliseconds);
        AnimateTranslate(HaloTranslate, x, y, CursorSparkle.HaloGlideMilliseconds);
        AnimateOpacity(CursorGlow, CursorSparkle.GlowPeakOpacity);
        AnimateOpacity(CursorHalo, CursorSparkle.HaloPeakOpacity);
    }

    private void Spawn(double x, double y)
    {
        // The slot is reused, and SnapshotAndReplace below cuts off any animation still playing on
        // the sparkle in it.
        var slot = CursorSparkle.PoolSlot(_spawnIndex);
        var sparkle = _sparkles[slot];
        var ring = CursorSparkle.RingOffset(_random.NextDouble(), _random.NextDouble());
        var milliseconds = CursorSparkle.LifetimeMilliseconds(_random.NextDouble());
        var peakOpacity = CursorSparkle.PeakOpacity(_random.NextDouble());
        var scale = CursorSparkle.Scale(_random.NextDouble());
        // The brush and the slot both use the index before the increment, so they derive from the
        // same count.
        sparkle.Fill = ResolveBrush(_spawnIndex);
        _sparkleTranslates[slot].X = x + ring.X;
        _sparkleTranslates[slot].Y = y + ring.Y;
        _spawnIndex++;

        var duration = new Duration(TimeSpan.FromMilliseconds(milliseconds));
        var opacity = new DoubleAnimationUsingKeyFrames
        {
            Duration = duration,
            FillBehavior = FillBehavior.Stop
        };
        // Fades in to the peak over the first 22% of the lifetime, then out to zero; a 600 ms
        // lifetime, for example, peaks at 132 ms.
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
        opacity.KeyFrames.Add(new EasingDoubleKeyFrame(
            peakOpacity,
            KeyTime.FromPercent(0.22),
            new SineEase { EasingMode = EasingMode.EaseOut }));
        opacity.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.0,
            KeyTime.FromPercent(1.0),
            new SineEase { EasingMode = EasingMode.EaseIn }));
        // FillBehavior.Stop removes the animation at its end, so Opacity returns to its base value
        // instead of holding the last keyframe.
        sparkle.BeginAnimation(OpacityProperty, opacity, HandoffBehavior.SnapshotAndReplace);
        AnimateScale(ScaleTransform.ScaleXProperty, slot, scale, duration);
        AnimateScale(ScaleTransform.ScaleYProperty, slot, scale, duration);
    }

    private Brush ResolveBrush(int spawnIndex)
    {
        // The magenta accent takes precedence; otherwise the index cycles through cyan, blue and
        // violet, so a non-accent index of 4 gives 4 % 3 = 1, which is blue.
        var resource = CursorSparkle.IsMagentaAccent(spawnIndex)
            ? "SparkleMagentaBrush"
            : (spawnIndex % 3) switch
            {
                0 => "SparkleCyanBrush",
                1 => "SparkleBlueBrush",
                _ => "SparkleVioletBrush"
            };
        // FindResource throws if the key cannot be resolved from this element's resource scope.
        return (Brush)FindResource(resource);
    }

    /// <summary>
    /// The glow and halo ease out over SettleMilliseconds, while sparkles are cut at once: their
    /// animations are cleared and Opacity is set to 0, and clearing the scale animations restores
    /// the base scale of 1.
    /// </summary>
    private void FadeOut()
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(CursorSparkle.SettleMilliseconds));
        FadeElement(CursorGlow, duration);
        FadeElement(CursorHalo, duration);

        foreach (var sparkle in _sparkles)
        {
            sparkle.BeginAnimation(OpacityProperty, null);
            sparkle.Opacity = 0;
        }
        foreach (var scale in _sparkleScales)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
    }

    private static void AnimateTranslate(TranslateTransform target, double toX, double toY, int milliseconds)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(milliseconds));
        // SnapshotAndReplace starts each new glide from the current animated position, so frequent
        // samples chain into one smooth movement.
        target.BeginAnimation(TranslateTransform.XProperty, CreateEaseOut(toX, duration), HandoffBehavior.SnapshotAndReplace);
        target.BeginAnimation(TranslateTransform.YProperty, CreateEaseOut(toY, duration), HandoffBehavior.SnapshotAndReplace);
    }

    private static void AnimateOpacity(UIElement target, double opacity)
    {
        // target.Opacity reads the animated value, so once the element is near its peak, later
        // samples do not restart the 380 ms fade.
        if (Math.Abs(target.Opacity - opacity) < 0.001)
        {
            return;
        }

        target.BeginAnimation(
            UIElement.OpacityProperty,
            CreateEaseOut(opacity, new Duration(TimeSpan.FromMilliseconds(380))),
            HandoffBehavior.SnapshotAndReplace);
    }

    private static DoubleAnimation CreateEaseOut(double to, Duration duration)
    {
        var animation = new DoubleAnimation(to, duration)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        return animation;
    }

    private void AnimateScale(DependencyProperty axis, int slot, double scale, Duration duration)
    {
        // The sparkle grows from 55% to full size; for example, a scale of 1.2 animates from 0.66
        // to 1.2, then falls back to the base scale of 1 because of FillBehavior.Stop.
        var animation = new DoubleAnimation(scale * 0.55, scale, duration)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        _sparkleScales[slot].BeginAnimation(axis, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private static void FadeElement(UIElement target, Duration duration)
    {
        // Holding at 0 keeps the element hidden until a later AnimateOpacity call replaces this
        // animation.
        target.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0.0, duration)
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
    }
}
