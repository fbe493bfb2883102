/*
 * Drives the main window of a desktop app that captures system audio, turns it into live captions,
 * and saves transcripts and meeting notes. A recording moves through StartRecordingAsync, then
 * QueueCaption for each caption, then one shared FinalizeSessionAsync run, then SaveResultAsync,
 * and it can end by queuing automatic notes. Notes generation, retried note saves and folder
 * indexing all go through RunAnalysisAsync, which lets one action run at a time behind a
 * semaphore. Model downloads, history, device lists and settings are refreshed from the same
 * window, and setting saves and history searches wait for a short pause in changes. Window_Closing
 * awaits any startup, transition and finalization work still running, asks the user about unsaved
 * or unfinished work, and then cancels and disposes everything in order.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixdano.Cloud;
using Ixdano.Core;
using Ixdano.Intelligence;
using Ixdano.Licensing;
using Ixdano.Native;
using Ixdano.Services;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using LicenseManager = Ixdano.Licensing.LicenseManager;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using SavedConversation = Ixdano.Intelligence.SavedConversation;
using Separator = System.Windows.Controls.Separator;

namespace Ixdano.Windows;

public partial class MainWindow : Window
{
    private readonly WindowsCredentialStore _credentials;
    /// <summary>
    /// The recovery snapshot write that is in flight. Checkpoint starts no new snapshot until this
    /// task completes, and finalization awaits it before writing the final snapshot, so two writes
    /// to the recovery store never overlap from here.
    /// </summary>
    private Task _checkpointTask = Task.CompletedTask;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Has one slot, so only one analysis action runs at a time and later ones wait in
    /// RunAnalysisCoreAsync. Shutdown takes the slot and gives it back to confirm that nothing
    /// still holds it.
    /// </summary>
    private readonly SemaphoreSlim _analysisGate = new(1, 1);
    /// <summary>
    /// Is canceled only in Window_Closing. Each analysis links its own token to this one, and
    /// context searches started by SnapshotContext use it directly, so shutdown stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _analysisLifetime = new();
    /// <summary>
    /// Tasks from RunAnalysisAsync. Finished tasks are removed each time a new one is added, and
    /// Window_Closing both checks and awaits what remains.
    /// </summary>
    private readonly List<Task> _analysisTasks = [];
    /// <summary>
    /// Is set only while PrepareModelsAsync runs, and is disposed and cleared when that run ends.
    /// The cancel button and shutdown cancel through it.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Is set by CreateSessionAsync when speaker labels are on. IdentifySpeakersAsync clears it
    /// after taking it, so its samples are used once.
    /// </summary>
    private SpeakerAudioSource? _speakerAudio;
    /// <summary>
    /// The linked token source of the analysis that currently holds the gate. The Cancel button
    /// cancels only that action, and actions still queued go on running.
    /// </summary>
    private CancellationTokenSource? _analysisCancellation;
    private Task _downloadTask = Task.CompletedTask;
    /// <summary>
    /// Debounces saving: every matching property change restarts the timer, so a burst of changes
    /// leads to one save 500 ms after the last of them.
    /// </summary>
    private readonly DispatcherTimer _preferencesTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Debounces history searches: each edit to the query restarts this 300 ms wait before the
    /// transcript list is refreshed.
    /// </summary>
    private readonly DispatcherTimer _historySearchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Identifies the newest download run. Progress callbacks from an older run compare against it
    /// and drop their update.
    /// </summary>
    private Guid _downloadIdentity = Guid.Empty;
    /// <summary>
    /// The source of the latest history refresh. A new refresh cancels it, so results from a slower
    /// earlier query are thrown away.
    /// </summary>
    private CancellationTokenSource? _historyCancellation;
    private Task _startupTask = Task.CompletedTask;
    private readonly RecoveryStore _recovery;
    /// <summary>
    /// Starts at MinValue, so the first caption of a session always passes the five-second throttle
    /// in Checkpoint.
    /// </summary>
    private DateTimeOffset _lastCheckpoint = DateTimeOffset.MinValue;
    /// <summary>
    /// The device id read from settings at construction. Startup passes it as the preferred device
    /// when the output list is first filled.
    /// </summary>
    private readonly string? _rememberedDeviceId;
    private readonly CaptionWindow _captionWindow;
    private readonly ModelManager _models;
    private readonly LicenseManager _license;
    private readonly string _stateDirectory;
    /// <summary>
    /// When supplied, CreateSessionAsync calls it in place of building the recognizer and audio
    /// source itself.
    /// </summary>
    private readonly Func<AppSettings, Task<RecordingSession>>? _sessionFactory;
    private DesktopIntegration? _desktop;
    private SetupWindow? _setupWindow;
    private LicenseWindow? _licenseWindow;
    private LlamaServerRuntime? _notesRuntime;
    private MeetingNotesService? _notesService;
    private ContextLibrary? _contextLibrary;
    private LlamaServerRuntime? _translationRuntime;
    private CaptionTranslationQueue? _translationQueue;
    /// <summary>
    /// The last start, stop or retry-save task, stored by the click and tray handlers so
    /// Window_Closing can await it before it finalizes.
    /// </summary>
    private Task _transitionTask = Task.CompletedTask;
    private RecordingSession? _session;
    /// <summary>
    /// A finalized result that has not yet been written to disk. SaveResultAsync clears it only
    /// after a save succeeds, and closing warns while it is set.
    /// </summary>
    private RecordingResult? _unsavedResult;
    /// <summary>
    /// The most recent finalized recording. It stays available for the Current notes action after
    /// it is saved, and is cleared when a new recording starts.
    /// </summary>
    private RecordingResult? _lastRecordingResult;
    /// <summary>
    /// A new id for each recording. Notes carry it, so automatic notes that finish after another
    /// recording has started are not made the selected result.
    /// </summary>
    private Guid _recordingIdentity;
    /// <summary>
    /// The AutoGenerateNotes value captured at start, so changing the setting during a recording
    /// does not change what happens when it finishes.
    /// </summary>
    private bool _recordingAutoNotes;
    /// <summary>
    /// Makes finalization happen once: the Stop button, the tray toggle, the completion observer, a
    /// failed start and shutdown all await the same task. StartRecordingAsync resets it to null.
    /// </summary>
    private Task? _finalizationTask;
    private string? _savedPath;
    /// <summary>
    /// The full path checked for write access at start. The first save uses it rather than whatever
    /// the setting holds when the recording stops.
    /// </summary>
    private string? _recordingDirectory;
    private DateTimeOffset _recordingStartedAt;
    /// <summary>
    /// Set once shutdown has finished its cleanup, so the Close call that follows passes through
    /// Window_Closing and caption visibility updates stop.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// Is true while Window_Closing is awaiting its cleanup, so a second close request returns at
    /// once and starting a recording is blocked.
    /// </summary>
    private bool _closeInProgress;
    /// <summary>
    /// Set by the tray Quit command so that closing skips the close-to-tray path. It is cleared
    /// whenever the user backs out of quitting.
    /// </summary>
    private bool _quitRequested;
    /// <summary>
    /// True when the user has asked for the overlay directly. The overlay then stays visible with
    /// no recording running and no captions present.
    /// </summary>
    private bool _overlayExplicitlyRequested;

    /// <summary>
    /// Loads settings from the default location and passes on any load error so it can be shown
    /// once the view model exists.
    /// </summary>
    public MainWindow()
        : this(LoadDefaultSettings())
    {
    }

    /// <summary>
    /// Takes the loaded tuple so that the error message is set on the view model only after the
    /// main constructor has created it.
    /// </summary>
    private MainWindow((AppSettings Settings, string? LoadError) loaded)
        : this(loaded.Settings, new LicenseManager())
    {
        if (loaded.LoadError is not null) _viewModel.ErrorMessage = loaded.LoadError;
    }

    /// <summary>
    /// Returns the settings together with the error text from loading, if any, as one value that
    /// the constructor chain can pass along.
    /// </summary>
    private static (AppSettings Settings, string? LoadError) LoadDefaultSettings()
    {
        var settings = AppSettings.Load(out var loadError);
        return (settings, loadError);
    }

    /// <summary>
    /// The state directory is resolved first because the model, recovery and credential paths are
    /// built from it. The view model starts with IsInitializing set, which InitializeAsync clears
    /// when startup ends. The caption window shares this view model, and PropertyChanged is hooked
    /// before InitializeProduct so that later changes reach ViewModel_PropertyChanged.
    /// </summary>
    internal MainWindow(
        AppSettings settings,
        LicenseManager license,
        Func<AppSettings, Task<RecordingSession>>? sessionFactory = null,
        string? stateDirectory = null)
    {
        _stateDirectory = stateDirectory ?? AppSettings.Root;
        _license = license;
        _sessionFactory = sessionFactory;
        _models = new ModelManager(Path.Combine(_stateDirectory, "Models"));
        _recovery = new RecoveryStore(Path.Combine(_stateDirectory, "Recovery"));
        _credentials = new WindowsCredentialStore(Path.Combine(
            _stateDirectory, "openai-credential.bin"));
        _viewModel = new(settings) { IsInitializing = true };
        _rememberedDeviceId = settings.DeviceId;
        InitializeComponent();
        WindowPlacement.FitOnFirstShow(this, resizable: false);
        DataContext = _viewModel;
        _captionWindow = new() { DataContext = _viewModel };
        // When the overlay asks to hide itself, ShowCaptions is cleared. ViewModel_PropertyChanged
        // then records that as an explicit choice and hides the overlay.
        _captionWindow.HideRequested += () => _viewModel.ShowCaptions = false;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        InitializeProduct(settings);
    }

    /// <summary>
    /// Stores the startup task before awaiting it, so Window_Closing can wait for startup to finish
    /// instead of disposing services while they are still in use.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _startupTask = InitializeAsync();
        await _startupTask;
    }

    /// <summary>
    /// Runs startup in order: overlay visibility, then the output devices with the remembered id as
    /// the preferred one, then models, context, recovery and history. Any exception becomes one
    /// error message, and the finally block clears IsInitializing even when startup fails.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            UpdateCaptionVisibility();
            await RefreshDevicesAsync(_rememberedDeviceId);
            await LoadProductAsync();
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "Startup could not finish: " + exception.Message;
        }
        finally
        {
            _viewModel.IsInitializing = false;
        }
    }

    /// <summary>
    /// Builds the recognizer first and then the loopback audio source. A supplied factory skips all
    /// of this. With speaker labels on, both diarization models must be ready before any recognizer
    /// is built, so a missing model fails without opening audio or a network connection.
    /// </summary>
    private async Task<RecordingSession> CreateSessionAsync(AppSettings settings)
    {
        if (_sessionFactory is not null) return await _sessionFactory(settings);

        if (settings.SpeakerLabels)
            foreach (var id in new[] { "speaker-segmentation", "speaker-embedding" })
                if (!await Task.Run(() => _models.IsReadyAsync(id))) throw new InvalidOperationException(
                    "Prepare the speaker segmentation and speaker embedding models before enabling speaker labels.");

        ISpeechRecognizer recognizer;
        if (settings.SpeechEngine == "local")
        {
            // A custom model folder gets no expected chunk length. Otherwise the model id chooses
            // one, for example "nemotron-balanced" gives 560, and any id not listed gives null.
            var expected = settings.UseCustomSpeechModel ? (int?)null : settings.SpeechModelId switch
            {
                "nemotron-fast" => 160,
                "nemotron-accurate" => 1120,
                "nemotron-balanced" => 560,
                _ => null
            };
            // Constructs the local recognizer on the thread pool, keeping the UI thread free while
            // the model loads.
            recognizer = await Task.Run(() => new NemotronSpeechRecognizer(
                settings.ModelDirectory, settings.Language, expectedChunkMilliseconds: expected));
        }
        else if (settings.SpeechEngine == "openai")
        {
            // Cloud transcription needs a stored API key. A missing or blank key throws before any
            // connection is attempted.
            var apiKey = _credentials.LoadApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException(
                    "Add your OpenAI API key in Settings → Cloud before using cloud transcription.");
            _viewModel.Status =
                "Connecting to OpenAI transcription… Captured audio will be sent to OpenAI.";
            recognizer = await OpenAiRealtimeRecognizer.ConnectAsync(
                apiKey, settings.Language);
        }
        else
        {
            throw new InvalidOperationException("Choose a supported speech engine in Recording.");
        }

        // If building the audio source throws, the recognizer is disposed before the exception is
        // rethrown, so no recognizer or connection is left behind.
        try
        {
            IAudioSource loopback = new WasapiLoopbackAudioSource(settings.DeviceId);
            // With speaker labels on, the loopback source is wrapped and also kept in
            // _speakerAudio so IdentifySpeakersAsync can take its samples after the recording
            // stops.
            _speakerAudio = settings.SpeakerLabels ? new SpeakerAudioSource(loopback) : null;
            IAudioSource source = _speakerAudio ?? loopback;
            return new RecordingSession(source, recognizer);
        }
        catch
        {
            recognizer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the stored key only to report whether one exists. A read failure becomes status text
    /// instead of an exception.
    /// </summary>
    private void UpdateApiKeyStatus()
    {
        try
        {
            var key = _credentials.LoadApiKey();
            _viewModel.ApiKeyStatus = string.IsNullOrEmpty(key)
                ? "No OpenAI API key configured."
                : "An OpenAI API key is stored securely for this Windows account.";
        }
        catch (Exception exception)
        {
            _viewModel.ApiKeyStatus = "The saved API key could not be read: " + exception.Message;
        }
    }

    /// <summary>
    /// Trims the typed key and clears the password box before saving, so the key leaves the control
    /// even if the save fails. The status is then read back from the store.
    /// </summary>
    private void SaveApiKey_Click(object sender, RoutedEventArgs e)
    {
        var key = CloudKeyInput.Password.Trim();
        CloudKeyInput.Clear();
        try
        {
            _credentials.SaveApiKey(key);
            UpdateApiKeyStatus();
        }
        catch (Exception exception)
        {
            _viewModel.ApiKeyStatus = exception.Message;
        }
    }

    /// <summary>
    /// Deletes the stored key and reports the new state. A failure is shown as the key status.
    /// </summary>
    private void RemoveApiKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _credentials.DeleteApiKey();
            UpdateApiKeyStatus();
        }
        catch (Exception exception)
        {
            _viewModel.ApiKeyStatus = exception.Message;
        }
    }

    /// <summary>
    /// Builds the notes runtime, the notes service and the context library together on first use,
    /// from the model entry points. RemoveModel_Click clears all three, so the next call here
    /// builds them again.
    /// </summary>
    private void EnsureNotesServices()
    {
        if (_notesRuntime is not null) return;
        _notesRuntime = new(new(
            _models.GetEntryPoint("llama-runtime"),
            _models.GetEntryPoint("notes-qwen"),
            8192,
            4,
            null));
        _notesService = new(_notesRuntime);
        _contextLibrary = new(Path.Combine(_stateDirectory, "ContextMemory"), _notesService);
    }

    /// <summary>
    /// Makes sure the services exist, then checks that both the runtime and the notes model are
    /// prepared. Only then does it load the model. A missing model throws
    /// InvalidOperationException, and the analysis wrapper turns that into its failure text.
    /// </summary>
    private async Task PrepareNotesRuntimeAsync(CancellationToken token)
    {
        EnsureNotesServices();
        foreach (var id in new[] { "llama-runtime", "notes-qwen" })
        {
            if (!await Task.Run(() => _models.IsReadyAsync(id, token), token))
                throw new InvalidOperationException(
                    "Prepare the Qwen notes model and local text runtime in Settings → Models before generating notes or indexing folders.");
        }
        _viewModel.AnalysisStatus = "Loading the local notes model…";
        await _notesRuntime!.PrepareAsync(token);
    }

    /// <summary>
    /// Copies the last result, saved path and identity into locals before any await, so a recording
    /// started meanwhile does not change what gets analyzed. If the transcript was never saved,
    /// saved is null. The context search starts here, before the analysis waits for the gate.
    /// </summary>
    private async void CurrentNotes_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanBeginAnalysis) return;
        if (_lastRecordingResult is null)
        {
            ShowActionError(new InvalidOperationException(
                "Finish a recording first, or choose a saved conversation in History."));
            return;
        }

        var result = _lastRecordingResult;
        var path = _savedPath;
        var identity = _recordingIdentity;
        var saved = path is null ? null : SavedConversation.FromRecording(result, path);
        var evidence = TranscriptEvidence.FromRecording(result);
        var context = SnapshotContext(evidence);
        await RunAnalysisAsync(
            token => GenerateNotesAsync(result, evidence, saved, context, identity, false, token));
    }

    /// <summary>
    /// Switches to the History tab and loads the conversation from its file. The notes use
    /// Guid.Empty because they are not tied to a recording in progress. Load errors are shown in a
    /// message box.
    /// </summary>
    private async void HistoryNotes_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanBeginAnalysis) return;
        var conversation = _viewModel.SelectedConversation;
        if (conversation is null) return;
        MainTabs.SelectedIndex = 1;
        try
        {
            var saved = await SavedConversation.LoadAsync(conversation.Path);
            var context = SnapshotContext(saved.Evidence);
            await RunAnalysisAsync(token => GenerateNotesAsync(
                conversation.Recording, saved.Evidence, saved, context, Guid.Empty, false, token));
        }
        catch (Exception exception)
        {
            ShowActionError(exception);
        }
    }

    /// <summary>
    /// Starts notes without awaiting them. previouslyAuthorized skips the CanBeginAnalysis and
    /// license checks because this runs right after a licensed recording. The task is still tracked
    /// in _analysisTasks, so shutdown waits for it.
    /// </summary>
    private void QueueAutomaticNotes(RecordingResult result, string? path, Guid identity)
    {
        var evidence = TranscriptEvidence.FromRecording(result);
        var saved = path is null ? null : SavedConversation.FromRecording(result, path);
        var context = SnapshotContext(evidence);
        _ = RunAnalysisAsync(token => GenerateNotesAsync(
            result, evidence, saved, context, identity, true, token), previouslyAuthorized: true);
    }

    /// <summary>
    /// Starts the search at once and hands back the running task. GenerateNotesAsync awaits it
    /// later with its own token, while the search itself follows only the lifetime token, which is
    /// canceled at shutdown.
    /// </summary>
    private Task<IReadOnlyList<ContextMatch>> SnapshotContext(TranscriptEvidence evidence)
    {
        EnsureNotesServices();
        return _contextLibrary!.SearchAsync(evidence.Text, cancellationToken: _analysisLifetime.Token);
    }

    /// <summary>
    /// Starts the work and records its task for shutdown. Finished tasks are pruned on every call,
    /// so the list holds no more than the unfinished work plus the new task.
    /// </summary>
    private Task RunAnalysisAsync(
        Func<CancellationToken, Task> action,
        bool previouslyAuthorized = false)
    {
        var task = RunAnalysisCoreAsync(action, previouslyAuthorized);
        _analysisTasks.RemoveAll(item => item.IsCompleted);
        _analysisTasks.Add(task);
        return task;
    }

    /// <summary>
    /// Interactive runs check CanBeginAnalysis and the license, and stop if closing began during
    /// that await. The gate is awaited with the lifetime token, so shutdown frees queued waiters
    /// with OperationCanceledException. The linked source, the busy flag and the gate are all
    /// released in finally. Cancellation and failures become AnalysisStatus text, and no exception
    /// leaves this method.
    /// </summary>
    private async Task RunAnalysisCoreAsync(
        Func<CancellationToken, Task> action,
        bool previouslyAuthorized = false)
    {
        try
        {
            if (!previouslyAuthorized)
            {
                if (!_viewModel.CanBeginAnalysis) return;
                await RequireAccessAsync();
                if (_viewModel.IsClosing) return;
            }
            await _analysisGate.WaitAsync(_analysisLifetime.Token);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _analysisLifetime.Token);
            // Is published only while the gate is held, so CancelAnalysis_Click always targets the
            // action that is running.
            _analysisCancellation = cancellation;
            _viewModel.AnalysisBusy = true;
            try { await action(cancellation.Token); }
            finally
            {
                _analysisCancellation = null;
                _viewModel.AnalysisBusy = false;
                _analysisGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            _viewModel.AnalysisStatus =
                "Analysis paused or canceled. Saved notes and indexed files remain available.";
        }
        catch (Exception exception)
        {
            _viewModel.AnalysisStatus = "Analysis failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Refuses to run when any caption with text is not final, or when the evidence holds no
    /// segments. It then awaits the context snapshot with this token, loads the runtime, and for
    /// manual runs checks the license again after that possibly long load. Progress shows stage and
    /// count, for example "stage · 3/8".
    /// </summary>
    private async Task GenerateNotesAsync(
        RecordingResult recording,
        TranscriptEvidence evidence,
        SavedConversation? saved,
        Task<IReadOnlyList<ContextMatch>> contextSnapshot,
        Guid identity,
        bool automatic,
        CancellationToken token)
    {
        if (recording.Captions.Any(caption => !caption.IsFinal && !string.IsNullOrWhiteSpace(caption.Text)))
            throw new InvalidOperationException(
                "Some captured speech could not be finalized. Meeting notes were not generated from the incomplete turn.");
        if (evidence.SegmentCount == 0)
            throw new InvalidOperationException("There is no finalized original speech to analyze.");
        EnsureNotesServices();
        var context = await contextSnapshot.WaitAsync(token);
        await PrepareNotesRuntimeAsync(token);
        if (!automatic) await RequireAccessAsync();
        var progress = new Progress<AnalysisProgress>(value =>
            _viewModel.AnalysisStatus = $"{value.Stage} · {value.Completed}/{value.Total}");
        var notes = await _notesService!.GenerateAsync(evidence, context, progress, token);
        var completed = new CompletedNotesResult(identity, recording.StartedAt, notes, saved);
        // The second argument selects the result for manual runs, or for automatic runs only when
        // the identity still matches the current recording. If recording A's notes finish after B
        // has started, the notes are added but not selected.
        _viewModel.AddCompletedNotes(completed, !automatic || identity == _recordingIdentity);
        // Saves after the notes are added, so a failed save throws into the analysis wrapper and
        // the notes stay listed for Retry save.
        await completed.SaveAsync(token);
        _viewModel.AnalysisStatus = completed.Status;
        await RefreshHistoryAsync();
    }

    /// <summary>
    /// Repeats only the save of an already generated result. It goes through the gate but skips the
    /// license check.
    /// </summary>
    private async void RetryNotesSave_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsClosing) return;
        if (_viewModel.SelectedNotesResult is not { CanRetrySave: true } completed) return;
        await RunAnalysisAsync(async token =>
        {
            await completed.SaveAsync(token);
            _viewModel.AnalysisStatus = completed.Status;
            await RefreshHistoryAsync();
        }, previouslyAuthorized: true);
    }

    /// <summary>
    /// Cancels only the action that holds the gate. Queued actions still run once it releases.
    /// </summary>
    private void CancelAnalysis_Click(object sender, RoutedEventArgs e) =>
        _analysisCancellation?.Cancel();

    /// <summary>
    /// Rebuilds the folder rows from the library and keeps the selection by id. The summary line
    /// combines status, file count and any error, for example "{Status} · 3 files · {Error}".
    /// </summary>
    private async Task RefreshContextsAsync()
    {
        try
        {
            EnsureNotesServices();
            var folders = await _contextLibrary!.ListAsync();
            var selectedId = _viewModel.SelectedContext?.Id;
            _viewModel.ContextFolders.Clear();
            foreach (var folder in folders)
                _viewModel.ContextFolders.Add(new(
                    folder.Id,
                    folder.Name,
                    folder.FolderPath,
                    folder.IsEnabled,
                    $"{folder.Status} · {folder.Files.Count} files" + (folder.Error is null ? "" : " · " + folder.Error)));
            // Becomes null when the selected folder no longer exists in the new list.
            _viewModel.SelectedContext = _viewModel.ContextFolders.FirstOrDefault(item => item.Id == selectedId);
        }
        catch (Exception exception)
        {
            _viewModel.ContextResults = "Context could not be read: " + exception.Message;
        }
    }

    /// <summary>
    /// Blocked unless library editing is allowed. The picker opens at Documents. Adding a folder
    /// does not index it; the status message tells the user to start indexing as its own step.
    /// </summary>
    private async void AddContext_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanEditLibrary) return;
        var folder = ChooseDirectory("Choose a folder to use as local context", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (folder is null) return;
        try
        {
            EnsureNotesServices();
            var added = await _contextLibrary!.AddFolderAsync(folder);
            await RefreshContextsAsync();
            _viewModel.SelectedContext = _viewModel.ContextFolders.FirstOrDefault(item => item.Id == added.Id);
            _viewModel.AnalysisStatus = "Folder added. Select Index / refresh to summarize its supported files locally.";
        }
        catch (Exception exception)
        {
            ShowActionError(exception);
        }
    }

    /// <summary>
    /// Indexing runs through the analysis gate. It loads the notes runtime before checking the
    /// license, and refreshes the folder list in finally, so the status stays current after a
    /// failure or a cancel.
    /// </summary>
    private async void IndexContext_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanBeginAnalysis) return;
        if (_viewModel.SelectedContext is not { } selected) return;
        await RunAnalysisAsync(async token =>
        {
            await PrepareNotesRuntimeAsync(token);
            await RequireAccessAsync();
            var progress = new Progress<ContextIndexProgress>(value =>
                _viewModel.AnalysisStatus = $"Indexing {selected.Name} · {value.Completed}/{value.Total} · {value.Reused} reused · {value.Failed} failed · {value.Skipped} skipped\n{value.CurrentPath}");
            try
            {
                var memory = await _contextLibrary!.IndexAsync(selected.Id, progress, token);
                _viewModel.AnalysisStatus = $"{memory.Name}: {memory.Status} · {memory.Files.Count} indexed files.";
            }
            finally
            {
                await RefreshContextsAsync();
            }
        });
    }

    /// <summary>
    /// The checkbox Tag carries the folder id. If the change cannot be stored, the list is reloaded
    /// so the checkbox shows the stored state again.
    /// </summary>
    private async void ContextEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanEditLibrary) return;
        if (sender is not CheckBox { Tag: Guid id } checkbox) return;
        try
        {
            EnsureNotesServices();
            await _contextLibrary!.SetEnabledAsync(id, checkbox.IsChecked == true);
        }
        catch (Exception exception)
        {
            ShowActionError(exception);
            await RefreshContextsAsync();
        }
    }

    /// <summary>
    /// Asks first, with No as the default. Only the saved context is removed; the message tells the
    /// user the folder on disk is not touched.
    /// </summary>
    private async void ForgetContext_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedContext is not { } selected || !_viewModel.CanEditLibrary) return;
        if (MessageBox.Show(
            this,
            "Forget the saved context for " + selected.Name + "? The original folder and files are unchanged.",
            "Forget context",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            EnsureNotesServices();
            await _contextLibrary!.ForgetAsync(selected.Id);
            await RefreshContextsAsync();
        }
        catch (Exception exception)
        {
            ShowActionError(exception);
        }
    }

    /// <summary>
    /// Runs outside the analysis gate and with no cancellation token. Each match is shown as folder
    /// and relative path, a partial-file mark when set, then the summary and full path, with blank
    /// lines between matches.
    /// </summary>
    private async void SearchContext_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureNotesServices();
            var matches = await _contextLibrary!.SearchAsync(_viewModel.ContextQuery);
            _viewModel.ContextResults = matches.Count == 0
                ? "No matching saved context."
                : string.Join("\n\n", matches.Select(item =>
                    item.FolderName + " / " + item.RelativePath + (item.IsPartial ? " (partial file)" : "") +
                    "\n" + item.Summary + "\n" + item.FilePath));
        }
        catch (Exception exception)
        {
            _viewModel.ContextResults = "Search failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Does nothing when translation is off or the source and target languages are equal. Automatic
    /// language detection is rejected because the queue needs a fixed source language. Both the
    /// runtime and the chosen model must be prepared before the runtime is built and loaded, and
    /// that happens before the queue exists.
    /// </summary>
    private async Task PrepareTranslationAsync(AppSettings settings)
    {
        if (!settings.TranslationEnabled || settings.Language == settings.TargetLanguage) return;
        if (settings.Language == "auto")
            throw new InvalidOperationException(
                "Select the spoken language before enabling local translation.");

        foreach (var id in new[] { "llama-runtime", settings.TranslationModelId })
        {
            var ready = await Task.Run(() => _models.IsReadyAsync(id));
            if (!ready)
                throw new InvalidOperationException(
                    "Prepare the selected translation model and local text runtime first.");
        }

        _translationRuntime = new(new(
            _models.GetEntryPoint("llama-runtime"),
            _models.GetEntryPoint(settings.TranslationModelId),
            4096,
            4,
            null));
        await _translationRuntime.PrepareAsync();
        // The Qwen notes model takes the instruction prompt; TranslateGemma takes its own template.
        // Custom vocabulary becomes the glossary, and recent turns are sent only when enabled.
        var translator = new TranslationService(
            _translationRuntime, usesInstructionPrompt: settings.TranslationModelId == "notes-qwen");
        // The glossary is empty unless custom vocabulary is enabled. The queue is handed the
        // spoken and target languages and whether recent turns are sent as context.
        _translationQueue = new(
            translator.TranslateAsync,
            settings.TargetLanguage,
            settings.Language,
            settings.CustomVocabularyEnabled ? VocabularyPostCorrector.ParseTerms(settings.CustomVocabulary) : [],
            contextEnabled: settings.TranslationContextEnabled);
        // Captures this queue so its Updated handler can tell when it has been replaced or
        // disposed. DisposeTranslationAsync clears the field, and any late update is then dropped
        // after it is marshaled to the UI thread.
        var queue = _translationQueue;
        queue.Updated += update => Dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(_translationQueue, queue)) return;
            // Updating shows an updating label. A failed result with no text shows the error, and
            // failed text keeps the old translation marked as previous. Any other status shows no
            // label.
            var label = update.Status == TranslationStatus.Updating
                ? "Updating translation…"
                : update.Status == TranslationStatus.Failed
                    ? (update.Text.Length == 0
                        ? "Translation unavailable: " + update.Error
                        : "Previous translation · " + update.Error)
                    : "";
            _viewModel.SetCaptionTranslation(
                update.TurnId, update.SourceText, update.Text, label);
            _captionWindow.ScrollToLatest();
        });
    }

    /// <summary>
    /// Returns the result unchanged when translation is off. Otherwise it enqueues every caption of
    /// the final result, waits for the queue to drain, and replaces the result's translations with
    /// the queue snapshot. The translations are written back with empty labels, which removes any
    /// updating or failed marks, and then the runtime is disposed.
    /// </summary>
    private async Task<RecordingResult> FinishTranslationAsync(RecordingResult result)
    {
        if (_translationQueue is null) return result;
        _viewModel.Status = "Finishing matching translations…";
        foreach (var caption in result.Captions) _translationQueue.Enqueue(caption);
        await _translationQueue.DrainAsync();
        result = result with { Translations = _translationQueue.Snapshot() };
        foreach (var translation in result.Translations)
            _viewModel.SetCaptionTranslation(
                translation.TurnId, translation.SourceText, translation.Text, "");
        await DisposeTranslationAsync();
        return result;
    }

    /// <summary>
    /// Clears each field before awaiting its disposal, so late queue updates fail the reference
    /// check and a repeated call finds nothing to dispose.
    /// </summary>
    private async Task DisposeTranslationAsync()
    {
        var queue = _translationQueue;
        if (queue is not null) { _translationQueue = null; await queue.DisposeAsync(); }
        var runtime = _translationRuntime;
        if (runtime is not null) { _translationRuntime = null; await runtime.DisposeAsync(); }
    }

    /// <summary>
    /// Takes at most one snapshot every five seconds, and none while the previous write is still
    /// running. With captions at 0 s, 2 s and 6 s, snapshots happen at 0 s and 6 s. The snapshot
    /// has no error, an end time of now, and the current translations.
    /// </summary>
    private void Checkpoint(RecordingSession session)
    {
        if (DateTimeOffset.UtcNow - _lastCheckpoint < TimeSpan.FromSeconds(5) || !_checkpointTask.IsCompleted) return;
        _lastCheckpoint = DateTimeOffset.UtcNow;
        var snapshot = new RecordingResult(
            session.StartedAt, DateTimeOffset.Now, session.Captions, null,
            Translations: _translationQueue?.Snapshot());
        _checkpointTask = CheckpointAsync(snapshot);
    }

    /// <summary>
    /// Reports a failed write as an error message and does not throw, so caption handling goes on.
    /// </summary>
    private async Task CheckpointAsync(RecordingResult snapshot)
    {
        try { await _recovery.SnapshotAsync(snapshot); }
        catch (Exception exception) { _viewModel.ErrorMessage = "Recovery checkpoint could not be saved: " + exception.Message; }
    }

    /// <summary>
    /// Each recovered result is saved as a transcript first, and its recovery copy is deleted only
    /// after that save succeeds. The first failure ends the loop, and that result and any after it
    /// stay in Recovery. SaveStatus shows the last path saved.
    /// </summary>
    private async Task RecoverTranscriptAsync()
    {
        try
        {
            var recovered = await _recovery.RecoverAsync();
            foreach (var result in recovered)
            {
                var saved = await MarkdownTranscript.SaveAsync(result, _viewModel.TranscriptDirectory);
                await _recovery.DeleteAsync(result);
                _viewModel.SaveStatus = "Recovered an interrupted recording to " + saved;
            }
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "An interrupted transcript remains in Recovery because it could not be saved: " + exception.Message;
        }
    }

    /// <summary>
    /// Runs from the constructor before the window is shown. It wires the license events, fills the
    /// model rows, points the model folder at the managed copy unless a custom folder is used,
    /// restores the overlay size and position, and hooks the debounce timers and the tray setup.
    /// </summary>
    private void InitializeProduct(AppSettings settings)
    {
        _license.StateChanged += License_StateChanged;
        UpdateLicenseState();
        foreach (var model in ModelCatalog.Items) _viewModel.Models.Add(new(model));
        if (!settings.UseCustomSpeechModel) _viewModel.ModelDirectory = _models.GetDirectory(settings.SpeechModelId);
        _captionWindow.Width = settings.CaptionWidth;
        _captionWindow.Height = settings.CaptionHeight;
        // Restores the position only when both coordinates are finite. Each coordinate is clamped
        // inside the virtual screen, leaving 160 by 80 on screen. With left 0 and width 1920, Left
        // falls in 0 to 1760. Math.Max keeps the upper bound at or above the lower one on a very
        // small screen, because Math.Clamp throws when min exceeds max.
        if (settings.CaptionLeft is { } left && settings.CaptionTop is { } top &&
            double.IsFinite(left) && double.IsFinite(top))
        {
            _captionWindow.Left = Math.Clamp(
                left, SystemParameters.VirtualScreenLeft,
                Math.Max(SystemParameters.VirtualScreenLeft,
                    SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 160));
            _captionWindow.Top = Math.Clamp(
                top, SystemParameters.VirtualScreenTop,
                Math.Max(SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80));
        }
        // The timer stops itself before saving, so it fires once per restart.
        _preferencesTimer.Tick += (_, _) =>
        {
            _preferencesTimer.Stop();
            SavePreferences();
        };
        _historySearchTimer.Tick += async (_, _) =>
        {
            _historySearchTimer.Stop();
            await RefreshHistoryAsync();
        };
        // Tray and hotkey setup needs a window handle, which exists only after SourceInitialized.
        // The loaded launch-at-sign-in value is applied here once. A failure there is shown
        // without stopping startup.
        SourceInitialized += (_, _) =>
        {
            try
            {
                DesktopIntegration.SetLaunchAtSignIn(settings.LaunchAtSignIn);
                // If any step here throws, _desktop may stay null, and close-to-tray and hidden
                // background launch then stay off because both check for it.
                _desktop = new(this, ShowMainWindow, ToggleRecording, BuildTrayMenu);
                _desktop.SetHotkey(settings.HotkeyEnabled);
                UpdateTrayStatus();
            }
            catch (Exception exception) { _viewModel.ErrorMessage = exception.Message; UpdateTrayStatus(exception.Message); }
        };
    }

    /// <summary>
    /// Models are refreshed before the estimate because the estimate reads their ready flags.
    /// Recovery runs before history so recovered transcripts show up in the list. The --background
    /// flag hides the window only when the tray icon exists, so the window is not hidden without a
    /// way to show it again.
    /// </summary>
    private async Task LoadProductAsync()
    {
        await RefreshModelsAsync();
        UpdatePreparationEstimate();
        await RefreshContextsAsync();
        await RecoverTranscriptAsync();
        await RefreshHistoryAsync();
        if (!_viewModel.IsClosing)
        {
            if (Environment.GetCommandLineArgs().Contains("--background", StringComparer.OrdinalIgnoreCase)
                && _desktop is not null) Hide();
            else if (_viewModel.ShowSetupOnLaunch) ShowSetup();
        }
        UpdateApiKeyStatus();
    }

    /// <summary>
    /// Marshals license changes to the dispatcher, so the view model is updated on the UI thread
    /// whichever thread raised the event.
    /// </summary>
    private void License_StateChanged(object? sender, EventArgs e) =>
        Dispatcher.InvokeAsync(UpdateLicenseState);

    private void UpdateLicenseState()
    {
        _viewModel.HasLicense = _license.CanUsePaidFeatures;
        _viewModel.LicenseStatus = _license.StatusMessage;
    }

    /// <summary>
    /// When new work is refused, it opens the license window and throws with the error message, or
    /// the status message when there is no error, so the caller's catch reports why.
    /// </summary>
    private async Task RequireAccessAsync()
    {
        if (await _license.AuthorizeNewWorkAsync()) return;
        ShowLicense();
        throw new InvalidOperationException(_license.ErrorMessage ?? _license.StatusMessage);
    }

    private void Setup_Click(object sender, RoutedEventArgs e) => ShowSetup();
    private void License_Click(object sender, RoutedEventArgs e) => ShowLicense();

    /// <summary>
    /// Keeps one license window. Closing it clears the field and re-evaluates the overlay. The main
    /// window is shown first because it owns the license window and may be hidden in the tray.
    /// </summary>
    private void ShowLicense()
    {
        if (_licenseWindow is null)
        {
            _licenseWindow = new(_license) { Owner = this };
            _licenseWindow.Closed += (_, _) => { _licenseWindow = null; UpdateCaptionVisibility(); };
        }
        ShowMainWindow();
        _licenseWindow.Show();
        UpdateCaptionVisibility();
        _licenseWindow.Activate();
    }

    /// <summary>
    /// Keeps one setup window. Its prepare request downloads only the selected speech model, and
    /// its recording request brings the main window forward on the first tab.
    /// </summary>
    private void ShowSetup()
    {
        if (_setupWindow is null)
        {
            _setupWindow = new() { Owner = this, DataContext = _viewModel };
            _setupWindow.PrepareRequested += async () =>
                await PrepareModelsAsync([_viewModel.SpeechModelId]);
            _setupWindow.LicenseRequested += ShowLicense;
            _setupWindow.RecordingRequested += () =>
            {
                ShowMainWindow();
                MainTabs.SelectedIndex = 0;
            };
            _setupWindow.Closed += (_, _) => { _setupWindow = null; UpdateCaptionVisibility(); };
        }
        _setupWindow.Show();
        UpdateCaptionVisibility();
        _setupWindow.Activate();
    }

    /// <summary>
    /// The tray line in Settings: whether the tray icon exists, then the shortcut's state or why
    /// it could not be registered.
    /// </summary>
    private void UpdateTrayStatus(string? error = null) => _viewModel.TrayStatus = _desktop is null
        ? ("Tray icon off. " + error).Trim()
        : "Tray icon on. " + (error ?? (_viewModel.HotkeyEnabled ? "Shortcut on: Ctrl + Alt + S starts or stops recording." : "Shortcut off."));

    /// <summary>
    /// Shows, restores from minimized if needed, and activates, so the tray and hotkey can bring
    /// the window back from any state.
    /// </summary>
    private void ShowMainWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The tray and hotkey toggle. Stopping is allowed even while closing, but starting is not.
    /// When neither is possible and there is no license, it opens the license window instead. The
    /// task is stored so shutdown can await it.
    /// </summary>
    private async void ToggleRecording()
    {
        if (_viewModel.CanStop)
        {
            _transitionTask = StopAndSaveAsync();
            await _transitionTask;
        }
        else
        {
            if (_closeInProgress || _viewModel.IsClosing) return;
            if (_viewModel.CanStart)
            {
                _transitionTask = StartRecordingAsync();
                await _transitionTask;
            }
            else if (!_viewModel.HasLicense)
            {
                ShowLicense();
            }
        }
    }

    /// <summary>
    /// The labels and enabled states reflect the recording and overlay state at the moment the menu
    /// is built.
    /// </summary>
    private ContextMenu BuildTrayMenu()
    {
        var menu = new ContextMenu();
        void AddCommand(string label, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        AddCommand("Show Ixdano", ShowMainWindow);
        AddCommand(_viewModel.CanStop ? "Stop recording and save" : "Start recording", ToggleRecording,
            _viewModel.CanStop || _viewModel.CanStart);
        AddCommand(_captionWindow.IsVisible ? "Hide floating captions" : "Show floating captions",
            () => SetCaptionVisibilityExplicit(!_captionWindow.IsVisible));
        menu.Items.Add(new Separator());
        AddCommand("History", () => { ShowMainWindow(); MainTabs.SelectedIndex = 1; });
        AddCommand("Settings", () => { ShowMainWindow(); MainTabs.SelectedIndex = 3; });
        AddCommand("License", ShowLicense);
        menu.Items.Add(new Separator());
        // Sets the quit flag before closing, so Window_Closing stops and saves instead of hiding
        // to the tray.
        AddCommand("Quit Ixdano", () => { _quitRequested = true; Close(); });
        return menu;
    }

    private async void PrepareSelected_Click(object sender, RoutedEventArgs e) =>
        await PrepareSelectedAsync();

    private async Task PrepareSelectedAsync() =>
        await PrepareModelsAsync(SelectedModelIds());

    /// <summary>
    /// Collects the models the enabled features need. Distinct removes the duplicate runtime when
    /// translation and notes are both on. For example, local speech with translation and notes
    /// gives the speech model, "llama-runtime", the translation model and "notes-qwen".
    /// </summary>
    private string[] SelectedModelIds()
    {
        var ids = new List<string>();
        if (_viewModel.SpeechEngine == "local")
            ids.Add(_viewModel.SpeechModelId);
        if (_viewModel.TranslationEnabled)
            ids.AddRange(["llama-runtime", _viewModel.TranslationModelId]);
        if (_viewModel.AutoGenerateNotes)
            ids.AddRange(["llama-runtime", "notes-qwen"]);
        if (_viewModel.SpeakerLabels)
            ids.AddRange(["speaker-segmentation", "speaker-embedding"]);
        return ids.Distinct().ToArray();
    }

    /// <summary>
    /// Skipped while a download runs so progress text is not overwritten. It sums the catalog sizes
    /// of models not yet ready and shows decimal gigabytes. For example, 2,500,000,000 bytes shows
    /// as 2.5 GB.
    /// </summary>
    private void UpdatePreparationEstimate()
    {
        if (_viewModel.IsDownloading) return;
        var missing = SelectedModelIds().Where(id =>
            !_viewModel.Models.Any(row => row.Id == id && row.IsReady)).ToArray();
        var bytes = missing.Sum(id => ModelCatalog.Get(id).DownloadBytes);
        _viewModel.DownloadStatus = missing.Length == 0
            ? "Selected models are ready."
            : $"Selected features need up to {bytes / 1_000_000_000d:0.##} GB of downloads. Preparation is explicit.";
    }

    private async void PrepareModel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
            await PrepareModelsAsync([id]);
    }

    /// <summary>
    /// Refused while configuration is locked or analysis is busy. The download itself handles its
    /// own errors, and finally disposes the cancellation source and clears the downloading flag
    /// whatever the outcome.
    /// </summary>
    private async Task PrepareModelsAsync(IReadOnlyList<string> ids)
    {
        if (!_viewModel.CanConfigure || _viewModel.AnalysisBusy) return;
        _viewModel.IsDownloading = true;
        _downloadCancellation = new();
        _downloadTask = DownloadCoreAsync(ids, _downloadCancellation.Token);
        try { await _downloadTask; }
        finally
        {
            _downloadCancellation.Dispose();
            _downloadCancellation = null;
            _viewModel.IsDownloading = false;
        }
    }

    /// <summary>
    /// Prepares models one after another on the thread pool. Progress&lt;T&gt; posts its callbacks
    /// to the UI thread, so one can arrive after its model finished or after a newer run started;
    /// receivingProgress and the identity check drop those. When the selected speech model is
    /// prepared, the model folder switches to the managed copy. After a cancel or a failure, models
    /// already prepared stay marked ready, and finally re-reads every status from disk.
    /// </summary>
    private async Task DownloadCoreAsync(IReadOnlyList<string> ids, CancellationToken cancellationToken)
    {
        var identity = _downloadIdentity = Guid.NewGuid();
        try
        {
            foreach (var id in ids)
            {
                var row = _viewModel.Models.FirstOrDefault(item => item.Id == id);
                var receivingProgress = true;
                var progress = new Progress<ModelDownloadProgress>(value =>
                {
                    if (!receivingProgress || identity != _downloadIdentity) return;
                    _viewModel.DownloadStatus = (row?.Name ?? id) + ": " + value.Stage;
                    if (row is not null)
                    {
                        row.Status = value.Stage;
                        // A missing fraction shows as zero progress.
                        row.Progress = value.Fraction ?? 0;
                    }
                });
                try
                {
                    await Task.Run(() => _models.PrepareAsync(id, progress, cancellationToken), cancellationToken);
                }
                finally
                {
                    receivingProgress = false;
                }
                if (id == _viewModel.SpeechModelId)
                {
                    _viewModel.ModelDirectory = _models.GetDirectory(id);
                    _viewModel.UseCustomSpeechModel = false;
                }
                if (row is not null)
                {
                    row.IsReady = true;
                    row.Status = "Ready offline";
                    row.Progress = 1;
                }
            }
            _viewModel.DownloadStatus = "Selected models are ready.";
            SavePreferences();
        }
        catch (OperationCanceledException)
        {
            _viewModel.DownloadStatus = "Download canceled. Completed models remain available.";
        }
        catch (Exception exception)
        {
            _viewModel.DownloadStatus = "Download failed: " + exception.Message;
        }
        finally
        {
            await RefreshModelsAsync();
        }
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e) =>
        _downloadCancellation?.Cancel();

    private async void RefreshModels_Click(object sender, RoutedEventArgs e) =>
        await RefreshModelsAsync();

    /// <summary>
    /// Checks each model in turn on the thread pool, then reports the total stored size in decimal
    /// gigabytes together with the entry count.
    /// </summary>
    private async Task RefreshModelsAsync()
    {
        try
        {
            foreach (var row in _viewModel.Models)
            {
                row.IsReady = await Task.Run(() => _models.IsReadyAsync(row.Id));
                row.Status = row.IsReady ? "Ready offline" : "Not prepared";
                row.Progress = row.IsReady ? 1 : 0;
            }
            var storage = await Task.Run(() => _models.InspectAsync());
            _viewModel.ModelStorageStatus = $"{storage.Sum(item => item.Bytes) / 1_000_000_000d:0.##} GB of model files · {storage.Count} stored entries. This is disk file size, not RAM.";
        }
        catch (Exception exception) { _viewModel.ModelStorageStatus = "Storage could not be checked: " + exception.Message; }
    }

    /// <summary>
    /// Blocked while configuration is locked or analysis is running. The notes runtime is disposed
    /// and its service and library dropped, and EnsureNotesServices builds them again on next use.
    /// </summary>
    private async void RemoveModel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id } || !_viewModel.CanConfigure || _viewModel.AnalysisBusy) return;
        if (MessageBox.Show(this, "Remove this downloaded model? Saved transcripts and notes are preserved. You can prepare the model again later.",
            "Remove local model", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // Release Windows file locks before deleting the underlying model directory.
            if (_notesRuntime is not null)
            {
                await _notesRuntime.DisposeAsync();
                _notesRuntime = null;
                _notesService = null;
                _contextLibrary = null;
            }
            await _models.DeleteAsync(id);
            await RefreshModelsAsync();
        }
        catch (Exception exception) { ShowActionError(exception); }
    }

    /// <summary>
    /// SelectionChanged is a routed event that bubbles up from selectors inside the tabs, so only
    /// events raised by MainTabs itself are handled. Tab 1 refreshes history and tab 2 refreshes
    /// context folders.
    /// </summary>
    private async void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !ReferenceEquals(e.Source, MainTabs)) return;
        if (MainTabs.SelectedIndex == 1) await RefreshHistoryAsync();
        if (MainTabs.SelectedIndex == 2) await RefreshContextsAsync();
    }

    private async void RefreshHistory_Click(object sender, RoutedEventArgs e) =>
        await RefreshHistoryAsync();

    /// <summary>
    /// Cancels any earlier refresh. Checking the token after the await drops results that a newer
    /// query has replaced. The selection is restored by file path and becomes null when that file
    /// is no longer listed.
    /// </summary>
    private async Task RefreshHistoryAsync()
    {
        _historyCancellation?.Cancel();
        var cancellation = _historyCancellation = new();
        var token = cancellation.Token;
        try
        {
            var store = new TranscriptStore(_viewModel.TranscriptDirectory);
            var conversations = await store.ListAsync(_viewModel.HistoryQuery, token);
            if (token.IsCancellationRequested) return;
            var selectedPath = _viewModel.SelectedConversation?.Path;
            _viewModel.Conversations.Clear();
            foreach (var conversation in conversations)
                _viewModel.Conversations.Add(conversation);
            _viewModel.SelectedConversation = conversations.FirstOrDefault(
                item => item.Path == selectedPath);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _viewModel.HistoryMarkdown = "History could not be read: " + exception.Message;
        }
    }

    private void HistorySelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.SelectedConversation is { } conversation)
            _viewModel.HistoryMarkdown = conversation.Markdown;
    }

    /// <summary>
    /// Copies each caption as its timestamp line, then its text and any translation, with blank
    /// lines between captions.
    /// </summary>
    private void CopyCurrent_Click(object sender, RoutedEventArgs e) => CopyText(
        string.Join("\n\n", _viewModel.Captions.Select(row =>
            row.Timestamp + "\n" + row.Text + (row.Translation.Length > 0 ? "\n" + row.Translation : ""))));

    private void CopyHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedConversation is not null) CopyText(_viewModel.HistoryMarkdown);
    }

    private void CopyNotes_Click(object sender, RoutedEventArgs e) =>
        CopyText(_viewModel.NotesMarkdown);

    /// <summary>
    /// Empty text is not copied. Clipboard errors are shown to the user instead of thrown.
    /// </summary>
    private void CopyText(string text)
    {
        try
        {
            if (text.Length > 0) System.Windows.Clipboard.SetText(text);
        }
        catch (Exception exception) { ShowActionError(exception); }
    }

    private void OpenHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedConversation is { } conversation) OpenPath(conversation.Path);
    }

    private async void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedConversation is { } conversation)
            await ExportTextAsync(conversation.Markdown, Path.GetFileName(conversation.Path));
    }

    /// <summary>
    /// Exports the selected notes result, or the displayed markdown when no result is selected. The
    /// result is marked exported only when one is selected and the file was written.
    /// </summary>
    private async void ExportNotes_Click(object sender, RoutedEventArgs e)
    {
        var completed = _viewModel.SelectedNotesResult;
        var exported = await ExportTextAsync(
            completed?.Markdown ?? _viewModel.NotesMarkdown,
            "meeting-notes.md");
        if (exported is not null) completed?.MarkExported(exported);
    }

    /// <summary>
    /// Returns the written path, or null when the dialog is canceled or the write fails. The dialog
    /// asks before an existing file is replaced.
    /// </summary>
    private async Task<string?> ExportTextAsync(string content, string filename)
    {
        var dialog = new SaveFileDialog { Filter = "Markdown|*.md", FileName = filename, OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return null;
        try
        {
            await File.WriteAllTextAsync(dialog.FileName, content);
            return dialog.FileName;
        }
        catch (Exception exception) { ShowActionError(exception); return null; }
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SavePreferences();
        _viewModel.Status = "Settings saved.";
    }

    /// <summary>
    /// Sets the error text and also shows it in a message box, for actions the user just clicked.
    /// </summary>
    private void ShowActionError(Exception error)
    {
        _viewModel.ErrorMessage = error.Message;
        MessageBox.Show(this, error.Message, "Ixdano", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync(_viewModel.SelectedDevice?.Id);
    }

    /// <summary>
    /// Lists outputs on the thread pool, then discards the list if a recording is no longer idle or
    /// the window is closing, so the devices never change mid-recording. The first entry has a null
    /// id for the default output. If the preferred id is missing, the default is selected and a
    /// warning is shown; with no outputs at all, a different warning is shown.
    /// </summary>
    private async Task RefreshDevicesAsync(string? preferredId)
    {
        try
        {
            var outputs = await Task.Run(WasapiLoopbackAudioSource.GetOutputDevices);
            if (_viewModel.Phase != RecordingPhase.Idle || _viewModel.IsClosing) return;
            _viewModel.Devices.Clear();
            _viewModel.Devices.Add(new(null, "Default Windows output"));
            foreach (var output in outputs)
                _viewModel.Devices.Add(new(output.Id, output.Name + (output.IsDefault ? " (default)" : "")));
            _viewModel.SelectedDevice = _viewModel.Devices.FirstOrDefault(item => item.Id == preferredId) ??
                _viewModel.Devices[0];
            if (preferredId is not null && _viewModel.Devices.All(item => item.Id != preferredId))
                _viewModel.ErrorMessage = "The previous output is unavailable. Default Windows output is selected; check it before recording.";
            else if (outputs.Count == 0)
                _viewModel.ErrorMessage = "No active output device was found. Connect headphones or speakers, then refresh.";
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "Audio outputs could not be listed. " + exception.Message;
        }
    }

    private void ChooseModel_Click(object sender, RoutedEventArgs e)
    {
        var folder = ChooseDirectory(
            "Choose the prepared Nemotron model folder", _viewModel.ModelDirectory);
        if (folder is not null)
        {
            _viewModel.ModelDirectory = folder;
            _viewModel.UseCustomSpeechModel = true;
        }
    }

    private void ChooseOutput_Click(object sender, RoutedEventArgs e)
    {
        var folder = ChooseDirectory(
            "Choose where transcripts will be saved", _viewModel.TranscriptDirectory);
        if (folder is not null) _viewModel.TranscriptDirectory = folder;
    }

    /// <summary>
    /// Starts in the current folder only when it exists, and returns null when the user cancels.
    /// </summary>
    private string? ChooseDirectory(string title, string currentDirectory)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        if (Directory.Exists(currentDirectory))
            dialog.InitialDirectory = currentDirectory;
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanStart) return;
        _transitionTask = StartRecordingAsync();
        await _transitionTask;
    }

    /// <summary>
    /// Marks the phase as Starting and clears the finalization memo, then checks the license,
    /// validates the folders, confirms write access and saves preferences. It checks the speech
    /// model and loads translation before opening the session. Session fields are set only after a
    /// second license check, and the phase becomes Recording only after StartAsync returns.
    /// </summary>
    private async Task StartRecordingAsync()
    {
        if (_closeInProgress || !_viewModel.CanStart) return;
        _viewModel.Phase = RecordingPhase.Starting;
        _viewModel.Status = _viewModel.SpeechEngine == "openai"
            ? "Preparing OpenAI Live… System audio will be sent to OpenAI."
            : "Loading Nemotron… This can take a moment.";
        _viewModel.OverlayStatus = "Preparing";
        _viewModel.ErrorMessage = "";
        _finalizationTask = null;
        try
        {
            await RequireAccessAsync();
            var settings = _viewModel.SnapshotSettings();
            if (settings.SpeechEngine == "local" &&
                string.IsNullOrWhiteSpace(settings.ModelDirectory))
                throw new InvalidOperationException("Choose a prepared Nemotron model folder first.");
            if (string.IsNullOrWhiteSpace(settings.TranscriptDirectory))
                throw new InvalidOperationException("Choose a transcript folder first.");
            var directory = Path.GetFullPath(settings.TranscriptDirectory);
            // Runs the write probe on the thread pool so a slow or network folder does not stall
            // the UI.
            await Task.Run(() => VerifyOutputDirectory(directory));
            SavePreferences();
            // Fail before opening audio or WebSocket connections if nothing exists.
            if (settings.SpeechEngine == "local" &&
                !settings.UseCustomSpeechModel &&
                !await Task.Run(() => _models.IsReadyAsync(settings.SpeechModelId)))
                throw new InvalidOperationException("Prepare the selected speech model before recording.");

            await PrepareTranslationAsync(settings);
            var session = await CreateSessionAsync(settings);
            try
            {
                // Checks the license again after the possibly long model load or connection. If
                // this fails, the new session is disposed and _session is never set.
                await RequireAccessAsync();
            }
            catch
            {
                await session.DisposeAsync();
                throw;
            }
            _session = session;
            _recordingDirectory = directory;
            _recordingStartedAt = DateTimeOffset.Now;
            _recordingIdentity = Guid.NewGuid();
            _recordingAutoNotes = settings.AutoGenerateNotes;
            _viewModel.SelectedNotesResult = null;
            _viewModel.NotesMarkdown = "Meeting notes will appear here after this recording finishes.";
            _lastRecordingResult = null;
            // The handler closes over this session, so QueueCaption can ignore captions from an
            // older session.
            session.CaptionUpdated += caption => QueueCaption(session, caption);
            _viewModel.ClearCaptions();
            _viewModel.HasSavedTranscript = false;
            _savedPath = null;
            _viewModel.SaveStatus = "Recording. The transcript will save after Stop & save.";
            _viewModel.Status = "Starting system audio capture…";
            await session.StartAsync();
            // Replaces the provisional start time with the time the session reports once capture
            // has begun.
            _recordingStartedAt = session.StartedAt;
            _viewModel.Phase = RecordingPhase.Recording;
            _viewModel.Status = settings.SpeechEngine == "openai"
                ? "Recording system audio with OpenAI Live. Audio is sent to OpenAI."
                : "Recording system audio locally. Play speech through your selected output.";
            _viewModel.OverlayStatus = settings.SpeechEngine == "openai"
                ? "Listening · OpenAI Live"
                : "Listening · local";
            // Not awaited; the observer handles its own errors and stops the session when capture
            // ends.
            ObserveCompletionAsync(session);
        }
        catch (Exception error)
        {
            // A session that was already assigned means the failure came after setup, so it is
            // finalized and saved like any other recording. Otherwise only the translation runtime
            // needs disposing before the phase goes back to Idle.
            if (_session is not null)
            {
                await StopAndSaveAsync();
                _viewModel.ErrorMessage = "Recording could not start. " + error.Message +
                    (_viewModel.HasUnsavedResult ? " The partial transcript still needs to be saved." : "");
            }
            else
            {
                await DisposeTranslationAsync();
                _viewModel.Phase = RecordingPhase.Idle;
                _viewModel.Status = "Ready to try again.";
                _viewModel.OverlayStatus = "Stopped";
                _viewModel.ErrorMessage = "Recording could not start. " + error.Message;
            }
        }
    }

    private static void VerifyOutputDirectory(string directory)
    {
        // Verify actual write permission; a read-only Documents or OneDrive folder should
        // fail at Start, not after the meeting has been recorded and needs emergency saving.
        Directory.CreateDirectory(directory);
        // CreateNew with a unique name never touches an existing file. DeleteOnClose removes the
        // probe when it is disposed at the end of this method.
        using var probe = new FileStream(
            Path.Combine(directory, $".ixdano-write-check-{Guid.NewGuid():N}.tmp"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1,
            FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Marshals each caption to the UI thread at Background priority. Captions from a replaced
    /// session, or those arriving outside the Starting and Recording phases, are dropped; after
    /// stop, finalization applies the full caption list from the result instead.
    /// </summary>
    private void QueueCaption(RecordingSession session, CaptionUpdate caption) =>
        Dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(_session, session) ||
                _viewModel.Phase is not (RecordingPhase.Starting or RecordingPhase.Recording)) return;
            // Measured before the caption is applied: auto-scroll follows only while "Follow newest
            // captions" is on and the view was within 24 pixels of the bottom, so a user reading
            // older rows is not pulled away.
            var shouldFollow = TranscriptScroll.VerticalOffset >= TranscriptScroll.ScrollableHeight - 24;
            _viewModel.ApplyCaption(caption);
            _translationQueue?.Enqueue(caption);
            Checkpoint(session);
            if (shouldFollow && _viewModel.FollowCaptions) TranscriptScroll.ScrollToEnd();
            _captionWindow.ScrollToLatest();
        }, DispatcherPriority.Background);

    /// <summary>
    /// If capture ends by itself while still recording, the session is finalized and saved. A fault
    /// shows an interrupted message before finalizing. A session that has already been replaced is
    /// ignored.
    /// </summary>
    private async Task ObserveCompletionAsync(RecordingSession session)
    {
        try
        {
            await session.Completion;
            if (ReferenceEquals(_session, session) && _viewModel.Phase == RecordingPhase.Recording)
                await StopAndSaveAsync();
        }
        catch (Exception exception)
        {
            if (!ReferenceEquals(_session, session)) return;
            _viewModel.ErrorMessage = "Recording interrupted. " + exception.Message;
            await StopAndSaveAsync();
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanStop) return;
        _transitionTask = StopAndSaveAsync();
        await _transitionTask;
    }

    /// <summary>
    /// Returns the running finalization task if there is one, so every caller shares one run until
    /// the next start resets it.
    /// </summary>
    private Task StopAndSaveAsync() =>
        _finalizationTask ??= FinalizeSessionAsync();

    /// <summary>
    /// Stops the session, and if stopping throws, builds the result from the captions captured so
    /// far. It adds speaker labels, disposes the session, applies the final captions, and finishes
    /// translation, folding every failure into the result's error. It then waits for any running
    /// checkpoint and writes a final one before saving. Automatic notes are queued only when at
    /// least one final caption has text.
    /// </summary>
    private async Task FinalizeSessionAsync()
    {
        if (_session is not { } session) return;
        _viewModel.Phase = RecordingPhase.Stopping;
        _viewModel.Status = "Finishing captured speech… Keep Ixdano open.";
        _viewModel.OverlayStatus = "Finishing";

        RecordingResult result;
        try
        {
            result = await session.StopAsync();
        }
        catch (Exception exception)
        {
            result = new RecordingResult(_recordingStartedAt, DateTimeOffset.Now, session.Captions, exception);
        }

        result = await IdentifySpeakersAsync(result);

        try
        {
            await session.DisposeAsync();
        }
        catch (Exception exception)
        {
            // A second failure is combined with the first: with a stop error and then a dispose
            // error, Error becomes an AggregateException holding both.
            result = result with
            {
                Error = result.Error is null
                    ? exception
                    : new AggregateException(result.Error, exception)
            };
        }
        // Cleared before the final captions are applied, so late caption events fail the session
        // check in QueueCaption.
        _session = null;
        foreach (var caption in result.Captions) _viewModel.ApplyCaption(caption);

        try
        {
            result = await FinishTranslationAsync(result);
        }
        catch (Exception exception)
        {
            result = result with
            {
                Error = result.Error is null
                    ? exception
                    : new AggregateException(result.Error, exception)
            };
            await DisposeTranslationAsync();
        }
        // Waits for any throttled snapshot to finish, so the complete result written next is the
        // last one in recovery.
        await _checkpointTask;
        await CheckpointAsync(result);
        _lastRecordingResult = result;

        // Is marked unsaved before the save attempt, so a failed save leaves it waiting for Retry
        // save and for the close prompt.
        _unsavedResult = result;
        _viewModel.HasUnsavedResult = true;
        await SaveResultAsync(_recordingDirectory ?? _viewModel.TranscriptDirectory);
        if (_recordingAutoNotes && result.Captions.Any(caption =>
            caption.IsFinal && !string.IsNullOrWhiteSpace(caption.Text)))
            QueueAutomaticNotes(result, _savedPath, _recordingIdentity);
    }

    /// <summary>
    /// Takes the audio source once and clears the field. No samples or no captions means the
    /// recording is returned unchanged. Diarization runs and is disposed on the thread pool. A
    /// failure adds a message to the error but keeps the transcript and its captions.
    /// </summary>
    private async Task<RecordingResult> IdentifySpeakersAsync(RecordingResult recording)
    {
        if (_speakerAudio is not { } source) return recording;
        _speakerAudio = null;
        try
        {
            var samples = source.TakeSamples();
            if (samples.Length == 0 || recording.Captions.Count == 0) return recording;
            _viewModel.Status = "Identifying speakers locally…";
            var labeled = await Task.Run(() =>
            {
                using var diarizer = new OfflineSpeakerDiarizer(
                    _models.GetEntryPoint("speaker-segmentation"),
                    _models.GetEntryPoint("speaker-embedding"));
                return OfflineSpeakerDiarizer.AssignSpeakers(
                    recording.Captions,
                    diarizer.Analyze(samples),
                    recording.EndedAt - recording.StartedAt);
            });
            return recording with { Captions = labeled };
        }
        catch (Exception exception)
        {
            var diarizationError = new InvalidOperationException(
                "Speaker labels could not be added. The transcript is retained. " + exception.Message,
                exception);
            return recording with
            {
                Error = recording.Error is null
                    ? diarizationError
                    : new AggregateException(recording.Error, diarizationError)
            };
        }
    }

    /// <summary>
    /// A retry saves to the current transcript folder setting rather than the recording's folder,
    /// so the user can choose a writable folder first.
    /// </summary>
    private async void RetrySave_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanRetrySave) return;
        _transitionTask = SaveResultAsync(_viewModel.TranscriptDirectory);
        await _transitionTask;
    }

    /// <summary>
    /// Sets the phase to Saving and writes the markdown on the thread pool. On success it clears
    /// the unsaved result, chooses the status text, and retires the recovery copy, where a failure
    /// only adds a message. On failure the result stays unsaved for Retry save. In every case the
    /// phase returns to Idle.
    /// </summary>
    private async Task SaveResultAsync(string directory)
    {
        var result = _unsavedResult;
        if (result is null) return;
        _viewModel.Phase = RecordingPhase.Saving;
        _viewModel.Status = "Saving your transcript…";
        _viewModel.OverlayStatus = "Saving";
        try
        {
            _savedPath = await Task.Run(() => MarkdownTranscript.SaveAsync(result, directory));
            _unsavedResult = null;
            _viewModel.HasUnsavedResult = false;
            _viewModel.HasSavedTranscript = true;
            _viewModel.SaveStatus = "Saved to " + _savedPath;
            // Errors take priority. A recording with no captions gets its own message, and any
            // other recording is reported as a normal save.
            _viewModel.Status = result.HasErrors
                ? "Recording ended with an error. Captured text has been saved."
                : result.Captions.Count == 0
                    ? "Recording saved. No speech was detected."
                    : "Transcript saved. Ready for your next recording.";
            _viewModel.ErrorMessage = result.Error?.Message ?? "";
            _viewModel.OverlayStatus = result.HasErrors ? "Stopped · saved with an error" : "Stopped · saved";
            try
            {
                await _recovery.DeleteAsync(result);
            }
            catch (Exception exception)
            {
                _viewModel.ErrorMessage = "Transcript saved. Its recovery copy could not be retired: " + exception.Message;
            }
            SavePreferences();
            await RefreshHistoryAsync();
        }
        catch (Exception exception)
        {
            _viewModel.Status = "Your transcript is still here, but could not be saved.";
            _viewModel.SaveStatus = "Choose a writable save folder and select Retry save before starting another recording.";
            _viewModel.ErrorMessage =
                (result.Error is null ? "" : "Recording: " + result.Error.Message + "\n") +
                "Save: " + exception.Message;
            _viewModel.OverlayStatus = "Stopped · needs saving";
        }
        finally
        {
            _viewModel.Phase = RecordingPhase.Idle;
        }
    }

    /// <summary>
    /// Stores the overlay geometry in the view model first, so the settings snapshot includes it.
    /// Only IO and access errors are caught; any other exception reaches the caller.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            _viewModel.SaveCaptionGeometry(_captionWindow);
            _viewModel.SnapshotSettings().Save(_stateDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _viewModel.ErrorMessage = "Preferences could not be saved. " + exception.Message;
        }
    }

    private void OpenTranscript_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath is not null) OpenPath(_savedPath);
    }

    /// <summary>
    /// Opens the saved transcript's folder, or the configured folder when nothing is saved. The
    /// folder is created first so the shell can open it even when it does not exist yet.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = _savedPath is not null
            ? Path.GetDirectoryName(_savedPath)
            : _viewModel.TranscriptDirectory;
        try
        {
            Directory.CreateDirectory(folder!);
            OpenPath(folder!);
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "The folder could not be opened. " + exception.Message;
        }
    }

    /// <summary>
    /// Shell execution opens files with their associated program and folders in the file browser.
    /// Failures become an error message.
    /// </summary>
    private void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "The file or folder could not be opened. " + exception.Message;
        }
    }

    private void CaptionVisibility_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) UpdateCaptionVisibility();
    }

    /// <summary>
    /// Routes each property change to its side effect. ShowCaptions also records whether the
    /// overlay was requested directly. Query edits restart the history timer, and the model folder
    /// follows the selected model unless a custom folder is in use. Launch-at-sign-in and hotkey
    /// changes are applied at once, feature changes update the download estimate, and the listed
    /// settings restart the save timer.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_viewModel.ShowCaptions) && IsLoaded)
        {
            _overlayExplicitlyRequested = _viewModel.ShowCaptions;
            UpdateCaptionVisibility();
        }
        if (e.PropertyName is nameof(_viewModel.Phase) or nameof(_viewModel.TurnCountLabel) or
            nameof(_viewModel.IsClosing) && IsLoaded)
            UpdateCaptionVisibility();
        if (!IsLoaded) return;
        if (e.PropertyName == nameof(_viewModel.HistoryQuery))
        {
            _historySearchTimer.Stop();
            _historySearchTimer.Start();
        }
        if (e.PropertyName == nameof(_viewModel.SpeechModelId) &&
            !_viewModel.UseCustomSpeechModel)
        {
            _viewModel.ModelDirectory = _models.GetDirectory(_viewModel.SpeechModelId);
        }
        if (e.PropertyName == nameof(_viewModel.UseCustomSpeechModel) &&
            !_viewModel.UseCustomSpeechModel)
        {
            _viewModel.ModelDirectory = _models.GetDirectory(_viewModel.SpeechModelId);
        }
        try
        {
            if (e.PropertyName == nameof(_viewModel.LaunchAtSignIn))
                DesktopIntegration.SetLaunchAtSignIn(_viewModel.LaunchAtSignIn);
            if (e.PropertyName == nameof(_viewModel.HotkeyEnabled))
            {
                _desktop?.SetHotkey(_viewModel.HotkeyEnabled);
                UpdateTrayStatus();
            }
            if (e.PropertyName == nameof(_viewModel.Status)) _desktop?.UpdateStatus(_viewModel.Status);
        }
        catch (Exception exception)
        {
            if (e.PropertyName == nameof(_viewModel.HotkeyEnabled))
            {
                // Turning the toggle off raises PropertyChanged again, which re-enters this
                // handler and unregisters the hotkey before the failure is reported in the tray
                // status.
                _viewModel.HotkeyEnabled = false;
                UpdateTrayStatus(exception.Message);
            }
            _viewModel.ErrorMessage = exception.Message;
        }
        if (e.PropertyName is nameof(_viewModel.SpeechModelId) or nameof(_viewModel.SpeechEngine) or
            nameof(_viewModel.TranslationEnabled) or nameof(_viewModel.TranslationModelId) or
            nameof(_viewModel.AutoGenerateNotes) or nameof(_viewModel.SpeakerLabels))
            UpdatePreparationEstimate();
        if (e.PropertyName is nameof(_viewModel.ModelDirectory) or nameof(_viewModel.SelectedDevice)
            or nameof(_viewModel.TargetLanguage) or nameof(_viewModel.LaunchAtSignIn) or nameof(_viewModel.CaptionOpacity)
            or nameof(_viewModel.TranscriptDirectory) or nameof(_viewModel.SelectedLanguage)
            or nameof(_viewModel.ShowCaptions) or nameof(_viewModel.SpeechEngine)
            or nameof(_viewModel.CaptionTheme) or nameof(_viewModel.SpeechModelId) or nameof(_viewModel.HotkeyEnabled)
            or nameof(_viewModel.SpeakerLabels) or nameof(_viewModel.UseCustomSpeechModel) or nameof(_viewModel.TranslationEnabled)
            or nameof(_viewModel.TranslationModelId) or nameof(_viewModel.AutoGenerateNotes)
            or nameof(_viewModel.ShowSetupOnLaunch) or nameof(_viewModel.CloseToTray)
            or nameof(_viewModel.CaptionFontSize))
        {
            _preferencesTimer.Stop();
            _preferencesTimer.Start();
        }
    }

    /// <summary>
    /// Does nothing once shutdown is allowed. The overlay shows only when captions are turned on,
    /// when there is a direct request, a recording or existing captions, and when no setup or
    /// license window is visible and the window is not closing.
    /// </summary>
    private void UpdateCaptionVisibility()
    {
        if (_closeAllowed) return;
        var modal = _setupWindow?.IsVisible == true || _licenseWindow?.IsVisible == true;
        var shouldShow = _viewModel.ShowCaptions &&
            (_overlayExplicitlyRequested || _viewModel.Phase == RecordingPhase.Recording ||
                _viewModel.Captions.Count > 0) &&
            !modal && !_viewModel.IsClosing;
        if (shouldShow) _captionWindow.Show();
        else _captionWindow.Hide();
    }

    /// <summary>
    /// Sets the explicit flag before ShowCaptions, so the change handler and this method agree on
    /// the overlay state.
    /// </summary>
    private void SetCaptionVisibilityExplicit(bool visible)
    {
        _overlayExplicitlyRequested = visible;
        _viewModel.ShowCaptions = visible;
        UpdateCaptionVisibility();
    }

    /// <summary>
    /// Every close is canceled first; the real close comes from the second Close call once
    /// _closeAllowed is set. Without a quit request and with a tray icon, closing only hides the
    /// window. Otherwise it confirms stopping an active recording, waits for pending work, and asks
    /// about unfinished analysis, an unsaved transcript and unsaved notes. Any No keeps the app
    /// running.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeAllowed) return;
        // Set before the first await, because Closing reads Cancel when this async void handler
        // returns at its first await.
        e.Cancel = true;
        if (_closeInProgress) return;
        // Closing leaves the local session available; Quit explicitly stops and saves.
        if (!_quitRequested && _viewModel.CloseToTray && _desktop is not null)
        {
            SavePreferences();
            Hide();
            return;
        }

        _closeInProgress = true;
        _viewModel.IsClosing = true;
        try
        {
            if (_viewModel.Phase is RecordingPhase.Starting or RecordingPhase.Recording &&
                MessageBox.Show(this, "Stop recording, finish captured speech and save the transcript before closing?",
                    "Close Ixdano", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                _quitRequested = false;
                return;
            }

            // Waits for startup, the last transition and any finalization, so the prompts below
            // see the final saved or unsaved state.
            await _startupTask;
            await _transitionTask;
            if (_session is not null) await StopAndSaveAsync();
            if (_finalizationTask is not null) await _finalizationTask;
            if (_analysisTasks.Any(task => !task.IsCompleted) && MessageBox.Show(
                this,
                "Meeting notes or context indexing are still running. Quit now and cancel unfinished work? Choose No to keep Ixdano running.",
                "Analysis in progress",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                _quitRequested = false;
                return;
            }
            if (_unsavedResult is not null && MessageBox.Show(this,
                "This transcript has not been saved. Close anyway and discard it? Choose No to select another folder and retry saving.",
                "Unsaved transcript", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                _quitRequested = false;
                return;
            }
            if (_viewModel.CompletedNotes.Any(notes => notes.SavedPath is null) &&
                MessageBox.Show(
                    this,
                    "Some completed meeting notes have not been saved. Quit and discard those notes? Choose No to retry saving or export them.",
                    "Unsaved meeting notes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                _quitRequested = false;
                return;
            }

            // Cancels downloads and analysis and awaits their tasks, then takes and releases the
            // gate to confirm no action still holds it, before disposing the runtimes those
            // actions use.
            _downloadCancellation?.Cancel();
            await _downloadTask;
            await _analysisLifetime.CancelAsync();
            await Task.WhenAll(_analysisTasks);  // let deterministic cleanup finish
            await _analysisGate.WaitAsync();
            _analysisGate.Release();
            if (_notesRuntime is not null) await _notesRuntime.DisposeAsync();
            await DisposeTranslationAsync();
            SavePreferences();
            // Set before the desktop and license are disposed and before Close, so the reentrant
            // Closing call returns at once and overlay updates stop.
            _closeAllowed = true;
            _desktop?.Dispose();
            _license.StateChanged -= License_StateChanged;
            _license.Dispose();
            _preferencesTimer.Stop();
            _historySearchTimer.Stop();
            _captionWindow.CloseForShutdown();
            Close();
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            _viewModel.ErrorMessage = "Ixdano stayed open because shutdown did not finish. " + exception.Message;
            return;
        }
        finally
        {
            // When the user backed out or shutdown failed, the closing and quit flags are reset so
            // the app can be used and closed again.
            _closeInProgress = false;
            if (!_closeAllowed)
            {
                _viewModel.IsClosing = false;
                _quitRequested = false;
            }
        }
    }
}
