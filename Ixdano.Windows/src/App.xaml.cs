/*
 * Starts the app: opens the main window, which loads the settings and the licence, and holds the
 * shared brushes and the visibility converters that the windows' bindings use.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ixdano.Windows;

public partial class App : Application
{
    /// <summary>Held for the app's lifetime, so a second launch finds it taken.</summary>
    private Mutex? _instance;

    /// <summary>
    /// A second launch asks the running instance to show its window and exits, so only one tray
    /// icon and one hotkey registration exist.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = new Mutex(true, @"Local\Ixdano.Windows.SingleInstance", out bool first);
        if (!first)
        {
            DesktopIntegration.ShowRunningInstance();
            Shutdown();
            return;
        }
        new MainWindow().Show();
    }
}

/// <summary>
/// Collapses the element for true and shows it otherwise.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Shows the element only for text that is not blank.
/// </summary>
public sealed class TextVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
