/*
 * Draws a layered shield whose visible layers depend on Detail, and can run an eight-second
 * looping "breathing" animation on the core opacity, the halo opacity and one gradient stop's
 * color. ApplyDetail switches each named element between Visible and Collapsed by comparing Detail
 * with Hero, Header or Compact. Changes to Animated, ReducedMotion, Detail, control visibility or
 * system parameters all go through RefreshMotionPolicy, which starts or stops the storyboard. The
 * storyboard is built on first start and reused after that, and stopping restores the resting
 * opacities and color.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolvaVia.UI.DesignSystem;

public partial class ShieldSignature : UserControl
{
    /// <summary>
    /// Animated and ReducedMotion share one callback, so a change to either re-evaluates whether
    /// the shield should animate.
    /// </summary>
    public static readonly DependencyProperty AnimatedProperty = DependencyProperty.Register(
        nameof(Animated),
        typeof(bool),
        typeof(ShieldSignature),
        new FrameworkPropertyMetadata(false, OnMotionPolicyChanged));

    public static readonly DependencyProperty ReducedMotionProperty = DependencyProperty.Register(
        nameof(ReducedMotion),
        typeof(bool),
        typeof(ShieldSignature),
        new FrameworkPropertyMetadata(false, OnMotionPolicyChanged));

    public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
        nameof(Detail),
        typeof(ShieldDetail),
        typeof(ShieldSignature),
        new FrameworkPropertyMetadata(ShieldDetail.Hero, OnDetailChanged));

    /// <summary>
    /// All three animations use this span, so their key times stay aligned; a key time of 0.5 falls
    /// at 4 s.
    /// </summary>
    private static readonly Duration BreathingCycle = new(TimeSpan.FromSeconds(8));
    /// <summary>
    /// These equal the first and last key frames of the core and halo animations, so the loop wraps
    /// and a stop lands on the same values without a visible jump.
    /// </summary>
    private const double RestingCoreOpacity = 0.66;
    private const double RestingHaloOpacity = 0.30;
    private Storyboard? _breathing;
    /// <summary>
    /// Keeps Begin from running twice and keeps Stop from being called on a storyboard that never
    /// began.
    /// </summary>
    private bool _isBreathing;

    public ShieldSignature()
    {
        InitializeComponent();
        // A dependency property's change callback does not fire for its default value, so the
        // default Detail has to be applied here.
        ApplyDetail();
    }

    public bool Animated
    {
        get => (bool)GetValue(AnimatedProperty);
        set => SetValue(AnimatedProperty, value);
    }

    public bool ReducedMotion
    {
        get => (bool)GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    public ShieldDetail Detail
    {
        get => (ShieldDetail)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    private static void OnMotionPolicyChanged(DependencyObject source, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (source is ShieldSignature shield)
        {
            shield.RefreshMotionPolicy();
        }
    }

    private static void OnDetailChanged(DependencyObject source, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (source is ShieldSignature shield)
        {
            shield.ApplyDetail();
            // Runs after ApplyDetail because ShouldBreathe also depends on Detail.
            shield.RefreshMotionPolicy();
        }
    }

    /// <summary>
    /// Elements tied to == Hero show only at Hero; elements tied to &lt;= Header or &lt;= Compact
    /// show for every Detail at or below that value in the enum's order.
    /// </summary>
    private void ApplyDetail()
    {
        var detail = Detail;
        GroundGlow.Visibility = Collapse(detail == ShieldDetail.Hero);
        FacetLayer.Visibility = Collapse(detail == ShieldDetail.Hero);
        RimSpecular.Visibility = Collapse(detail == ShieldDetail.Hero);

        OuterBloom.Visibility = Collapse(detail == ShieldDetail.Hero);
        EnergyFilament.Visibility = Collapse(detail == ShieldDetail.Hero);
        CircuitLayer.Visibility = Collapse(detail == ShieldDetail.Hero);
        DispersionLayer.Visibility = Collapse(detail == ShieldDetail.Hero);

        InnerWallLayer.Visibility = Collapse(detail <= ShieldDetail.Header);
        BevelLayer.Visibility = Collapse(detail <= ShieldDetail.Header);
        OuterHalo.Visibility = Collapse(detail <= ShieldDetail.Header);
        CorePlate.Visibility = Collapse(detail <= ShieldDetail.Header);
        InnerPlate.Visibility = Collapse(detail == ShieldDetail.Hero);
        ApertureGlow.Visibility = Collapse(detail <= ShieldDetail.Compact);
        SymbolDepth.Visibility = Collapse(detail <= ShieldDetail.Header);

        SymbolRibbonAEdge.Visibility = Collapse(detail == ShieldDetail.Hero);
        SymbolRibbonBEdge.Visibility = Collapse(detail == ShieldDetail.Hero);
        SymbolBridgeEdge.Visibility = Collapse(detail == ShieldDetail.Hero);
        SymbolChannelA.Visibility = Collapse(detail <= ShieldDetail.Compact);
        SymbolBridge.Visibility = Collapse(detail <= ShieldDetail.Compact);
    }

    private static Visibility Collapse(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // A static event keeps a reference to this control, so it must be detached in OnUnloaded.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        RefreshMotionPolicy();
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        StopBreathing();
    }

    /// <summary>
    /// ShouldBreathe requires IsVisible, so hiding the control stops the animation.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs eventArgs) => RefreshMotionPolicy();

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs eventArgs) => RefreshMotionPolicy();

    private void RefreshMotionPolicy()
    {
        if (ShouldBreathe()) StartBreathing();
        else StopBreathing();
    }

    /// <summary>
    /// Every condition must hold: Animated is set, the control is visible, Detail is at or below
    /// Header, high contrast is off, and MotionPreferences approves given ReducedMotion and the
    /// system's client-area animation setting.
    /// </summary>
    private bool ShouldBreathe() => Animated &&
        IsVisible &&
        Detail <= ShieldDetail.Header &&
        !SystemParameters.HighContrast &&
        Motion.MotionPreferences.ShouldAnimate(ReducedMotion, SystemParameters.ClientAreaAnimation);

    private void StartBreathing()
    {
        if (_isBreathing) return;
        // Built once and reused for later starts.
        _breathing ??= BuildBreathingStoryboard();
        // The true argument makes the storyboard controllable, which Stop(this) requires.
        _breathing.Begin(this, true);
        _isBreathing = true;
    }

    private void StopBreathing()
    {
        if (_isBreathing && _breathing is not null)
        {
            _breathing.Stop(this);
        }
        _isBreathing = false;
        // Resting values are written even if no animation ran, so the shield always shows its
        // resting state after a stop.
        EnergyCore.Opacity = RestingCoreOpacity;
        OuterHalo.Opacity = RestingHaloOpacity;
        // Same color as the first and last color key frames.
        CoreInnerStop.Color = Color.FromArgb(0xA0, 0x39, 0xD8, 0xFF);
    }

    private Storyboard BuildBreathingStoryboard()
    {
        var core = new DoubleAnimationUsingKeyFrames
        {
            Duration = BreathingCycle,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // With the 8 s cycle, core opacity goes from 0.66 up to 0.78 at 4 s and back to 0.66 at 8
        // s.
        core.KeyFrames.Add(Ease(RestingCoreOpacity, 0));
        core.KeyFrames.Add(Ease(0.78, 0.5));
        core.KeyFrames.Add(Ease(RestingCoreOpacity, 1));
        Storyboard.SetTarget(core, EnergyCore);
        Storyboard.SetTargetProperty(core, new PropertyPath(UIElement.OpacityProperty));

        var halo = new DoubleAnimationUsingKeyFrames
        {
            Duration = BreathingCycle,
            RepeatBehavior = RepeatBehavior.Forever
        };
        halo.KeyFrames.Add(Ease(RestingHaloOpacity, 0));
        // Halo opacity goes from 0.30 up to 0.44 at 2.56 s, down to 0.26 at 5.44 s, and back to
        // 0.30 at 8 s.
        halo.KeyFrames.Add(Ease(0.44, 0.32));
        halo.KeyFrames.Add(Ease(0.26, 0.68));
        halo.KeyFrames.Add(Ease(RestingHaloOpacity, 1));
        Storyboard.SetTarget(halo, OuterHalo);
        Storyboard.SetTargetProperty(halo, new PropertyPath(UIElement.OpacityProperty));

        var colorFlow = new ColorAnimationUsingKeyFrames
        {
            Duration = BreathingCycle,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // The color starts and ends on the same value so the repeat has no seam; the 0.58 frame
        // (4.64 s) also lowers alpha.
        colorFlow.KeyFrames.Add(Ease(0xA0, 0x39, 0xD8, 0xFF, 0));
        colorFlow.KeyFrames.Add(Ease(0xA0, 0x4B, 0x7D, 0xFF, 0.24));
        colorFlow.KeyFrames.Add(Ease(0xA0, 0x8B, 0x67, 0xF6, 0.46));
        colorFlow.KeyFrames.Add(Ease(0x92, 0xE8, 0x4F, 0xD4, 0.58));
        colorFlow.KeyFrames.Add(Ease(0xA0, 0x4B, 0x7D, 0xFF, 0.78));
        colorFlow.KeyFrames.Add(Ease(0xA0, 0x39, 0xD8, 0xFF, 1));
        Storyboard.SetTarget(colorFlow, CoreInnerStop);
        Storyboard.SetTargetProperty(colorFlow, new PropertyPath(GradientStop.ColorProperty));

        var storyboard = new Storyboard();
        storyboard.Children.Add(core);
        storyboard.Children.Add(halo);
        storyboard.Children.Add(colorFlow);
        return storyboard;
    }

    /// <summary>
    /// Progress is a fraction of the cycle from 0 to 1, not 0 to 100, and every frame eases in and
    /// out on a sine curve.
    /// </summary>
    private static EasingDoubleKeyFrame Ease(double value, double progress)
    {
        var keyFrame = new EasingDoubleKeyFrame(value, KeyTime.FromPercent(progress))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        return keyFrame;
    }

    /// <summary>
    /// The color counterpart of the double overload, with the same sine easing and the same meaning
    /// for progress.
    /// </summary>
    private static EasingColorKeyFrame Ease(byte alpha, byte red, byte green, byte blue, double progress)
    {
        var keyFrame = new EasingColorKeyFrame(Color.FromArgb(alpha, red, green, blue), KeyTime.FromPercent(progress))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        return keyFrame;
    }
}
