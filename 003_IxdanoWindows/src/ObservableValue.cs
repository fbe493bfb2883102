using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixdano.Windows;

internal abstract class ObservableValue : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    protected void Changed([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));
    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so bindings are not refreshed
    /// for no reason.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(propertyName);
        return true;
    }
}

internal sealed record DeviceChoice(string Id, string Name);
internal sealed record LanguageChoice(string Code, string Name);

/// <summary>
/// Wraps one caption turn; a turn is replaced in place by later updates instead of being added as a
/// new row.
/// </summary>
internal sealed class CaptionRow : ObservableValue
{
    private Ixdano.Core.CaptionUpdate _caption;
    private string _translation;
    private string _translationStatus;
    public CaptionRow(Ixdano.Core.CaptionUpdate caption) { _caption = caption; _translation = ""; _translationStatus = ""; }
    public Guid TurnId => _caption.TurnId;
    public string Text => _caption.Text;
    public bool IsFinal => _caption.IsFinal;
    public string Speaker => _caption.Speaker ?? "";
    /// <summary>
    /// Hours are shown only from one hour on, for example 65 minutes reads 01:05:00 and 5 minutes
    /// reads 05:00.
    /// </summary>
    public string Timestamp => _caption.Offset.TotalHours >= 1 ? _caption.Offset.ToString(@"hh\:mm\:ss") : _caption.Offset.ToString(@"mm\:ss");
    public string DraftLabel => IsFinal ? "" : "Updating";
    public string Translation => _translation;
    public string TranslationStatus => _translationStatus;
    public void Update(Ixdano.Core.CaptionUpdate update)
    {
        // A changed text leaves the old translation visible but marks it as stale; a row with no
        // translation shows no status.
        if (_caption.Text != update.Text && _translation.Length > 0) { _translationStatus = "Updating translation…"; Changed(nameof(TranslationStatus)); }
        _caption = update; Changed(nameof(Text)); Changed(nameof(IsFinal)); Changed(nameof(Timestamp)); Changed(nameof(DraftLabel)); Changed(nameof(Speaker));
    }
    public void SetTranslation(string translation, string status) { _translation = translation; _translationStatus = status; Changed(nameof(Translation)); Changed(nameof(TranslationStatus)); }
}
