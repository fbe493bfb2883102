using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Ixdano.Core;
using Ixdano.Services;

namespace Ixdano.Windows;

/// <summary>
/// View model for the main window. Most preference properties live in an immutable AppSettings
/// record, which is replaced with a "with" copy on each change instead of being mutated.
/// </summary>
internal sealed class MainViewModel : ObservableValue
{
    private string _status = "Choose your output, then start recording.";
    private string _errorMessage = string.Empty;
    private string _modelDirectory;
    private string _transcriptDirectory;
    private string _saveStatus = "Transcripts save automatically when recording stops.";
    private DeviceChoice? _selectedDevice;
    private LanguageChoice? _selectedLanguage;
    private bool _showCaptions;
    private bool _hasUnsavedResult;
    private bool _hasSavedTranscript;
    private RecordingPhase _phase = RecordingPhase.Idle;
    private string _overlayPrevious = string.Empty;
    private string _overlayCurrent = "Ready when you are.";
    private string _overlayStatus = "Ready";
    private AppSettings _preferences;
    private string _licenseStatus = "Checking access…";
    private bool _hasLicense;
    private bool _isDownloading;
    private string _downloadStatus = string.Empty;
    private string _historyQuery = string.Empty;
    private SavedConversation? _selectedConversation;
    private string _historyMarkdown = "Select a conversation to view its transcript.";
    private string _notesMarkdown = "Meeting notes appear here after a recording, or select a saved conversation in History.";
    private string _analysisStatus = string.Empty;
    private bool _analysisBusy;
    private bool _isClosing;
    private bool _isInitializing;
    private CompletedNotesResult? _selectedNotesResult;
    private ContextRow? _selectedContext;
    private string _contextQuery = string.Empty;
    private string _contextResults = string.Empty;
    private string _overlayTranslation = string.Empty;
    private string _overlayTranslationStatus = string.Empty;
    private string _overlaySpeaker = string.Empty;
    private string _modelStorageStatus = string.Empty;
    private string _apiKeyStatus = "No cloud API key configured.";

    public ObservableCollection<DeviceChoice> Devices { get; } = [];
    public ObservableCollection<CaptionRow> Captions { get; } = [];
    public ObservableCollection<ModelRow> Models { get; } = [];
    public ObservableCollection<SavedConversation> Conversations { get; } = [];
    public ObservableCollection<ContextRow> ContextFolders { get; } = [];
    public ObservableCollection<CompletedNotesResult> CompletedNotes { get; } = [];
    public IReadOnlyList<LanguageChoice> Languages { get; } =
    [
        new("auto", "Detect automatically"), new("en", "English"), new("es", "Spanish"), new("fr", "French"), new("de", "German"),
        new("it", "Italian"), new("pt", "Portuguese"), new("ru", "Russian"), new("ja", "Japanese"), new("zh", "Mandarin Chinese"),
        new("ko", "Korean"), new("hi", "Hindi")
    ];
    public IReadOnlyList<ModelChoice> SpeechModels { get; } = [new("nemotron-accurate", "CPU efficient · 1120 ms (recommended)"), new("nemotron-balanced", "Balanced · 560 ms"), new("nemotron-fast", "Low latency · 160 ms")];
    public IReadOnlyList<ModelChoice> TranslationModels { get; } = [new("translation-4b", "TranslateGemma 4B"), new("translation-12b", "TranslateGemma 12B")];
    public IReadOnlyList<EngineChoice> SpeechEngines { get; } = [new("local", "Local Nemotron"), new("openai", "OpenAI transcription · cloud")];
    public IReadOnlyList<string> Themes { get; } = ["Dark", "Light"];
    /// <summary>
    /// Only the directories, caption visibility and language are copied into their own fields.
    /// Every other setting is read straight from _preferences, so SnapshotSettings must merge both
    /// sources.
    /// </summary>
    public MainViewModel(AppSettings settings)
    {
        _preferences = settings;
        _modelDirectory = settings.ModelDirectory;
        _transcriptDirectory = settings.TranscriptDirectory;
        _showCaptions = settings.ShowCaptions;
        // An unknown or removed language code in saved settings falls back to Languages[0], which
        // is "auto". This means the selector is never left empty after construction.
        SelectedLanguage = Languages.FirstOrDefault(item => item.Code == settings.Language) ?? Languages[0];
    }

