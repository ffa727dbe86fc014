/*
 * Runs the built launcher under mono as a child process whose HOME and XDG_DATA_HOME lie under a
 * fresh temp root, so installing writes into that root's data and Desktop folders. The install
 * test copies the build output, installs from that copy, checks the bytes of the shortcut, waits
 * for the installed copy to find a board, then uninstalls quietly and checks that only the user's
 * own file is left. Settings files are read and written directly as JSON in each folder.
 */
using System.Diagnostics;
using System.Text;

namespace ReminderBoardLauncher.Tests;

/// <summary>The launcher run as a user runs it, from a copy of its files, in a home of its own.</summary>
public class InstallerTests
{
    /// <summary>
    /// Unique to each test instance, so runs never share files; only the install test deletes it at
    /// the end.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "taskmaster-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void InstallStartsTheInstalledCopy_UninstallRemovesExactlyWhatInstallMade()
    {
        var original = Path.Combine(_root, "original");
        var desktop = Path.Combine(_root, "home", "Desktop");
        var installed = Path.Combine(_root, "data", "Programs", "Task Master", "ReminderBoardLauncher.exe");
        // An empty WebView2 folder in the source lets the test check that the copy skips it.
        Directory.CreateDirectory(Path.Combine(original, "WebView2"));
        Directory.CreateDirectory(desktop);
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(file, Path.Combine(original, Path.GetFileName(file)));
        // A user's own file on the desktop, which uninstalling must leave alone.
        File.WriteAllText(Path.Combine(desktop, "notes.txt"), "mine");
        using var board = Support.Board("landing");
        // The installed copy gets these settings too, so it has a live board to find.
        Save(original, new LauncherSettings { ManualAddress = board.Address });

        try
        {
            Assert.Equal(0, Run(original, "--install"));

            var shortcut = Path.Combine(desktop, "Task Master.lnk");
            var link = File.ReadAllBytes(shortcut);
            // The header is 76 bytes and LinkInfo's int32 at offset 16 is LocalBasePathOffset;
            // ShellLink writes 0x1C + 0x11 = 45 there, so the path starts at byte 121.
            var pathAt = 76 + BitConverter.ToInt32(link, 76 + 16); // LinkInfo's LocalBasePathOffset
            Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
            // The path runs up to its NUL byte and is decoded with the same Encoding.Default that
            // encoded it.
            Assert.Equal(installed, Encoding.Default.GetString(link, pathAt, Array.IndexOf(link, (byte)0, pathAt) - pathAt));
            // A dependency next to the exe shows the build folder was copied; the WebView2 folder
            // was not.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(installed)!, "DnsClient.dll")));
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(installed)!, "WebView2")));
            var recorded = Load(original);
            // Only one shortcut is recorded: under this HOME no Start menu folder exists, so only
            // the desktop shortcut is written.
            Assert.Equal((installed, shortcut), (recorded.InstalledExe, recorded.InstalledShortcuts.Single()));

            // The installed copy knows itself installed: it opens its window, which finds the board.
            Support.Until(() => Load(Path.GetDirectoryName(installed)!).LastGoodAddress == board.Address, 40);
        }
        finally
        {
            // pkill -f matches any process whose command line holds the temp root, which stops the
            // running installed copy before uninstalling.
            Process.Start("pkill", $"-f {_root}")!.WaitForExit();
        }

        Assert.Equal(0, Run(original, "--uninstall --quiet"));
        // Only the shortcut has left the desktop.
        Assert.Equal(["notes.txt"], Directory.GetFiles(desktop).Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
        Assert.Null(Load(original).InstalledExe);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void OnlyTheRecordedExeCountsAsInstalled()
    {
        // Paths are compared after GetFullPath, ignoring case, so an upper-cased copy of this
        // process's path still counts.
        new LauncherSettings { InstalledExe = Environment.ProcessPath!.ToUpperInvariant() }.Save();
        Assert.True(Installer.IsRunningInstalled());
        new LauncherSettings { InstalledExe = Path.Combine(_root, "ReminderBoardLauncher.exe") }.Save();
        Assert.False(Installer.IsRunningInstalled());
    }

    private int Run(string folder, string arguments)
    {
        // UseShellExecute must be false for the EnvironmentVariables below to reach the child.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "ReminderBoardLauncher.exe")}\" {arguments}") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_root, "data");
        using var process = Process.Start(start)!;
        // The 60-second limit keeps a hung launcher from stalling the run.
        if (!process.WaitForExit(60000))
            process.Kill();
        return process.ExitCode;
    }

    private static string SettingsFile(string folder) => Path.Combine(folder, "Task Master.settings.json");

    private static void Save(string folder, LauncherSettings settings) =>
        File.WriteAllText(SettingsFile(folder), System.Text.Json.JsonSerializer.Serialize(settings));

    private static LauncherSettings Load(string folder) =>
        System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsFile(folder)))!;
}
