/*
 * Plays the fade-and-slide used when the unlock surface appears or disappears. A profile supplies
 * the durations and slide distance and is range-checked once, in the controller's constructor.
 * FadeInAsync and FadeOutAsync both feed AnimateAsync, which runs an opacity animation and a
 * vertical translate together and completes when the opacity animation ends. If client-area
 * animation is turned off in Windows settings, or the duration is zero, the end values are applied
 * at once.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolvaVia.UI.Unlock;

public sealed record UnlockAnimationProfile(
    TimeSpan FadeInDuration,
    TimeSpan FadeOutDuration,
    double VerticalOffset)
{
    public static UnlockAnimationProfile Default { get; } = new(
        FadeInDuration: TimeSpan.FromMilliseconds(160),
        FadeOutDuration: TimeSpan.FromMilliseconds(120),
        VerticalOffset: 8);

    /// <summary>
    /// Each duration must be from 0 to 250 ms, and the offset must be finite and from 0 to 12; the
    /// Default values of 160 ms, 120 ms and 8 pass.
    /// </summary>
    public void Validate()
    {
        if (FadeInDuration < TimeSpan.Zero || FadeInDuration > TimeSpan.FromMilliseconds(250))
            throw new ArgumentOutOfRangeException(nameof(FadeInDuration));
        if (FadeOutDuration < TimeSpan.Zero || FadeOutDuration > TimeSpan.FromMilliseconds(250))
            throw new ArgumentOutOfRangeException(nameof(FadeOutDuration));
        if (!double.IsFinite(VerticalOffset) || VerticalOffset is < 0 or > 12)
            throw new ArgumentOutOfRangeException(nameof(VerticalOffset));
    }
}

public sealed class UnlockAnimationController
{
    private readonly UnlockAnimationProfile _profile;

    /// <summary>
    /// A null profile falls back to Default, and an invalid profile throws here rather than on its
    /// first animation.
    /// </summary>
    public UnlockAnimationController(UnlockAnimationProfile? profile = null)
    {
        _profile = profile ?? UnlockAnimationProfile.Default;
        _profile.Validate();
    }

    /// <summary>
    /// With Default, opacity goes from 0 to 1 while the element slides up from 8 units below to its
    /// resting place over 160 ms.
    /// </summary>
    public Task FadeInAsync(FrameworkElement element, CancellationToken cancellationToken = default) =>
        AnimateAsync(
            element,
            fromOpacity: 0,
            toOpacity: 1,
            fromOffset: _profile.VerticalOffset,
            toOffset: 0,
            duration: _profile.FadeInDuration,
            cancellationToken);

    /// <summary>
    /// Starting from the current opacity means a fade-out begun partway through a fade-in does not
    /// jump to fully opaque first.
    /// </summary>
    public Task FadeOutAsync(FrameworkElement element, CancellationToken cancellationToken = default) =>
        AnimateAsync(
            element,
            fromOpacity: element.Opacity,
            toOpacity: 0,
            fromOffset: 0,
            toOffset: _profile.VerticalOffset,
            duration: _profile.FadeOutDuration,
            cancellationToken);

    private static async Task AnimateAsync(
        FrameworkElement element,
        double fromOpacity,
        double toOpacity,
        double fromOffset,
        double toOffset,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(element);
        cancellationToken.ThrowIfCancellationRequested();

        // An existing TranslateTransform is reused, but any other kind of render transform is
        // replaced.
        TranslateTransform transform = element.RenderTransform as TranslateTransform
            ?? new TranslateTransform();
        element.RenderTransform = transform;

        if (!SystemParameters.ClientAreaAnimation || duration == TimeSpan.Zero)
        {
            element.Opacity = toOpacity;
            transform.Y = toOffset;
            return;
        }

        element.Opacity = fromOpacity;
        transform.Y = fromOffset;

        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the Completed handler.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // FillBehavior.Stop releases the animated properties when they finish, so the end values
        // are written as local values after the await and later plain assignments take effect.
        var fade = new DoubleAnimation(fromOpacity, toOpacity, new Duration(duration))
        {
            FillBehavior = FillBehavior.Stop
        };
        var offset = new DoubleAnimation(fromOffset, toOffset, new Duration(duration))
        {
            FillBehavior = FillBehavior.Stop
        };
        // Only the opacity animation signals completion; both animations share one duration, so
        // they end together.
        fade.Completed += (_, _) => completion.TrySetResult();
        using CancellationTokenRegistration registration = cancellationToken.Register(
            () => completion.TrySetCanceled(cancellationToken));

        element.BeginAnimation(UIElement.OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
        transform.BeginAnimation(TranslateTransform.YProperty, offset, HandoffBehavior.SnapshotAndReplace);

        await completion.Task;

        // Removing the animations drops any held animated value before the end state is set
        // directly.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        element.Opacity = toOpacity;
        transform.Y = toOffset;
    }
}
