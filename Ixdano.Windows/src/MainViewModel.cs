/*
 * Holds all state for the main window, the caption overlay and the settings pages. Most settings
 * live in one immutable AppSettings record that is replaced with a `with` copy on each edit, while
 * a few values are kept in their own fields and merged back only by SnapshotSettings. Caption rows
 * are kept sorted by Offset, and the overlay fields always mirror the newest row. The Can* and
 * visibility flags are computed on read, so every input they depend on must raise change notices
 * for them through RefreshState or through its own setter.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Windows;

/// <summary>
/// View model for the main window. Most preference properties live in an immutable AppSettings
/// record, which is replaced with a "with" copy on each change instead of being mutated.
/// </summary>
internal sealed partial class MainViewModel : ObservableValue
{
    /// <summary>
    /// Directories, show-captions and language are copied out of the settings once and edited here,
    /// so _preferences keeps their startup values until SnapshotSettings writes them back.
    /// </summary>
    private string _modelDirectory;
    private string _transcriptDirectory;
    private DeviceChoice? _selectedDevice;
    /// <summary>
    /// Assigned in the constructor through SelectedLanguage, so it is non-null before any binding
    /// reads it.
    /// </summary>
    private LanguageChoice _selectedLanguage = null!;
    private bool _showCaptions;
    private bool _followCaptions = true;
    private bool _hasUnsavedResult;
    private bool _hasSavedTranscript;
    private RecordingPhase _phase;
    private string _status = "Choose your output, then start recording.";
    private string _errorMessage = "";
    private string _saveStatus = "Transcripts save automatically when recording stops.";
    private string _overlayPrevious = "";
    private string _overlayCurrent = "Ready when you are.";
    private string _overlayStatus = "Ready";
    /// <summary>
    /// Read by every settings-backed property and replaced as a whole on each edit; caption
    /// geometry is written into it as well.
    /// </summary>
    private AppSettings _preferences;
    private bool _isDownloading;
    private bool _hasLicense;
    private string _licenseStatus = "Checking access…";
    private string _downloadStatus = "";
    private string _historyQuery = "";
    private SavedConversation? _selectedConversation;
    private string _historyMarkdown = "Select a conversation to view its transcript.";
    private string _notesMarkdown = "Meeting notes appear here after a recording, or select a saved conversation in History.";
    private bool _analysisBusy;
    private string _analysisStatus = "";
    private bool _isClosing;
    private bool _isInitializing;
    private CompletedNotesResult? _selectedNotesResult;
    private ContextRow? _selectedContext;
    private string _contextQuery = "";
    private string _contextResults = "";
    private DeviceChoice? _selectedMicrophone;
    private string _overlayTranslation = "";
    private string _overlayTranslationStatus = "";
    private string _overlaySpeaker = "";
    private string _modelStorageStatus = "";
    private string _apiKeyStatus = "No cloud API key configured.";
    private string _trayStatus = "";

    public ObservableCollection<DeviceChoice> Devices { get; } = [];
    public ObservableCollection<CaptionRow> Captions { get; } = [];
    /// <summary>
    /// "auto" must stay first, because the constructor falls back to index 0 when the stored code
    /// is unknown.
    /// </summary>
    public IReadOnlyList<LanguageChoice> Languages { get; } =
    [
        new("auto", "Detect automatically"), new("en", "English"), new("es", "Spanish"),
        new("fr", "French"), new("de", "German"), new("it", "Italian"),
        new("pt", "Portuguese"), new("ru", "Russian"), new("ja", "Japanese"),
        new("zh", "Mandarin Chinese"), new("ko", "Korean"), new("hi", "Hindi")
    ];

    /// <summary>
    /// Drops "auto", since a translation target has to be a concrete language; a new array is built
    /// on every read.
    /// </summary>
    public IReadOnlyList<LanguageChoice> TargetLanguages =>
        Languages.Where(item => item.Code != "auto").ToArray();

    public ObservableCollection<ModelRow> Models { get; } = [];
    public ObservableCollection<DeviceChoice> MicrophoneDevices { get; } = [];
    public ObservableCollection<SavedConversation> Conversations { get; } = [];
    public ObservableCollection<ContextRow> ContextFolders { get; } = [];
    public ObservableCollection<CompletedNotesResult> CompletedNotes { get; } = [];

    public IReadOnlyList<ModelChoice> SpeechModels { get; } =
    [
        new("nemotron-accurate", "CPU efficient · 1120 ms (recommended)"),
        new("nemotron-balanced", "Balanced · 560 ms"),
        new("nemotron-fast", "Low latency · 160 ms")
    ];

    public IReadOnlyList<ModelChoice> TranslationModels { get; } =
    [
        new("notes-qwen", "Qwen 3.5 4B — Context & Glossary Aware"),
        new("translation-4b", "TranslateGemma 4B — Compact"),
        new("translation-12b", "TranslateGemma 12B — Higher Quality")
    ];

    public IReadOnlyList<EngineChoice> SpeechEngines { get; } =
    [
        new("local", "Local Nemotron"),
        new("openai", "OpenAI transcription · cloud")
    ];

    public IReadOnlyList<string> Themes { get; } = ["Dark", "Light"];

    public MainViewModel(AppSettings settings)
    {
        _preferences = settings;
        _modelDirectory = settings.ModelDirectory;
        _transcriptDirectory = settings.TranscriptDirectory;
        _showCaptions = settings.ShowCaptions;
        // A stored code that matches no entry, such as "nl", selects the first entry, "Detect
        // automatically".
        SelectedLanguage = Languages.FirstOrDefault(item => item.Code == settings.Language) ?? Languages[0];
        Conversations.CollectionChanged += (_, _) => { Changed(nameof(HasConversations)); Changed(nameof(HistoryStatus)); };
        ContextFolders.CollectionChanged += (_, _) => Changed(nameof(HasContextFolders));
    }

    public string ModelDirectory { get => _modelDirectory; set => Set(ref _modelDirectory, value); }
    public string TranscriptDirectory { get => _transcriptDirectory; set => Set(ref _transcriptDirectory, value); }
    public DeviceChoice? SelectedDevice { get => _selectedDevice; set => Set(ref _selectedDevice, value); }
    public DeviceChoice? SelectedMicrophone { get => _selectedMicrophone; set => Set(ref _selectedMicrophone, value); }
    public LanguageChoice SelectedLanguage { get => _selectedLanguage; set => Set(ref _selectedLanguage, value); }
    public bool ShowCaptions { get => _showCaptions; set => Set(ref _showCaptions, value); }
    /// <summary>The live transcript scrolls to the newest row only while this is on.</summary>
    public bool FollowCaptions { get => _followCaptions; set => Set(ref _followCaptions, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    public string SaveStatus { get => _saveStatus; set => Set(ref _saveStatus, value); }
    public string OverlayPrevious { get => _overlayPrevious; set => Set(ref _overlayPrevious, value); }
    public string OverlayCurrent { get => _overlayCurrent; set => Set(ref _overlayCurrent, value); }
    public string OverlayStatus { get => _overlayStatus; set => Set(ref _overlayStatus, value); }

    public bool HasUnsavedResult
    {
        get => _hasUnsavedResult;
        set { if (Set(ref _hasUnsavedResult, value)) RefreshState(); }
    }

    public bool HasSavedTranscript
    {
        get => _hasSavedTranscript;
        set { if (Set(ref _hasSavedTranscript, value)) RefreshState(); }
    }

    public RecordingPhase Phase
    {
        get => _phase;
        set { if (Set(ref _phase, value)) RefreshState(); }
    }

    /// <summary>
    /// Settings can change only in the Idle phase and while no download, shutdown or
    /// startup work is running.
    /// </summary>
    public bool CanConfigure => Phase == RecordingPhase.Idle
        && !IsDownloading && !IsClosing && !IsInitializing;
    /// <summary>
    /// A new recording is blocked while the previous result is still unsaved, so that result cannot
    /// be lost; without a licence it is blocked even when everything else is idle.
    /// </summary>
    public bool CanStart => CanConfigure && !HasUnsavedResult && HasLicense;
    public bool CanStop => Phase == RecordingPhase.Recording;
    public bool CanRetrySave => CanConfigure && HasUnsavedResult;
    public bool CanOpenTranscript => HasSavedTranscript;

    /// <summary>
    /// Shows the busy indicator only during the three in-between phases; Idle and Recording hide
    /// it.
    /// </summary>
    public Visibility TransitionVisibility =>
        Phase is RecordingPhase.Starting or RecordingPhase.Stopping or RecordingPhase.Saving
            ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StartVisibility => Phase == RecordingPhase.Idle ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StopVisibility => Phase == RecordingPhase.Recording ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ListeningVisibility => StopVisibility;
    public Visibility RetryVisibility => HasUnsavedResult ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyVisibility => Captions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CaptionListVisibility => Captions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TranscriptCountVisibility => CaptionListVisibility;
    /// <summary>
    /// 0 rows gives an empty label, 1 gives "1 turn" and 3 gives "3 turns".
    /// </summary>
    public string TurnCountLabel => Captions.Count == 0 ? "" : $"{Captions.Count} {(Captions.Count == 1 ? "turn" : "turns")}";

    /// <summary>
    /// A caption with a known TurnId updates that row in place; an unknown one becomes a new row
    /// placed by Offset. Late rows can arrive out of order: with offsets 1, 5, 9 already shown, a
    /// new row at 5 walks past 1 and 5, stops at 9 (index 2) and is inserted there, so equal
    /// offsets keep their arrival order.
    /// </summary>
    public void ApplyCaption(CaptionUpdate caption)
    {
        // Linear search by TurnId, so each update costs time proportional to the number of rows.
        var existing = Captions.FirstOrDefault(item => item.TurnId == caption.TurnId);
        if (existing is null)
        {
            var row = new CaptionRow(caption);
            // Fast path: most captions are newer than the last row and are simply appended.
            if (Captions.Count == 0 || Captions[^1].Offset <= caption.Offset) Captions.Add(row);
            else
            {
                int index = 0;
                while (index < Captions.Count && Captions[index].Offset <= caption.Offset) index++;
                Captions.Insert(index, row);
            }
        }
        else existing.Update(caption);
        // Runs for both new and updated rows, because an update can change the newest row's text,
        // translation or speaker.
        UpdateCaptionPresentation();
    }

    /// <summary>
    /// Both names are trimmed and compared case-sensitively. The method returns false when either
    /// name is blank, when they are equal, or when no row had the old name; rows are matched on
    /// their exact, untrimmed Speaker.
    /// </summary>
    public bool RenameSpeaker(string currentSpeaker, string newSpeaker)
    {
        string current = (currentSpeaker ?? "").Trim();
        string next = (newSpeaker ?? "").Trim();
        if (current.Length == 0 || next.Length == 0 || string.Equals(current, next, StringComparison.Ordinal))
            return false;

        bool changed = false;
        foreach (var caption in Captions)
        {
            if (!string.Equals(caption.Speaker, current, StringComparison.Ordinal)) continue;
            caption.RenameSpeaker(next);
            changed = true;
        }
        if (changed) UpdateCaptionPresentation();
        return changed;
    }

    /// <summary>
    /// Overlay fields are reset here because UpdateCaptionPresentation returns early on an empty
    /// list and would leave the old text showing.
    /// </summary>
    public void ClearCaptions()
    {
        Captions.Clear();
        OverlayPrevious = "";
        OverlayCurrent = "Waiting for speech…";
        OverlayTranslation = "";
        OverlayTranslationStatus = "";
        OverlaySpeaker = "";
        UpdateCaptionPresentation();
    }

    /// <summary>
    /// Builds the settings to persist from the current record plus the separately held fields.
    /// Directories are trimmed, a missing device gives a null id, and a null language (possible
    /// through binding despite the type) becomes "auto".
    /// </summary>
    public AppSettings SnapshotSettings() => _preferences with
    {
        ModelDirectory = ModelDirectory.Trim(),
        TranscriptDirectory = TranscriptDirectory.Trim(),
        DeviceId = SelectedDevice?.Id,
        MicrophoneDeviceId = SelectedMicrophone?.Id,
        Language = SelectedLanguage?.Code ?? "auto",
        ShowCaptions = ShowCaptions
    };

    /// <summary>
    /// Count-based properties are always notified. The overlay fields are updated only when at
    /// least one row exists.
    /// </summary>
    private void UpdateCaptionPresentation()
    {
        Changed(nameof(EmptyVisibility));
        Changed(nameof(CaptionListVisibility));
        Changed(nameof(TranscriptCountVisibility));
        Changed(nameof(TurnCountLabel));
        var latest = Captions.LastOrDefault();
        if (latest is null) return;
        OverlayCurrent = latest.Text;
        // The previous line is the newest final row other than the latest. With rows A (final), B
        // (not final) and C (latest), it shows A, so a partial turn is never shown as the previous
        // line.
        OverlayPrevious = Captions.LastOrDefault(item => item.TurnId != latest.TurnId && item.IsFinal)?.Text ?? "";
        OverlayTranslation = latest.Translation;
        OverlayTranslationStatus = latest.TranslationStatus;
        OverlaySpeaker = latest.Speaker;
    }

    /// <summary>
    /// Raises change notices for every flag derived from Phase, the download, closing and
    /// initializing flags, the licence and the save flags. A new property depending on these must
    /// be added here or it will not refresh in the UI.
    /// </summary>
    private void RefreshState()
    {
        Changed(nameof(CanConfigure));
        Changed(nameof(CanManageModels));
        Changed(nameof(CanStart));
        Changed(nameof(CanStop));
        Changed(nameof(CanRetrySave));
        Changed(nameof(CanOpenTranscript));
        Changed(nameof(TransitionVisibility));
        Changed(nameof(StartVisibility));
        Changed(nameof(StopVisibility));
        Changed(nameof(ListeningVisibility));
        Changed(nameof(RetryVisibility));
    }

    /// <summary>
    /// Each settings-backed setter builds a new record, and Preference raises the notice only when
    /// that record differs from the current one.
    /// </summary>
    public string SpeechModelId
    {
        get => _preferences.SpeechModelId;
        set => Preference(_preferences with { SpeechModelId = value });
    }

    /// <summary>
    /// The two engine radio buttons read and set SpeechEngine through the flags below, so both are
    /// notified with it.
    /// </summary>
    public string SpeechEngine
    {
        get => _preferences.SpeechEngine;
        set
        {
            Preference(_preferences with { SpeechEngine = value });
            Changed(nameof(LocalSpeechEngineSelected)); Changed(nameof(OpenAiSpeechEngineSelected));
        }
    }

    public bool LocalSpeechEngineSelected { get => SpeechEngine == "local"; set { if (value) SpeechEngine = "local"; } }
    public bool OpenAiSpeechEngineSelected { get => SpeechEngine == "openai"; set { if (value) SpeechEngine = "openai"; } }
    /// <summary>The Cloud tab's terms panel: what OpenAI transcription sends, as the recognizer does it.</summary>
    public string CloudPrivacyText => "Audio leaves this PC only while a recording runs with OpenAI Live cloud selected.";
    public string CloudPrivacyDetails =>
        "With OpenAI Live cloud selected, a recording streams the captured system audio to OpenAI's realtime " +
        "transcription service over an encrypted WebSocket, signed in with your API key, and receives the caption " +
        "text back. OpenAI's terms and data policies apply to that audio. Translation, speaker labels, meeting notes " +
        "and the context library run on this PC with either engine.";

    public bool UseCustomSpeechModel
    {
        get => _preferences.UseCustomSpeechModel;
        set => Preference(_preferences with { UseCustomSpeechModel = value });
    }

    public bool SpeakerLabels
    {
        get => _preferences.SpeakerLabels;
        set => Preference(_preferences with { SpeakerLabels = value });
    }

    public bool TranslationEnabled
    {
        get => _preferences.TranslationEnabled;
        set => Preference(_preferences with { TranslationEnabled = value });
    }

    public string TranslationModelId
    {
        get => _preferences.TranslationModelId;
        set => Preference(_preferences with { TranslationModelId = value });
    }

    public bool TranslationContextEnabled
    {
        get => _preferences.TranslationContextEnabled;
        set => Preference(_preferences with { TranslationContextEnabled = value });
    }

    public string TargetLanguage
    {
        get => _preferences.TargetLanguage;
        set => Preference(_preferences with { TargetLanguage = value });
    }

    public string CustomVocabulary
    {
        get => _preferences.CustomVocabulary;
        set => Preference(_preferences with { CustomVocabulary = value });
    }

    public bool CustomVocabularyEnabled
    {
        get => _preferences.CustomVocabularyEnabled;
        set => Preference(_preferences with { CustomVocabularyEnabled = value });
    }

    public bool CaptureMicrophone
    {
        get => _preferences.CaptureMicrophone;
        set => Preference(_preferences with { CaptureMicrophone = value });
    }

    public string LocalSpeakerName
    {
        get => _preferences.LocalSpeakerName;
        set => Preference(_preferences with { LocalSpeakerName = value });
    }

    public string LocalSpeakerLanguage
    {
        get => _preferences.LocalSpeakerLanguage;
        set => Preference(_preferences with { LocalSpeakerLanguage = value });
    }

    public bool AutoGenerateNotes
    {
        get => _preferences.AutoGenerateNotes;
        set => Preference(_preferences with { AutoGenerateNotes = value });
    }

    public bool CloseToTray
    {
        get => _preferences.CloseToTray;
        set => Preference(_preferences with { CloseToTray = value });
    }

    public bool LaunchAtSignIn
    {
        get => _preferences.LaunchAtSignIn;
        set => Preference(_preferences with { LaunchAtSignIn = value });
    }

    public bool ShowSetupOnLaunch
    {
        get => _preferences.ShowSetupOnLaunch;
        set => Preference(_preferences with { ShowSetupOnLaunch = value });
    }

    public bool HotkeyEnabled
    {
        get => _preferences.HotkeyEnabled;
        set => Preference(_preferences with { HotkeyEnabled = value });
    }

    /// <summary>
    /// The three brushes are computed from the theme, so they have to be notified as well or the
    /// overlay keeps its old colours.
    /// </summary>
    public string CaptionTheme
    {
        get => _preferences.CaptionTheme;
        set
        {
            Preference(_preferences with { CaptionTheme = value });
            Changed(nameof(CaptionBackground)); Changed(nameof(CaptionForeground)); Changed(nameof(CaptionSecondary));
        }
    }

    public double CaptionFontSize
    {
        get => _preferences.CaptionFontSize;
        // Out-of-range sizes are clamped before storing, so 60 becomes 48 and 10 becomes 16.
        set => Preference(_preferences with { CaptionFontSize = Math.Clamp(value, 16, 48) });
    }

    public double CaptionOpacity
    {
        get => _preferences.CaptionOpacity;
        // Opacity stays between 0.4 and 1.0, so the captions never fade out completely.
        set => Preference(_preferences with { CaptionOpacity = Math.Clamp(value, 0.4, 1.0) });
    }

    /// <summary>
    /// Any theme other than "Light" gets the dark colours. The dark brushes are new objects on each
    /// read.
    /// </summary>
    public Brush CaptionBackground => CaptionTheme == "Light" ? Brushes.WhiteSmoke : new SolidColorBrush(Color.FromRgb(26, 40, 37));
    public Brush CaptionForeground => CaptionTheme == "Light" ? Brushes.Black : Brushes.White;
    public Brush CaptionSecondary => CaptionTheme == "Light" ? Brushes.DarkSlateGray : new SolidColorBrush(Color.FromRgb(168, 190, 176));

    /// <summary>
    /// Part of CanStart, so it goes through RefreshState.
    /// </summary>
    public bool HasLicense
    {
        get => _hasLicense;
        set { if (Set(ref _hasLicense, value)) RefreshState(); }
    }

    public string LicenseStatus { get => _licenseStatus; set => Set(ref _licenseStatus, value); }
    /// <summary>
    /// Besides the shared flags, it also feeds CanCancelDownload, CanBeginAnalysis and the storage
    /// column's button visibilities, which RefreshState does not cover.
    /// </summary>
    public bool IsDownloading
    {
        get => _isDownloading;
        set { if (Set(ref _isDownloading, value)) { RefreshState(); Changed(nameof(CanCancelDownload)); Changed(nameof(CanBeginAnalysis)); Changed(nameof(PrepareButtonVisibility)); Changed(nameof(PreparingButtonVisibility)); Changed(nameof(CancelVisibility)); } }
    }
    public bool CanCancelDownload => IsDownloading;
    /// <summary>"Prepare selected" shows while no download runs; "Preparing…", Cancel and the progress bar while one runs.</summary>
    public Visibility PrepareButtonVisibility => IsDownloading ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PreparingButtonVisibility => IsDownloading ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CancelVisibility => PreparingButtonVisibility;
    public string DownloadStatus { get => _downloadStatus; set => Set(ref _downloadStatus, value); }
    public string ModelStorageStatus { get => _modelStorageStatus; set => Set(ref _modelStorageStatus, value); }
    public string HistoryQuery { get => _historyQuery; set => Set(ref _historyQuery, value); }
    public SavedConversation? SelectedConversation
    { get => _selectedConversation; set { if (Set(ref _selectedConversation, value)) Changed(nameof(HasSelectedConversation)); } }
    public bool HasSelectedConversation => SelectedConversation is not null;
    public bool HasConversations => Conversations.Count > 0;
    /// <summary>How many conversations the list holds, or why it holds none.</summary>
    public string HistoryStatus => HasConversations
        ? $"{Conversations.Count} saved {(Conversations.Count == 1 ? "conversation" : "conversations")}"
        : string.IsNullOrWhiteSpace(HistoryQuery) ? "No saved conversations yet." : "No saved conversations match the search.";
    public string HistoryMarkdown { get => _historyMarkdown; set => Set(ref _historyMarkdown, value); }
    public string NotesMarkdown { get => _notesMarkdown; set => Set(ref _notesMarkdown, value); }
    public CompletedNotesResult? SelectedNotesResult
    {
        get => _selectedNotesResult;
        // Choosing a result copies its markdown into the notes view. Clearing the selection leaves
        // the last notes in place.
        set { if (Set(ref _selectedNotesResult, value) && value is not null) NotesMarkdown = value.Markdown; }
    }
    public string AnalysisStatus { get => _analysisStatus; set => Set(ref _analysisStatus, value); }
    /// <summary>
    /// Busy analysis locks model management and library edits but not recording.
    /// </summary>
    public bool AnalysisBusy { get => _analysisBusy; set { if (Set(ref _analysisBusy, value)) { Changed(nameof(CanManageModels)); Changed(nameof(CanEditLibrary)); Changed(nameof(CanCancelAnalysis)); Changed(nameof(AnalysisProgressVisibility)); } } }
    public bool CanCancelAnalysis => AnalysisBusy;
    public Visibility AnalysisProgressVisibility => AnalysisBusy ? Visibility.Visible : Visibility.Collapsed;
    public bool CanManageModels => CanConfigure && !AnalysisBusy;
    /// <summary>
    /// Closing and initializing also gate library edits and analysis, so both need notices beyond
    /// RefreshState.
    /// </summary>
    public bool IsClosing { get => _isClosing; set { if (Set(ref _isClosing, value)) { RefreshState(); Changed(nameof(CanEditLibrary)); Changed(nameof(CanBeginAnalysis)); } } }
    public bool IsInitializing { get => _isInitializing; set { if (Set(ref _isInitializing, value)) { RefreshState(); Changed(nameof(CanEditLibrary)); Changed(nameof(CanBeginAnalysis)); } } }
    public bool CanEditLibrary => !AnalysisBusy && !IsClosing && !IsInitializing;
    public bool CanBeginAnalysis => !IsClosing && !IsDownloading && !IsInitializing;
    public ContextRow? SelectedContext { get => _selectedContext; set => Set(ref _selectedContext, value); }
    public bool HasContextFolders => ContextFolders.Count > 0;
    public string ContextQuery { get => _contextQuery; set => Set(ref _contextQuery, value); }
    public string ContextResults { get => _contextResults; set => Set(ref _contextResults, value); }
    public string OverlayTranslation { get => _overlayTranslation; set => Set(ref _overlayTranslation, value); }
    public string OverlayTranslationStatus { get => _overlayTranslationStatus; set => Set(ref _overlayTranslationStatus, value); }
    public string OverlaySpeaker { get => _overlaySpeaker; set => Set(ref _overlaySpeaker, value); }
    public string ApiKeyStatus { get => _apiKeyStatus; set => Set(ref _apiKeyStatus, value); }
    public string TrayStatus { get => _trayStatus; set => Set(ref _trayStatus, value); }

    /// <summary>
    /// Newest results go first. Selecting one also shows its markdown through SelectedNotesResult.
    /// </summary>
    public void AddCompletedNotes(CompletedNotesResult result, bool select)
    {
        CompletedNotes.Insert(0, result);
        if (select) SelectedNotesResult = result;
    }

    /// <summary>
    /// A translation is dropped when its row is gone or its text has changed since the request, so
    /// stale results never replace a newer one. The overlay is updated only when the row is the
    /// newest.
    /// </summary>
    public void SetCaptionTranslation(Guid turnId, string source, string translation, string status)
    {
        var caption = Captions.FirstOrDefault(item => item.TurnId == turnId);
        if (caption is null || caption.Text != source) return;
        caption.SetTranslation(translation, status);
        if (Captions.LastOrDefault() == caption)
        {
            OverlayTranslation = translation;
            OverlayTranslationStatus = status;
        }
    }

    /// <summary>
    /// Writes straight into the record without raising notices. The geometry is kept only when
    /// SnapshotSettings is later saved.
    /// </summary>
    public void SaveCaptionGeometry(CaptionWindow window)
    {
        _preferences = _preferences with
        {
            CaptionLeft = window.Left, CaptionTop = window.Top,
            CaptionWidth = window.Width, CaptionHeight = window.Height
        };
    }

    /// <summary>
    /// CallerMemberName passes the calling property's name. Record value equality skips the notice
    /// when nothing actually changed.
    /// </summary>
    private void Preference(AppSettings settings, [CallerMemberName] string? propertyName = null)
    {
        if (_preferences == settings) return;
        _preferences = settings;
        Changed(propertyName);
    }
}

/// <summary>
/// Id/display-name pairs for the model and engine pickers. The settings store the Id.
/// </summary>
internal sealed record ModelChoice(string Id, string Name);
internal sealed record EngineChoice(string Id, string Name);

/// <summary>
/// Wraps a model definition for the model list. Status, progress and readiness are updated
/// separately from the definition.
/// </summary>
internal sealed class ModelRow(ModelDefinition model) : ObservableValue
{
    public string Id => model.Id;
    public string Name => model.Name;
    public string Description => model.Description;
    /// <summary>
    /// Decimal gigabytes with up to two places, so 2_500_000_000 bytes shows as "2.5 GB download".
    /// </summary>
    public string Size => $"{model.DownloadBytes / 1_000_000_000.0:0.##} GB download";

    /// <summary>
    /// Shown until the model's local state has been checked.
    /// </summary>
    private string _status = "Checking…";
    public string Status { get => _status; set => Set(ref _status, value); }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private bool _ready;
    public bool IsReady { get => _ready; set => Set(ref _ready, value); }
}
