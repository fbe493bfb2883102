namespace Ixdano.Windows;

/// <summary>
/// View model for the main window. Most preference properties live in an immutable AppSettings
/// record, which is replaced with a "with" copy on each change instead of being mutated.
/// </summary>
internal sealed partial class MainViewModel : ObservableValue
{
}
