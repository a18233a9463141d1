/*
 * Binding source for a diagnostics view: collects a report through the collector, publishes it
 * with a readable summary, and switches the logger's detailed logging on for a fixed 30 minutes or
 * off. Changes are announced through PropertyChanged, and setters go through SetField so only real
 * changes notify.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Diagnostics;

public sealed class DiagnosticViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan DetailedModeDuration = TimeSpan.FromMinutes(30);
    private readonly IDiagnosticCollector _collector;
    private readonly IApplicationLogger _logger;
    private string _statusMessage = string.Empty;
    private string _summary = string.Empty;
    private DiagnosticReport? _report;

    public DiagnosticViewModel(IDiagnosticCollector collector, IApplicationLogger logger)
    {
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Throws until RefreshAsync has stored a report, so bindings must not read it before the first
    /// collection.
    /// </summary>
    public DiagnosticReport Report => _report ?? throw new InvalidOperationException("DIAGNOSTIC_NOT_COLLECTED");

    public string Summary
    {
        get => _summary;
        private set => SetField(ref _summary, value);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Awaited without ConfigureAwait(false), so the notifications that follow run back on the
        // caller's context, such as the UI thread.
        _report = await _collector.CollectAsync(cancellationToken);
        // Report has no setter, so its change is announced by hand.
        OnPropertyChanged(nameof(Report));
        Summary = _collector.CreateHumanReadableSummary(_report);
    }

    public void EnableDetailedMode()
    {
        _logger.EnableDetailedLogging(DetailedModeDuration);
        StatusMessage = UiStrings.Get("Diagnostic_DetailedEnabled");
    }

    public void DisableDetailedMode()
    {
        _logger.DisableDetailedLogging();
        StatusMessage = UiStrings.Get("Diagnostic_DetailedDisabled");
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing: enabling detailed mode twice sets the same text and sends no
        // second notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
