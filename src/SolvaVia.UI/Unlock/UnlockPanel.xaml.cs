/*
 * Code-behind for the unlock panel: it turns button clicks and key presses into events that a host
 * subscribes to, and hands the typed password out as a char array. Each key press is mapped to an
 * interaction key, UnlockInteractionPolicy resolves it to an action, and Enter is routed to
 * whichever authentication button holds keyboard focus. After ConfigureAccessibility supplies a
 * view model, changes to its StatusMessage are announced through the accessibility service, and
 * focus requests go through that service instead of the dispatcher. The sound service is optional
 * and is used only when the reveal shortcut makes the entry visible.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.UI.Accessibility;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvaVia.UI.Unlock;

public partial class UnlockPanel : UserControl
{
    private AccessibilityService? _accessibility;
    private UnlockViewModel? _viewModel;
    private ISoundEffectService? _soundEffectService;

    public UnlockPanel()
    {
        InitializeComponent();
    }

    public event EventHandler? UnlockRequested;
    public event EventHandler? WindowsHelloRequested;
    public event EventHandler? HardwareSecurityKeyRequested;
    public event EventHandler? RecoveryMediaRequested;
    public event EventHandler? CancelAuthenticationRequested;

    public void ConfigureSoundService(ISoundEffectService soundEffectService)
    {
        _soundEffectService = soundEffectService;
    }

    public void ConfigureAccessibility(AccessibilityService accessibility, UnlockViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(accessibility);
        ArgumentNullException.ThrowIfNull(viewModel);
        // Configuring again with the same pair returns early, so the handler is not subscribed
        // twice.
        if (ReferenceEquals(_accessibility, accessibility) &&
            ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }
        // The previous view model is unsubscribed before switching, so a replaced model no longer
        // triggers announcements on this panel.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _accessibility = accessibility;
        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// The password is copied into a new array before the box is cleared, and the caller owns that
    /// array; a second call returns an empty array.
    /// </summary>
    public char[] TakeCredential()
    {
        var credential = PasswordInput.Password.ToCharArray();
        PasswordInput.Clear();
        return credential;
    }

    public void ClearCredential()
    {
        PasswordInput.Clear();
    }

    public async Task<bool> FocusPasswordAsync(CancellationToken cancellationToken = default)
    {
        // When the view model reports the entry hidden, focus goes to PanelSurface. With no view
        // model the null result does not equal false, so the password box is chosen.
        var target = _viewModel?.IsEntryVisible == false ? PanelSurface : (FrameworkElement)PasswordInput;
        if (_accessibility is null)
        {
            // Without an accessibility service, focus is set through the dispatcher at Input
            // priority, and the result reports whether keyboard focus actually landed inside the
            // target.
            return await Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                target.Focus();
                Keyboard.Focus(target);
                return target.IsKeyboardFocusWithin;
            }, System.Windows.Threading.DispatcherPriority.Input, cancellationToken);
        }

        return await _accessibility.FocusAsync(target, cancellationToken);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(UnlockViewModel.StatusMessage))
        {
            return;
        }

        // The announcement is queued on the panel's dispatcher rather than run inline, so it reads
        // StatusMessage when the queued work runs.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_accessibility is not null && _viewModel is not null)
            {
                _accessibility.AnnounceStatus(StatusMessageText, _viewModel.StatusMessage);
            }
        });
    }

    private void OnUnlockClick(object sender, RoutedEventArgs eventArgs)
    {
        UnlockRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnWindowsHelloClick(object sender, RoutedEventArgs eventArgs)
    {
        WindowsHelloRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHardwareSecurityKeyClick(object sender, RoutedEventArgs eventArgs)
    {
        HardwareSecurityKeyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnRecoveryMediaClick(object sender, RoutedEventArgs eventArgs)
    {
        RecoveryMediaRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancelAuthenticationClick(object sender, RoutedEventArgs eventArgs)
    {
        CancelAuthenticationRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Awaits use ConfigureAwait(true), so focus calls after them continue on the UI thread.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Switch arms are tried in order, so Shift+Tab must come before plain Tab, and the reveal
        // shortcut is checked only for keys that match no arm above it.
        var interactionKey = eventArgs.Key switch
        {
            Key.Enter => UnlockInteractionKey.Enter,
            Key.Tab when Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) => UnlockInteractionKey.ShiftTab,
            Key.Tab => UnlockInteractionKey.Tab,
            Key.Escape => UnlockInteractionKey.Escape,
            _ when DiscreetRevealShortcut.Matches(eventArgs.Key, Keyboard.Modifiers) =>
                UnlockInteractionKey.ToggleDiscreetReveal,
            _ => UnlockInteractionKey.Other
        };

        switch (UnlockInteractionPolicy.Resolve(interactionKey))
        {
            case UnlockInteractionAction.Submit:
                eventArgs.Handled = true;
                // Enter activates the focused authentication button instead of unlocking. The
                // checks run in order and the first match returns; when none has focus, the unlock
                // request is raised.
                if (WindowsHelloButton.IsKeyboardFocusWithin)
                {
                    WindowsHelloRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (HardwareSecurityKeyButton.IsKeyboardFocusWithin)
                {
                    HardwareSecurityKeyRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (RecoveryMediaButton.IsKeyboardFocusWithin)
                {
                    RecoveryMediaRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (CancelAuthenticationButton.IsKeyboardFocusWithin)
                {
                    CancelAuthenticationRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                UnlockRequested?.Invoke(this, EventArgs.Empty);
                break;
            // The key is swallowed and focus returns to the entry.
            case UnlockInteractionAction.KeepOverlayOpen:
                eventArgs.Handled = true;
                await FocusPasswordAsync().ConfigureAwait(true);
                break;
            case UnlockInteractionAction.CancelAuthentication:
                eventArgs.Handled = true;
                CancelAuthenticationRequested?.Invoke(this, EventArgs.Empty);
                break;
            case UnlockInteractionAction.ToggleDiscreetReveal:
                eventArgs.Handled = true;
                // Visibility is captured before the toggle, so the sound plays only on a
                // hidden-to-visible change. With no view model, wasHidden is true but
                // IsEntryVisible reads false, so nothing happens.
                var wasHidden = !(_viewModel?.IsEntryVisible ?? false);
                _viewModel?.ToggleDiscreetReveal();
                if (_viewModel?.IsEntryVisible ?? false)
                {
                    if (wasHidden)
                    {
                        _soundEffectService?.PlayIfEnabled(SoundEffectId.AuthenticationReveal);
                    }

                    await FocusPasswordAsync().ConfigureAwait(true);
                }
                break;
        }
    }
}