    public string ModelDirectory { get => _modelDirectory; set => Set(ref _modelDirectory, value); }
    public string TranscriptDirectory { get => _transcriptDirectory; set => Set(ref _transcriptDirectory, value); }
    public DeviceChoice? SelectedDevice { get => _selectedDevice; set => Set(ref _selectedDevice, value); }
    public LanguageChoice? SelectedLanguage { get => _selectedLanguage; set => Set(ref _selectedLanguage, value); }
    public bool ShowCaptions { get => _showCaptions; set => Set(ref _showCaptions, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    public string SaveStatus { get => _saveStatus; set => Set(ref _saveStatus, value); }
    public string OverlayPrevious { get => _overlayPrevious; set => Set(ref _overlayPrevious, value); }
    public string OverlayCurrent { get => _overlayCurrent; set => Set(ref _overlayCurrent, value); }
    public string OverlayStatus { get => _overlayStatus; set => Set(ref _overlayStatus, value); }

    /// <summary>
    /// These setters call RefreshState only when the value actually changed. This is because every
    /// Can* property and TransitionVisibility is derived from them and has no backing field to
    /// notify on its own.
    /// </summary>
    public bool HasUnsavedResult { get => _hasUnsavedResult; set { if (Set(ref _hasUnsavedResult, value)) RefreshState(); } }
    public bool HasSavedTranscript { get => _hasSavedTranscript; set { if (Set(ref _hasSavedTranscript, value)) RefreshState(); } }
    public RecordingPhase Phase { get => _phase; set { if (Set(ref _phase, value)) RefreshState(); } }

    public bool CanConfigure => Phase == RecordingPhase.Idle && !IsDownloading && !IsClosing && !IsInitializing;
    /// <summary>
    /// Starting is blocked while a previous result is still unsaved. That result has to be saved
    /// through CanRetrySave first, so a new recording cannot begin until it is.
    /// </summary>
    public bool CanStart => CanConfigure && !HasUnsavedResult && HasLicense;
    public bool CanStop => Phase == RecordingPhase.Recording;
    public bool CanRetrySave => CanConfigure && HasUnsavedResult;
    public bool CanOpenTranscript => HasSavedTranscript;
    /// <summary>
    /// The transition indicator shows during Starting, Stopping and Saving, and not during Idle or
    /// Recording.
    /// </summary>
    public Visibility TransitionVisibility => Phase is RecordingPhase.Starting or RecordingPhase.Stopping or RecordingPhase.Saving ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EmptyVisibility => Captions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string TurnCountLabel => Captions.Count == 0 ? string.Empty : $"{Captions.Count} {(Captions.Count == 1 ? "turn" : "turns")}";

    /// <summary>
    /// Captions are keyed by TurnId. A repeated update for the same turn rewrites its row in place,
    /// and a new TurnId appends a row. Rows are never reordered here.
    /// </summary>
    public void ApplyCaption(CaptionUpdate caption)
    {
        CaptionRow? row = Captions.FirstOrDefault(item => item.TurnId == caption.TurnId);
        if (row is not null)
        {
            row.Update(caption);
        }
        else
        {
            Captions.Add(new(caption));
        }
        UpdateCaptionPresentation();
    }

    public void ClearCaptions()
    {
        Captions.Clear();
        OverlayPrevious = string.Empty;
        OverlayCurrent = "Waiting for speech…";
        OverlayTranslation = string.Empty;
        OverlayTranslationStatus = string.Empty;
        OverlaySpeaker = string.Empty;
        UpdateCaptionPresentation();
    }

    /// <summary>
    /// Directory paths are trimmed only in the snapshot, so the text box keeps whatever the user
    /// typed. A missing language selection is saved as "auto".
    /// </summary>
    public AppSettings SnapshotSettings() => _preferences with
    {
        ModelDirectory = ModelDirectory.Trim(),
        TranscriptDirectory = TranscriptDirectory.Trim(),
        DeviceId = SelectedDevice?.Id,
        Language = SelectedLanguage?.Code ?? "auto",
        ShowCaptions = ShowCaptions
    };

    /// <summary>
    /// The empty-state and turn-count labels are computed from Captions.Count, so they are
    /// re-raised on every change. When Captions is empty the overlay fields are left as the caller
    /// set them; ClearCaptions relies on this to keep "Waiting for speech…".
    /// </summary>
    private void UpdateCaptionPresentation()
    {
        Changed(nameof(EmptyVisibility));
        Changed(nameof(TurnCountLabel));
        CaptionRow? latest = Captions.LastOrDefault();
        if (latest is null) return;
        OverlayCurrent = latest.Text;
        // The previous line is the most recent final caption from a different turn. An unfinished
        // earlier turn is skipped, so the overlay shows the last stable sentence.
        OverlayPrevious = Captions.LastOrDefault(item => item.TurnId != latest.TurnId && item.IsFinal)?.Text ?? string.Empty;
        OverlayTranslation = latest.Translation;
        OverlayTranslationStatus = latest.TranslationStatus;
        OverlaySpeaker = latest.Speaker;
    }

    /// <summary>
    /// CanManageModels is included because it depends on CanConfigure, even though it also has its
    /// own trigger in AnalysisBusy.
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
    }

    /// <summary>
    /// "auto" is a detection mode, not a language text can be translated into, so it is excluded as
    /// a translation target.
    /// </summary>
    public IReadOnlyList<LanguageChoice> TargetLanguages => Languages.Where(item => item.Code != "auto").ToArray();
    public string SpeechModelId
    {
        get => _preferences.SpeechModelId;
        set => Preference(_preferences with { SpeechModelId = value });
    }
    public string SpeechEngine
    {
        get => _preferences.SpeechEngine;
        set => Preference(_preferences with { SpeechEngine = value });
    }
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
    public string TargetLanguage
    {
        get => _preferences.TargetLanguage;
        set => Preference(_preferences with { TargetLanguage = value });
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
    public string CaptionTheme
    {
        get => _preferences.CaptionTheme;
        // Changing the theme must also re-raise the three brushes, since they are computed from
        // CaptionTheme and would otherwise keep the old colours.
        set { Preference(_preferences with { CaptionTheme = value }); Changed(nameof(CaptionBackground)); Changed(nameof(CaptionForeground)); Changed(nameof(CaptionSecondary)); }
    }
    /// <summary>
    /// The font size is stored clamped to 16–48 and the opacity to 0.4–1. For example, setting 60
    /// stores 48, and setting 0.1 stores 0.4. Because the clamped value equals the old one at a
    /// limit, Preference may raise no change notification.
    /// </summary>
    public double CaptionFontSize { get => _preferences.CaptionFontSize; set => Preference(_preferences with { CaptionFontSize = Math.Clamp(value, 16, 48) }); }
    public double CaptionOpacity { get => _preferences.CaptionOpacity; set => Preference(_preferences with { CaptionOpacity = Math.Clamp(value, 0.4, 1) }); }
    public System.Windows.Media.Brush CaptionBackground => CaptionTheme == "Light" ? System.Windows.Media.Brushes.WhiteSmoke : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 40, 37));
    public System.Windows.Media.Brush CaptionForeground => CaptionTheme == "Light" ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
    public System.Windows.Media.Brush CaptionSecondary => CaptionTheme == "Light" ? System.Windows.Media.Brushes.DarkSlateGray : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(168, 190, 176));

    public bool HasLicense { get => _hasLicense; set { if (Set(ref _hasLicense, value)) RefreshState(); } }
    public string LicenseStatus { get => _licenseStatus; set => Set(ref _licenseStatus, value); }
    public bool IsDownloading
    {
        get => _isDownloading;
        // Downloading affects CanConfigure, the cancel button and starting analysis, so each
        // dependent property is raised here.
        set { if (Set(ref _isDownloading, value)) { RefreshState(); Changed(nameof(CanCancelDownload)); Changed(nameof(CanBeginAnalysis)); } }
    }
    public bool CanCancelDownload => IsDownloading;
    public string DownloadStatus { get => _downloadStatus; set => Set(ref _downloadStatus, value); }
    public string ModelStorageStatus { get => _modelStorageStatus; set => Set(ref _modelStorageStatus, value); }
    public string HistoryQuery { get => _historyQuery; set => Set(ref _historyQuery, value); }
    public SavedConversation? SelectedConversation { get => _selectedConversation; set => Set(ref _selectedConversation, value); }
    public string HistoryMarkdown { get => _historyMarkdown; set => Set(ref _historyMarkdown, value); }
    public string NotesMarkdown { get => _notesMarkdown; set => Set(ref _notesMarkdown, value); }
    public CompletedNotesResult? SelectedNotesResult
    {
        get => _selectedNotesResult;
        // Setting the selection to null leaves the last notes text visible instead of clearing it.
        set { if (Set(ref _selectedNotesResult, value) && value is not null) NotesMarkdown = value.Markdown; }
    }
    public string AnalysisStatus { get => _analysisStatus; set => Set(ref _analysisStatus, value); }
    public bool AnalysisBusy
    {
        get => _analysisBusy;
        set { if (Set(ref _analysisBusy, value)) { Changed(nameof(CanManageModels)); Changed(nameof(CanEditLibrary)); } }
    }
    public bool CanManageModels => CanConfigure && !AnalysisBusy;
    public bool IsClosing
    {
        get => _isClosing;
        // IsClosing and IsInitializing feed both the RefreshState group and the library and
        // analysis gates, so both sets are re-raised.
        set { if (Set(ref _isClosing, value)) { RefreshState(); Changed(nameof(CanEditLibrary)); Changed(nameof(CanBeginAnalysis)); } }
    }
    public bool IsInitializing
    {
        get => _isInitializing;
        set { if (Set(ref _isInitializing, value)) { RefreshState(); Changed(nameof(CanEditLibrary)); Changed(nameof(CanBeginAnalysis)); } }
    }
    public bool CanEditLibrary => !AnalysisBusy && !IsClosing && !IsInitializing;
    public bool CanBeginAnalysis => !IsClosing && !IsDownloading && !IsInitializing;
    public ContextRow? SelectedContext { get => _selectedContext; set => Set(ref _selectedContext, value); }
    public string ContextQuery { get => _contextQuery; set => Set(ref _contextQuery, value); }
    public string ContextResults { get => _contextResults; set => Set(ref _contextResults, value); }
    public string OverlayTranslation { get => _overlayTranslation; set => Set(ref _overlayTranslation, value); }
    public string OverlayTranslationStatus { get => _overlayTranslationStatus; set => Set(ref _overlayTranslationStatus, value); }
    public string OverlaySpeaker { get => _overlaySpeaker; set => Set(ref _overlaySpeaker, value); }
    public string ApiKeyStatus { get => _apiKeyStatus; set => Set(ref _apiKeyStatus, value); }

    public void AddCompletedNotes(CompletedNotesResult result, bool select)
    {
        // The newest notes are inserted at index 0, so the list runs from newest to oldest.
        CompletedNotes.Insert(0, result);
        if (select) SelectedNotesResult = result;
    }

    /// <summary>
    /// A translation arrives for the source text it was requested for. If the turn's text has
    /// changed since then, or the row is gone, the result is dropped so a stale translation is
    /// never attached.
    /// </summary>
    public void SetCaptionTranslation(Guid turnId, string source, string translation, string status)
    {
        CaptionRow? row = Captions.FirstOrDefault(item => item.TurnId == turnId);
        if (row is null || row.Text != source) return;
        row.SetTranslation(translation, status);
        // The overlay mirrors only the latest caption. Translations for older rows update just the
        // row.
        if (ReferenceEquals(Captions.LastOrDefault(), row))
        {
            OverlayTranslation = translation;
            OverlayTranslationStatus = status;
        }
    }

    /// <summary>
    /// Window geometry replaces _preferences directly, without a change notification, because no
    /// bound property depends on it. It persists only through a later SnapshotSettings.
    /// </summary>
    public void SaveCaptionGeometry(CaptionWindow window) => _preferences = _preferences with
    {
        CaptionLeft = window.Left,
        CaptionTop = window.Top,
        CaptionWidth = window.Width,
        CaptionHeight = window.Height
    };

    /// <summary>
    /// propertyName is filled in by the calling property through CallerMemberName. Record equality
    /// skips the notification when nothing actually changed.
    /// </summary>
    private void Preference(AppSettings settings, [CallerMemberName] string? propertyName = null)
    {
        if (_preferences == settings) return;
        _preferences = settings;
        Changed(propertyName);
    }
}

internal sealed record ModelChoice(string Id, string Name);
internal sealed record EngineChoice(string Id, string Name);

internal sealed class ModelRow(ModelDefinition model) : ObservableValue
{
    public string Id => model.Id;
    public string Name => model.Name;
    public string Description => model.Description;
    /// <summary>
    /// Uses decimal gigabytes (10^9 bytes), rounded to two places. For example, 1_234_567_890 bytes
    /// is shown as "1.23 GB download".
    /// </summary>
    public string Size => $"{model.DownloadBytes / 1_000_000_000d:0.##} GB download";
    private string _status = "Checking…";
    public string Status { get => _status; set => Set(ref _status, value); }
    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    private bool _ready;
    public bool IsReady { get => _ready; set => Set(ref _ready, value); }
}

internal sealed class ContextRow(Guid id, string name, string folder, bool enabled, string status) : ObservableValue
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public string Folder { get; } = folder;
    /// <summary>
    /// IsEnabled is settable but raises no change notification, unlike the other row state.
    /// </summary>
    public bool IsEnabled { get; set; } = enabled;
    public string Status { get; } = status;
}
