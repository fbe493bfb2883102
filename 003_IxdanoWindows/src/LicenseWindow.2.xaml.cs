using System.Windows;
using Microsoft.Win32;
using System.IO;
using Ixdano.Licensing;

namespace Ixdano.Windows;

public partial class LicenseWindow : Window
{
    private readonly LicenseManager _license;

    public LicenseWindow(LicenseManager license)
    {
        _license = license;
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(this, resizable: false);
        _license.StateChanged += LicenseChanged;
        // Unsubscribe on close so the license manager does not keep a closed window alive.
        Closed += (_, _) => _license.StateChanged -= LicenseChanged;
        UpdateState();
    }

    /// <summary>
    /// StateChanged may be raised off the UI thread, so the update is marshalled to the dispatcher.
    /// </summary>
    private void LicenseChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(UpdateState);

    private void UpdateState()
    {
        StatusText.Text = _license.StatusMessage;
        ErrorText.Text = _license.ErrorMessage ?? "";
        ExpiryText.Text = _license.AccessExpiresAt is { } expiry ? $"Access expires {expiry.LocalDateTime:g}." : "";
        if (_license.OfflineValidUntil is { } offline) ExpiryText.Text += $"\nOffline access until {offline.LocalDateTime:g}.";
        Actions.IsEnabled = !_license.IsBusy;
        TrialButton.IsEnabled = !_license.TrialStarted;
    }

    /// <summary>
    /// Disables the actions while an operation runs; any exception becomes the error text instead
    /// of escaping an async void handler.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        Actions.IsEnabled = false;
        string? actionError = null;
        try { await action(); }
        catch (Exception error) { actionError = error.Message; }
        finally
        {
            UpdateState();
            // Set after UpdateState so the manager's own error message does not overwrite the
            // failure.
            if (actionError is not null) ErrorText.Text = actionError;
        }
    }

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _license.StartTrialAsync());
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyInput.Password.Trim();
        // The box is cleared before activation starts, so the key does not stay on screen whether
        // or not it succeeds.
        KeyInput.Clear();
        await RunAsync(() => _license.ActivateAsync(key));
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(() => _license.RefreshAsync(true));

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Import a Windows license", Filter = "License files|*.ixdano-license;*.json;*.txt|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            var info = new FileInfo(dialog.FileName);
            // The size is checked before reading so a large file is never loaded into memory
            // whole.
            if (info.Length > 4096) throw new InvalidDataException("The license file is too large.");
            var key = LicenseKeyImport.Parse(await File.ReadAllBytesAsync(dialog.FileName));
            await _license.ActivateAsync(key);
        });
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Release this PC's Windows license seat? Your saved transcripts and notes will remain available.", "Deactivate this PC", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(() => _license.DeactivateAsync());
    }
}
