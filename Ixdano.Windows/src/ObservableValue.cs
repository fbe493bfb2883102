/*
 * Provides a base class that raises PropertyChanged only when a property's stored value actually
 * differs, plus two records that pair an identifier or code with a display name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixdano.Windows;

internal abstract class ObservableValue : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false without raising the event, so repeated assignments cause no
        // redundant notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(propertyName);
        return true;
    }
}

internal sealed record DeviceChoice(string? Id, string Name);
internal sealed record LanguageChoice(string Code, string Name);
