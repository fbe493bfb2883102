/*
 * The main window's bindable caption row. A CaptionRow wraps one CaptionUpdate and exposes display
 * properties derived from it. Update, RenameSpeaker and SetTranslation replace its state and raise
 * change events for the affected properties so that bindings refresh.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using Microsoft.Win32;
using Ixdano.Cloud;
using Ixdano.Core;
using Ixdano.Intelligence;
using Ixdano.Native;

namespace Ixdano.Windows;

/// <summary>
/// The row keeps its translation across caption updates; only SetTranslation replaces it.
/// </summary>
internal sealed class CaptionRow
    : ObservableValue
{
    private CaptionUpdate _caption;
    private string _translation,
        _translationStatus;

    public CaptionRow(
        CaptionUpdate caption
    )
    {
        _caption = caption;
        _translation = "";
        _translationStatus = "";
    }

    public Guid TurnId =>
        _caption.TurnId;

    public TimeSpan Offset =>
        _caption.Offset;

    public string Text =>
        _caption.Text;

    public bool IsFinal =>
        _caption.IsFinal;

    public string Speaker =>
        _caption.Speaker ?? "";

    public string LanguageLabel =>
        _caption.Language;

    /// <summary>
    /// Collapsed for a null, empty or whitespace speaker, while Speaker itself returns an empty
    /// string for null.
    /// </summary>
    public Visibility
        SpeakerVisibility => string.IsNullOrWhiteSpace(_caption.Speaker)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Hours appear only from one hour on. An offset of 1:05:03 shows 01:05:03, and one of 4:07
    /// shows 04:07.
    /// </summary>
    public string Timestamp =>
        _caption.Offset.TotalHours >= 1
            ? _caption.Offset.ToString(@"hh\:mm\:ss")
            : _caption.Offset.ToString(@"mm\:ss");

    public string DraftLabel =>
        IsFinal ? "" : "Updating";

    public string Translation =>
        _translation;

    public string TranslationStatus =>
        _translationStatus;

    public void Update(
        CaptionUpdate update
    )
    {
        // When the text changes and a translation already exists, the old translation stays
        // visible but is marked as updating. Rows without a translation get no status.
        if (_caption.Text != update.Text && _translation.Length > 0)
        {
            _translationStatus = "Updating translation…";
            Changed(nameof(TranslationStatus));
        }
        // Every derived display property is raised again, since any field of the new update may
        // differ. TurnId and Offset get no event of their own.
        _caption = update;
        Changed(nameof(Text));
        Changed(nameof(IsFinal));
        Changed(nameof(Timestamp));
        Changed(nameof(DraftLabel));
        Changed(nameof(LanguageLabel));
        Changed(nameof(Speaker));
        Changed(nameof(SpeakerVisibility));
    }

    public void RenameSpeaker(
        string newSpeaker
    )
    {
        // Replaces only the speaker in a copy of the caption, keeping its text, offset and
        // finality.
        _caption = _caption with
        {
            Speaker = newSpeaker
        };
        Changed(nameof(Speaker));
        Changed(nameof(SpeakerVisibility));
    }

    public void SetTranslation(
        string translation,
        string status
    )
    {
        // Both values are set together, so the status always belongs to the translation shown.
        _translation = translation;
        _translationStatus = status;
        Changed(nameof(Translation));
        Changed(nameof(TranslationStatus));
    }
}
