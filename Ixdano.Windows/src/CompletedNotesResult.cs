/*
 * Keeps one recording's generated notes as an observable result with a save or export status.
 * SaveAsync stores the notes through the baseline conversation, and MarkExported records an export
 * elsewhere. Both update the status text and raise change notifications for the dependent
 * properties. Saving is possible only with a baseline, no saved path yet, and no save in progress.
 */
using Ixdano.Intelligence;

namespace Ixdano.Windows;

/// <summary>Notes generated from a completed recording, retained as their own result.</summary>
internal sealed partial class CompletedNotesResult(
    Guid recordingIdentity, DateTimeOffset recordingStartedAt, MeetingNotes notes, SavedConversation? baseline) : ObservableValue
{
    private readonly DateTimeOffset recordingStartedAt = recordingStartedAt;
    private readonly SavedConversation? baseline = baseline;
    private bool _isSaving;
    private string? _savedPath;
    private string _status = "Notes are ready. Copy or export to keep them.";
    /// <summary>
    /// Unique per instance, so two note results for the same RecordingIdentity still differ.
    /// </summary>
    public Guid JobId { get; } = Guid.NewGuid();
    public Guid RecordingIdentity { get; } = recordingIdentity;
    /// <summary>
    /// Uses culture-dependent formats: the general date and time for the recording, and the long
    /// time for the notes.
    /// </summary>
    public string Title => $"{recordingStartedAt:g} · notes {Notes.CreatedAt:T}";
    public MeetingNotes Notes { get; } = notes;
    public string Markdown => Notes.Markdown;
    public string? SavedPath => _savedPath;
    public string Status => _status;
    /// <summary>
    /// Becomes false once any path is recorded, including one from MarkExported.
    /// </summary>
    public bool CanRetrySave => baseline is not null && _savedPath is null && !_isSaving;
    public void MarkExported(string path) { _savedPath = path; _status = $"Notes exported to {path}"; Notify(); }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The guard makes repeated calls no-ops while a save runs and after one succeeds.
        if (!CanRetrySave) return;
        _isSaving = true;
        // Notifies before awaiting, so bindings show the saving state and a disabled retry at
        // once.
        _status = "Saving completed notes…"; Notify();
        try
        {
            // The baseline is non-null here because of the guard above.
            _savedPath = await baseline!.SaveNotesAsync(Notes, cancellationToken);
            _status = $"Notes saved to {_savedPath}";
        }
        catch (Exception error) { _status = $"Notes are ready, but could not be saved: {error.Message} Retry saving or export them to another folder."; }
        finally { _isSaving = false; Notify(); }
    }

    /// <summary>
    /// Raises Changed for each property derived from the save fields, so bindings refresh all three
    /// together.
    /// </summary>
    private void Notify() { Changed(nameof(Status)); Changed(nameof(SavedPath)); Changed(nameof(CanRetrySave)); }
}
