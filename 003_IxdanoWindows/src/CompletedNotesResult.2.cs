using Ixdano.Intelligence;

namespace Ixdano.Windows;

/// <summary>
/// Holds finished notes for one recording; saving is optional, and without a store only export
/// keeps them.
/// </summary>
internal sealed class CompletedNotesResult : ObservableValue
{
    private readonly DateTimeOffset _startedAt;
    private readonly SavedConversation? _store;
    private bool _isSaving;
    private string? _savedPath;
    private string _status = "Notes are ready. Copy or export to keep them.";

    public CompletedNotesResult(Guid recordingIdentity, DateTimeOffset recordingStartedAt, MeetingNotes notes, SavedConversation? baseline)
    {
        _startedAt = recordingStartedAt;
        _store = baseline;
        JobId = Guid.NewGuid();
        RecordingIdentity = recordingIdentity;
        Notes = notes;
    }

    public Guid JobId { get; }
    public Guid RecordingIdentity { get; }
    public string Title => $"{_startedAt:g} · notes {Notes.CreatedAt:T}";
    public MeetingNotes Notes { get; }
    public string Markdown => Notes.Markdown;
    public string? SavedPath => _savedPath;
    public string Status => _status;
    /// <summary>
    /// Retry is offered only with a store, no saved or exported path yet, and no save in flight;
    /// SaveAsync relies on this to avoid double saves.
    /// </summary>
    public bool CanRetrySave => _store is not null && _savedPath is null && !_isSaving;

    public void MarkExported(string path)
    {
        // Export counts as saved, which also switches off CanRetrySave.
        _savedPath = path;
        _status = "Notes exported to " + path;
        Notify();
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (!CanRetrySave) return;
        _isSaving = true;
        _status = "Saving completed notes…";
        Notify();
        try
        {
            // The store is non-null here because CanRetrySave was checked above.
            _savedPath = await _store!.SaveNotesAsync(Notes, cancellationToken);
            _status = "Notes saved to " + _savedPath;
        }
        catch (Exception error)
        {
            // Failure leaves the path null, so CanRetrySave turns true again and the user can
            // retry.
            _status = "Notes are ready, but could not be saved: " + error.Message + " Retry saving or export them to another folder.";
        }
        finally
        {
            _isSaving = false;
            Notify();
        }
    }

    /// <summary>
    /// All three properties depend on the same fields, so they are raised together after every
    /// state change.
    /// </summary>
    private void Notify()
    {
        Changed(nameof(Status));
        Changed(nameof(SavedPath));
        Changed(nameof(CanRetrySave));
    }
}
