/*
 * Code-behind for the unlock overlay that ties a view model, an animation controller and the inner
 * panel together. Configure must run before ShowAsync, which makes the control visible, fades it
 * in and focuses the password field. HideAsync fades out, clears the typed credential and
 * collapses the control. Panel events are routed to the view model's submit and cancel methods,
 * each guarded by the matching Can flag, and the view model can ask for password focus back.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.UI.Accessibility;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvaVia.UI.Unlock;

public partial class UnlockHost : UserControl
{
    private UnlockViewModel? _viewModel;
    private UnlockAnimationController? _animationController;
    /// <summary>
    /// The first Configure sets this, so later calls know the handlers are already attached.
    /// </summary>
    private bool _isConfigured;

    public UnlockHost() => InitializeComponent();

    public bool IsPresented => Visibility == Visibility.Visible;

    public void Configure(
        UnlockViewModel viewModel,
        UnlockAnimationController animationController,
        AccessibilityService accessibility,
        ISoundEffectService? soundEffectService = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(animationController);
        ArgumentNullException.ThrowIfNull(accessibility);

        if (_isConfigured)
        {
            // With the same view model and controller the handlers are already attached, so only
            // the accessibility and sound settings are refreshed, which avoids duplicate
            // subscriptions.
            if (ReferenceEquals(_viewModel, viewModel)
                && ReferenceEquals(_animationController, animationController))
            {
                Panel.ConfigureAccessibility(accessibility, viewModel);
                Panel.ConfigureSoundService(soundEffectService);
                return;
            }

            // A different pair replaces the old one, so the existing subscriptions are removed
            // before the new ones are added below.
            Panel.UnlockRequested -= OnUnlockRequested;
            Panel.WindowsHelloRequested -= OnWindowsHelloRequested;
            Panel.HardwareSecurityKeyRequested -= OnHardwareSecurityKeyRequested;
            Panel.RecoveryMediaRequested -= OnRecoveryMediaRequested;
            Panel.CancelAuthenticationRequested -= OnCancelAuthenticationRequested;
            if (_viewModel is not null)
                _viewModel.PasswordFocusRequested -= OnPasswordFocusRequested;
        }

        _viewModel = viewModel;
        _animationController = animationController;
        DataContext = viewModel;
        Panel.ConfigureAccessibility(accessibility, viewModel);
        Panel.ConfigureSoundService(soundEffectService);
        Panel.UnlockRequested += OnUnlockRequested;
        Panel.WindowsHelloRequested += OnWindowsHelloRequested;
        Panel.HardwareSecurityKeyRequested += OnHardwareSecurityKeyRequested;
        Panel.RecoveryMediaRequested += OnRecoveryMediaRequested;
        Panel.CancelAuthenticationRequested += OnCancelAuthenticationRequested;
        viewModel.PasswordFocusRequested += OnPasswordFocusRequested;
        _isConfigured = true;
    }

    public async Task ShowAsync(CancellationToken cancellationToken = default)
    {
        UnlockAnimationController animationController = _animationController
            ?? throw new InvalidOperationException(
                "UnlockHost doit etre configure avant affichage.");

        // Calling ShowAsync while already visible skips the fade and only moves focus back to the
        // password field.
        if (!IsPresented)
        {
            Visibility = Visibility.Visible;
            await animationController.FadeInAsync(this, cancellationToken);
        }

        await Panel.FocusPasswordAsync(cancellationToken);
    }

    public async Task HideAsync(CancellationToken cancellationToken = default)
    {
        // The credential is cleared on this path too, so every HideAsync call that returns
        // normally has cleared it.
        if (!IsPresented)
        {
            Panel.ClearCredential();
            return;
        }

        // Without a configured controller, the control collapses with no fade.
        if (_animationController is not null)
            await _animationController.FadeOutAsync(this, cancellationToken);

        Panel.ClearCredential();
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Mouse capture and keyboard focus are released only when they sit on this control or inside
    /// it; input held elsewhere is left alone.
    /// </summary>
    public void ReleaseInputOwnership()
    {
        if (Mouse.Captured is DependencyObject captured
            && (ReferenceEquals(captured, this) || IsAncestorOf(captured)))
            Mouse.Capture(null);

        if (Keyboard.FocusedElement is DependencyObject focused
            && (ReferenceEquals(focused, this) || IsAncestorOf(focused)))
        {
            Keyboard.ClearFocus();
            // Clearing the logical focus in the focus scope as well keeps WPF from restoring focus
            // to an element inside this control when the scope is reactivated.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
        }
    }

    private async void OnUnlockRequested(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is not { CanSubmit: true })
            return;

        // The credential arrives as a char array so it can be zeroed in the finally block once
        // submission finishes or throws.
        char[] credential = Panel.TakeCredential();
        try
        {
            await _viewModel.SubmitAsync(credential);
        }
        finally
        {
            Array.Clear(credential);
        }
    }

    private async void OnPasswordFocusRequested(object? sender, EventArgs eventArgs)
    {
        if (IsPresented)
            await Panel.FocusPasswordAsync();
    }

    private async void OnWindowsHelloRequested(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is not { CanUseWindowsHello: true })
            return;
        await _viewModel.SubmitWindowsHelloAsync();
    }

    private async void OnHardwareSecurityKeyRequested(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is not { CanUseHardwareSecurityKey: true })
            return;
        await _viewModel.SubmitHardwareSecurityKeyAsync();
    }

    private async void OnRecoveryMediaRequested(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is not { CanUseRecoveryMedia: true })
            return;
        await _viewModel.SubmitRecoveryMediaAsync();
    }

    private void OnCancelAuthenticationRequested(object? sender, EventArgs eventArgs) =>
        _viewModel?.CancelAuthenticationAttempt();
}
