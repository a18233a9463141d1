using System.Windows.Threading;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Pairing;

/// <summary>
/// Marshals the owner approval window to the UI thread and completes the returned task
/// with the owner's decision once the dialog closes.
/// </summary>
public sealed class WpfOwnerApprovalPrompt : IOwnerApprovalPrompt
{
    private readonly Dispatcher _dispatcher;
    private readonly AccessibilityService _accessibility;

    public WpfOwnerApprovalPrompt(Dispatcher dispatcher, AccessibilityService accessibility)
    {
        _dispatcher = dispatcher;
        _accessibility = accessibility;
    }

    // Each approval gets its own view-model, so a previous decision's flags never
    // bleed into the next prompt.
    public Task<OwnerApprovalDecision> RequestApprovalAsync(PairingApprovalRequest request, CancellationToken cancellationToken)
    {
        // Keeps the caller's continuation from running inline on the UI thread inside this
        // dispatcher callback.
        var tcs = new TaskCompletionSource<OwnerApprovalDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.BeginInvoke(new Action(() =>
        {
            var viewModel = new OwnerApprovalViewModel(request);
            var window = new OwnerApprovalWindow(viewModel, _accessibility);
            // Cancellation closes the open dialog through its dispatcher, and the decision is
            // still built from the view-model. Disposing the registration after ShowDialog makes
            // later cancellation do nothing.
            using var registration = cancellationToken.Register(() =>
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (window.IsLoaded) window.Close();
                })));
            window.ShowDialog();
            tcs.TrySetResult(viewModel.BuildDecision());
        }));
        return tcs.Task;
    }
}
