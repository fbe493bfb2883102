/*
 * Holds the app's user preferences as an immutable record whose init-only properties all carry
 * defaults, so a new instance is a complete default configuration. Root places app data under the
 * local application data folder, and both the parameterless Load and a default Save resolve to
 * that directory. Save writes the record as indented JSON to settings.json through a temporary
 * file that replaces the real file in one move.
 */
using System.IO;
using System.Text.Json;

namespace Ixdano.Windows;

internal sealed partial record AppSettings
{
    /// <summary>
    /// Recomputed on every access; it resolves to LocalApplicationData\Ixdano\Windows.
    /// </summary>
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdano", "Windows");
    /// <summary>
    /// Derived from Root when the instance is created, so the default model folder sits beside the
    /// settings file.
    /// </summary>
    public string ModelDirectory { get; init; } = Path.Combine(Root, "Models", "nemotron-accurate");
    /// <summary>
    /// Transcripts default to the user's Documents folder rather than Root.
    /// </summary>
    public string TranscriptDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ixdano", "Transcripts");
    public string? DeviceId { get; init; }
    public string Language { get; init; } = "auto";
    public bool ShowCaptions { get; init; } = true;
    public string SpeechModelId { get; init; } = "nemotron-accurate";
    public string SpeechEngine { get; init; } = "local";
    public bool UseCustomSpeechModel { get; init; }
    public bool SpeakerLabels { get; init; }
    public bool TranslationEnabled { get; init; }
    public string TranslationModelId { get; init; } = "notes-qwen";
    public bool TranslationContextEnabled { get; init; } = true;
    public string TargetLanguage { get; init; } = "en";
    public string CustomVocabulary { get; init; } = "";
    public bool CustomVocabularyEnabled { get; init; } = true;
    public bool CaptureMicrophone { get; init; }
    public string MicrophoneDeviceId { get; init; } = "";
    public string LocalSpeakerName { get; init; } = "You";
    public string LocalSpeakerLanguage { get; init; } = "auto";
    public bool AutoGenerateNotes { get; init; } = true;

    /// <summary>Whether closing the window hides the app to the tray.</summary>
    public bool CloseToTray { get; init; } = true;
    /// <summary>Whether the app starts at Windows sign-in.</summary>
    public bool LaunchAtSignIn { get; init; } = true;
    /// <summary>Whether setup is shown on launch.</summary>
    public bool ShowSetupOnLaunch { get; init; } = true;
    /// <summary>Caption look.</summary>
    public string CaptionTheme { get; init; } = "Dark";
    public double CaptionFontSize { get; init; } = 25;
    /// <summary>Whole-window opacity.</summary>
    public double CaptionOpacity { get; init; } = 0.95;
    /// <summary>Last position and size of the floating caption window.</summary>
    public double? CaptionLeft { get; init; }
    /// <summary>
    /// Defaults to null, unlike width and height, so no position exists until one is assigned.
    /// </summary>
    public double? CaptionTop { get; init; }
    public double CaptionWidth { get; init; } = 760;
    public double CaptionHeight { get; init; } = 260;
    public bool HotkeyEnabled { get; init; } = true;

    /// <summary>
    /// Passes Root so callers get the standard location without naming it.
    /// </summary>
    internal static AppSettings Load(out string? warning) => Load(Root, out warning);

    /// <summary>
    /// Reads settings.json from the folder. A missing file gives the defaults; one that cannot be
    /// read or parsed gives the defaults with a warning and is left as it is.
    /// </summary>
    internal static AppSettings Load(string rootDirectory, out string? warning)
    {
        warning = null;
        var path = Path.Combine(rootDirectory, "settings.json");
        if (!File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            warning = "Settings could not be read, so the defaults are used this time. " + exception.Message;
            return new();
        }
    }

    internal void Save(string? rootDirectory = null)
    {
        // A null argument means Root; any other directory redirects both the folder and
        // settings.json inside it.
        var root = rootDirectory ?? Root;
        // Creates the folder before writing; this does nothing if it already exists.
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "settings.json");
        var temporary = path + ".tmp";
        try
        {
            // Writes the full document to settings.json.tmp first, so a failed write leaves any
            // existing settings.json untouched.
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // Replaces settings.json in one move, so readers see either the old file or the new
            // one, never a partial write.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file only when the write or move failed; after a successful
            // move it no longer exists. Any exception still propagates.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
