/*
 * The first-run guide. Its DataContext is the main view model, whose download and licence status it
 * shows; each button raises one event that the main window handles, and going to recording also
 * closes the guide.
 */
using System.Windows;

namespace Ixdano.Windows;

public partial class SetupWindow : Window
{
    public event Action? PrepareRequested;
    public event Action? LicenseRequested;
    public event Action? RecordingRequested;

    public SetupWindow()
    {
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(this, resizable: false);
    }

    private void Prepare_Click(object sender, RoutedEventArgs e) => PrepareRequested?.Invoke();

    private void License_Click(object sender, RoutedEventArgs e) => LicenseRequested?.Invoke();

    private void Recording_Click(object sender, RoutedEventArgs e)
    {
        RecordingRequested?.Invoke();
        Close();
    }
}
