/*
 * Code-behind for a diagnostics window that passes button clicks to a view model, an export
 * service, a logger and an accessibility service, all injected and shared by every handler.
 * Loading the window refreshes the view model. Export asks for a path and a confirmation,
 * refreshes the report, writes it through the export service and logs the outcome. Clearing logs
 * asks for confirmation, clears, logs the action and refreshes. Feedback goes through the view
 * model's StatusMessage, and each change to it is announced for accessibility until the window
 * closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Diagnostics;

public partial class DiagnosticWindow
{
    /// <summary>
    /// The view model also becomes the DataContext, and its StatusMessage is where every handler
    /// reports results or handled errors.
    /// </summary>
    private readonly DiagnosticViewModel _viewModel;
    private readonly IDiagnosticExportService _exportService;
    private readonly IApplicationLogger _logger;
    private readonly AccessibilityService _accessibility;
    /// <summary>
    /// Re-entry guard read only by Export_Click; it is set after both dialogs are confirmed and
    /// cleared in a finally block.
    /// </summary>
    private bool _busy;

    public DiagnosticWindow(
        DiagnosticViewModel viewModel,
        IDiagnosticExportService exportService,
        IApplicationLogger logger,
        AccessibilityService accessibility)
    {
        _viewModel = viewModel;
        _exportService = exportService;
        _logger = logger;
        _accessibility = accessibility;
        // OpenLogsButton and DiagnosticStatusText are XAML elements assigned by
        // InitializeComponent, so it must run before RegisterWindow and before any announcement.
        InitializeComponent();
        DataContext = viewModel;
        // Removed again in Window_Closed.
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        Closed += Window_Closed;
        _accessibility.RegisterWindow(this, OpenLogsButton);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs eventArgs) => await RefreshAsync();

    private void OpenLogs_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Creating the folder first means the shell has something to open even before any log
            // exists; it does nothing if the folder already exists.
            Directory.CreateDirectory(_logger.LogDirectory);
            // UseShellExecute lets the shell open a folder path; without it a directory cannot be
            // started as a process.
            Process.Start(new ProcessStartInfo
            {
                FileName = _logger.LogDirectory,
                UseShellExecute = true
            });
            _viewModel.StatusMessage = "Dossier des journaux ouvert.";
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            _viewModel.StatusMessage = UiStrings.Format("Diagnostic_OpenFailedFormat", exception.GetType().Name);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs eventArgs)
    {
        // While an export is awaiting, a second click returns at once instead of opening another
        // save dialog.
        if (_busy)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Enregistrer le diagnostic local",
            Filter = "Archive ZIP (*.zip)|*.zip",
            AddExtension = true,
            DefaultExt = ".zip",
            FileName = $"SolvaVia_Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool, so both null and false are treated as a cancel.
        if (dialog.ShowDialog(this) != true)
        {
            _viewModel.StatusMessage = UiStrings.Get("Diagnostic_ExportCanceled");
            return;
        }

        // MessageBoxResult.No is the default button, so pressing Enter declines the export.
        if (MessageBox.Show(
                "Le ZIP contiendra le résumé, les informations système autorisées, les journaux rédigés, la version et un manifeste SHA-256. " +
                "Settings, identifiants, données Windows Hello, captures et fichiers utilisateur sont exclus. Aucun envoi automatique. Emplacement : " +
                dialog.FileName + "\n\nCréer ce diagnostic local ?",
                "Confirmer l’export local",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            _viewModel.StatusMessage = UiStrings.Get("Diagnostic_ExportCanceled");
            return;
        }

        _busy = true;
        try
        {
            // Refreshing just before the export makes the report match the current state rather
            // than the state when the window loaded.
            await _viewModel.RefreshAsync();
            var result = await _exportService.ExportAsync(dialog.FileName, _viewModel.Report);
            _viewModel.StatusMessage = result.Message;
            // The logged event records the level, a fixed outcome word and the report's
            // correlation id, but not the chosen file path.
            await _logger.WriteAsync(new ApplicationEvent(
                DateTimeOffset.UtcNow,
                result.IsSuccess ? ApplicationEventLevel.Information : ApplicationEventLevel.Error,
                result.IsSuccess ? "DiagnosticExportCreated" : "DiagnosticExportFailed",
                nameof(DiagnosticWindow),
                result.IsSuccess ? "CreatedLocally" : "Failed",
                null,
                _viewModel.Report.ExportCorrelationId));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _viewModel.StatusMessage = UiStrings.Format("Diagnostic_ExportFailedFormat", exception.GetType().Name);
        }
        finally
        {
            // Runs for any outcome, including exceptions the filter does not catch, so the button
            // works again afterwards.
            _busy = false;
        }
    }

    private void CopySummary_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // The clipboard can be held by another process, which surfaces as a COMException
            // caught below.
            Clipboard.SetText(_viewModel.Summary);
            _viewModel.StatusMessage = UiStrings.Get("Diagnostic_SummaryCopied");
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            _viewModel.StatusMessage = "Copie impossible (" + exception.GetType().Name + ").";
        }
    }

    private async void ClearLogs_Click(object sender, RoutedEventArgs eventArgs)
    {
        var result = MessageBox.Show(
            "Effacer uniquement les journaux SolvaVia ? Les paramètres, identifiants et données Windows Hello seront conservés.",
            "Confirmer l’effacement des journaux",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
        {
            _viewModel.StatusMessage = UiStrings.Get("Diagnostic_ClearCanceled");
            return;
        }

        try
        {
            // ClearAsync returns a count that is shown in the status message; the LogsCleared
            // event is written after the clear, so it is not removed by it.
            var deleted = await _logger.ClearAsync();
            await _logger.WriteAsync(new ApplicationEvent(
                DateTimeOffset.UtcNow,
                ApplicationEventLevel.Information,
                "LogsCleared",
                nameof(DiagnosticWindow),
                "UserConfirmed"));
            _viewModel.StatusMessage = UiStrings.Format("Diagnostic_DeletedFormat", deleted);
            // Refreshing lets the window show the emptied logs.
            await _viewModel.RefreshAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _viewModel.StatusMessage = "Effacement incomplet (" + exception.GetType().Name + ").";
        }
    }

    private void EnableDetailed_Click(object sender, RoutedEventArgs eventArgs) => _viewModel.EnableDetailedMode();

    private void DisableDetailed_Click(object sender, RoutedEventArgs eventArgs) => _viewModel.DisableDetailedMode();

    /// <summary>
    /// Used by Window_Loaded; the export and clear handlers call the view model directly inside
    /// their own try blocks.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            await _viewModel.RefreshAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _viewModel.StatusMessage = "Diagnostic partiel (" + exception.GetType().Name + ").";
        }
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
    {
        // Only StatusMessage changes are announced, through the DiagnosticStatusText element.
        if (eventArgs.PropertyName == nameof(DiagnosticViewModel.StatusMessage))
        {
            _accessibility.AnnounceStatus(DiagnosticStatusText, _viewModel.StatusMessage);
        }
    }

    private void Window_Closed(object? sender, EventArgs eventArgs)
    {
        // Unsubscribing stops a view model that outlives this window from calling into it and
        // keeping it reachable.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        Closed -= Window_Closed;
    }
}
