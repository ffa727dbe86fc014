using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReminderBoardLauncher;

/// <summary>
/// Stored next to the exe (not in AppData), so the whole thing is one folder
/// you can copy to a USB stick and run anywhere.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Address typed in by the user, tried before anything discovered.</summary>
    public string? ManualAddress { get; set; }

    /// <summary>Last .local name that answered, tried first next time.</summary>
    public string? LastGoodAddress { get; set; }

    /// <summary>{ x, y, width, height } as last used, or null for the default size.</summary>
    public int[]? WindowBounds { get; set; }

    public bool Maximized { get; set; }

    /// <summary>Where the running exe currently lives; null if it isn't installed.</summary>
    public string? InstalledExe { get; set; }

    /// <summary>.lnk shortcuts we created, so uninstall can remove exactly them.</summary>
    public string[] InstalledShortcuts { get; set; } = [];

    /// <summary>Last version the background task launched (new ones open by themselves).</summary>
    public string? SeenVersion { get; set; }

    [JsonIgnore]
    public static string Folder => Path.GetDirectoryName(Environment.ProcessPath)!;

    private static string File => Path.Combine(Folder, "Task Master.settings.json");

    /// <summary>
    /// Any failure, including a missing file on first run or hand-edited malformed JSON, gives
    /// default settings so startup never stops here.
    /// </summary>
    public static LauncherSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so that case also falls
            // back to defaults.
            return JsonSerializer.Deserialize<LauncherSettings>(System.IO.File.ReadAllText(File)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Rewrites the whole file on every call, so callers save after each change they want kept.
    /// </summary>
    public void Save()
    {
        try
        {
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(
                this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Read-only drive etc. - the app still works, just forgets next time.
        }
    }
}
