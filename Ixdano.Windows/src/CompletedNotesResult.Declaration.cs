namespace Ixdano.Windows;

/// <summary>
/// Holds finished notes for one recording; saving is optional, and without a store only export
/// keeps them.
/// </summary>
internal sealed partial class CompletedNotesResult : ObservableValue
{
}
