/*
 * Once a button is set as the target on a PasswordBox, this attached behavior submits by invoking
 * that button after typing pauses. Each password change stops a per-box DispatcherTimer and
 * restarts it only when the password is long enough. When the timer ticks, the length is checked
 * again and the enabled target is clicked through its automation peer. Hiding the box stops the
 * timer, and changing or clearing the target unhooks the events and discards the old timer.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolvaVia.UI.Unlock;

/// <summary>Soumet un mot de passe complete apres une absence temporaire de saisie.</summary>
public static class PasswordAutoSubmitBehavior
{
    /// <summary>
    /// A tick fires only after 500 ms with no further password change, since every change restarts
    /// the timer.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(500);

    public static readonly DependencyProperty AutoSubmitTargetProperty =
        DependencyProperty.RegisterAttached(
            "AutoSubmitTarget",
            typeof(Button),
            typeof(PasswordAutoSubmitBehavior),
            new PropertyMetadata(null, OnAutoSubmitTargetChanged));

    /// <summary>
    /// This is private per-box storage, so each PasswordBox keeps its own debounce timer without a
    /// wrapper object.
    /// </summary>
    private static readonly DependencyProperty TimerProperty =
        DependencyProperty.RegisterAttached(
            "Timer",
            typeof(DispatcherTimer),
            typeof(PasswordAutoSubmitBehavior));

    /// <summary>
    /// Anything under eight characters counts as incomplete and is not auto-submitted.
    /// </summary>
    private static bool IsPlausibleAttempt(PasswordBox passwordBox)
    {
        using var password = passwordBox.SecurePassword;  // each read is a fresh copy
        return password.Length >= 8;
    }

    public static void SetAutoSubmitTarget(DependencyObject element, Button? value) =>
        element.SetValue(AutoSubmitTargetProperty, value);

    public static Button? GetAutoSubmitTarget(DependencyObject element) =>
        (Button?)element.GetValue(AutoSubmitTargetProperty);

    private static void OnAutoSubmitTargetChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox passwordBox)
            return;

        // Handlers are unhooked before being rehooked, so replacing one button with another does
        // not attach them twice.
        if (e.OldValue is not null)
        {
            passwordBox.PasswordChanged -= OnPasswordChanged;
            passwordBox.IsVisibleChanged -= OnIsVisibleChanged;
            if (passwordBox.GetValue(TimerProperty) is DispatcherTimer oldTimer)
            {
                oldTimer.Stop();
                passwordBox.ClearValue(TimerProperty);
            }
        }

        // A null target, or any value that is not a Button, leaves the box unhooked and without a
        // timer.
        if (e.NewValue is not Button)
            return;

        DispatcherTimer? timer = new DispatcherTimer { Interval = DebounceInterval };
        timer.Tick += (_, _) => OnTimerElapsed(passwordBox, timer);
        passwordBox.SetValue(TimerProperty, timer);
        passwordBox.PasswordChanged += OnPasswordChanged;
        passwordBox.IsVisibleChanged += OnIsVisibleChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        if (passwordBox.GetValue(TimerProperty) is not DispatcherTimer timer)
            return;

        // Stop followed by Start resets the interval, so the wait is measured from the latest
        // change.
        timer.Stop();
        if (!IsPlausibleAttempt(passwordBox))
            return;

        timer.Start();
    }

    private static void OnTimerElapsed(PasswordBox passwordBox, DispatcherTimer timer)
    {
        timer.Stop();
        if (!IsPlausibleAttempt(passwordBox))
            return;

        var target = GetAutoSubmitTarget(passwordBox);
        // The automation peer's Invoke throws for a disabled button, so IsEnabled is checked
        // first; invoking it raises the same click as a pointer press.
        if (target is not null && target.IsEnabled)
            ((IInvokeProvider)new ButtonAutomationPeer(target)).Invoke();
    }

    private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        if (!passwordBox.IsVisible
            && passwordBox.GetValue(TimerProperty) is DispatcherTimer timer)
            timer.Stop();
    }
}
