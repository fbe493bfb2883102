/*
 * Shows the licence manager's status, expiry and error text, and forwards each button to one of
 * the manager's async operations. The window subscribes to StateChanged for its lifetime and
 * redraws through UpdateState on the UI thread. Every action goes through RunAsync, which disables
 * the buttons, awaits the call and then redraws. Any thrown message is shown in place of the
 * manager's own error.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ixdano.Licensing;

namespace Ixdano.Windows;

/// <summary>Displays the licence state and its actions.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseManager _license;

    /// <summary>Creates the licence window.</summary>
    public LicenseWindow(LicenseManager license)
    {
        _license = license;
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(
            this,
            false
        );
        // Unsubscribed on Closed, so the manager stops holding and redrawing a closed window.
        _license.StateChanged += LicenseChanged;
        Closed += (_, _) =>
            _license.StateChanged -= LicenseChanged;
        UpdateState();
    }

    /// <summary>
    /// Posts the redraw to the window's dispatcher, so the event may be raised from any thread.
    /// </summary>
    private void LicenseChanged(
        object? sender,
        EventArgs e
    ) =>
        Dispatcher.InvokeAsync(UpdateState);

    /// <summary>
    /// Rebuilds all the text from the manager. ErrorText is cleared when the manager reports no
    /// error. Access and offline dates are shown in local time, and the offline date is appended on
    /// a new line.
    /// </summary>
    private void UpdateState()
    {
        StatusText.Text =
            _license.StatusMessage;
        ErrorText.Text = _license.ErrorMessage ?? "";
        ExpiryText.Text =
            _license.AccessExpiresAt is { } accessExpiresAt
            ? $"Access expires {accessExpiresAt.LocalDateTime:g}."
            : "";
        if (_license.OfflineValidUntil is { } offlineValidUntil)
        {
            ExpiryText.Text += $"\nOffline access until {offlineValidUntil.LocalDateTime:g}.";
        }
        // The whole action panel is disabled while the manager is busy. The trial button also
        // stays disabled once a trial has started.
        Actions.IsEnabled = !_license.IsBusy;
        TrialButton.IsEnabled =
            !_license.TrialStarted;
    }

    /// <summary>
    /// Catches every exception, so none escapes the async void click handlers. UpdateState runs
    /// first and would overwrite ErrorText, so the caught message is written after it.
    /// </summary>
    private async Task RunAsync(
        Func<Task> action
    )
    {
        Actions.IsEnabled = false;
        string? actionError = null;
        try { await action(); }
        catch (Exception exception)
        {
            actionError = exception.Message;
        }
        finally
        {
            UpdateState();
            if (actionError is not null)
            {
                ErrorText.Text = actionError;
            }
        }
    }

    private async void Trial_Click(
        object sender,
        RoutedEventArgs e
    ) =>
        await RunAsync(async () =>
            await _license.StartTrialAsync()
        );

    private void Privacy_RequestNavigate(
        object sender,
        System.Windows.Navigation.RequestNavigateEventArgs e
    )
    {
        // Marked handled so the Hyperlink does not try to navigate by itself. Shell execute hands
        // the address to the default browser, and any failure is shown as text instead of being
        // thrown.
        e.Handled = true;
        try
        {
            Process.Start(
                new ProcessStartInfo(@"https://ixdano.example/privacy.html")
                {
                    UseShellExecute =
                        true
                }
            );
        }
        catch
        {
            ErrorText.Text =
                "Could not open the privacy notice. Visit https://ixdano.example/privacy.html in your browser.";
        }
    }

    private async void Activate_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        // The key is read, trimmed and cleared from the box before the await, so the box is empty
        // even if activation fails.
        var key = KeyInput.Password.Trim();
        KeyInput.Clear();
        await RunAsync(async () =>
            await _license.ActivateAsync(key)
        );
    }

    private async void Refresh_Click(
        object sender,
        RoutedEventArgs e
    ) =>
        await RunAsync(() =>
            _license.RefreshAsync(true)
        );

    private async void Import_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        var dialog =
            new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import a Windows license",
                Filter =
                    "License files|*.ixdano-license;*.json;*.txt|All files|*.*"
            };
        // Cancelling the dialog returns before RunAsync, leaving the buttons and error text
        // untouched.
        if (dialog.ShowDialog(this) is not true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // Files over 4096 bytes are rejected by size before any read, and a missing file makes
            // Length throw. Both errors reach ErrorText through RunAsync. The parsed key then
            // takes the same activation path as a typed one.
            if (new FileInfo(dialog.FileName).Length > 4096)
            {
                throw new InvalidDataException("The license file is too large.");
            }
            var key = LicenseKeyImport.Parse(
                await File.ReadAllBytesAsync(dialog.FileName)
            );
            await _license.ActivateAsync(key);
        });
    }

    private async void Deactivate_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        // Asks for confirmation first, with No as the default button. Any answer but Yes leaves
        // the licence untouched.
        if (
            MessageBox.Show(
                this,
                "Release this PC's Windows license seat? Your saved transcripts and notes will remain available.",
                "Deactivate this PC",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No
            )
            != MessageBoxResult.Yes
        )
        {
            return;
        }
        await RunAsync(async () =>
            await _license.DeactivateAsync()
        );
    }
}
