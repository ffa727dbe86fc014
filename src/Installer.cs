using System.Diagnostics;
using System.Text;

namespace ReminderBoardLauncher;

/// <summary>
/// Puts a copy of the launcher into the user's own Programs folder, with Start menu and desktop
/// shortcuts, and takes away exactly what it put there.
/// </summary>
internal static class Installer
{
    private static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Task Master");

    /// <summary>The settings next to this exe name it as the installed one.</summary>
    public static bool IsRunningInstalled()
    {
        var installed = LauncherSettings.Load().InstalledExe;
        return installed != null && string.Equals(
            Path.GetFullPath(installed), Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Null for No, so this launch goes on from where it is.</summary>
    public static bool? OfferInstall() =>
        MessageBox.Show(
            "Install Task Master on this PC? It gets a shortcut in the Start menu and on the desktop.",
            "Task Master", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            ? InstallAndStart()
            : null;

    public static bool InstallAndStart()
    {
        try
        {
            var exe = Path.Combine(InstallFolder, Path.GetFileName(Environment.ProcessPath!));
            var shortcuts = new List<string>();
            foreach (var special in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
            {
                // Under Mono there is no Start menu, and the desktop folder may not exist.
                var folder = Environment.GetFolderPath(special);
                if (folder.Length == 0 || !Directory.Exists(folder))
                    continue;
                var shortcut = Path.Combine(folder, "Task Master.lnk");
                File.WriteAllBytes(shortcut, ShellLink(exe));
                shortcuts.Add(shortcut);
            }

            // Saved before copying, so the installed copy reads the same settings and knows itself
            // installed.
            var settings = LauncherSettings.Load();
            settings.InstalledExe = exe;
            settings.InstalledShortcuts = [.. shortcuts];
            settings.Save();
            CopyFolder(LauncherSettings.Folder, InstallFolder);
            Process.Start(exe);
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show($"Task Master could not be installed: {e.Message}", "Task Master",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>0 when every recorded shortcut and the installed folder are gone, else 1.</summary>
    public static int Uninstall(bool quiet)
    {
        if (!quiet && MessageBox.Show("Remove Task Master from this PC?", "Task Master",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;

        var settings = LauncherSettings.Load();
        var left = new List<string>();
        foreach (var shortcut in settings.InstalledShortcuts)
        {
            try { File.Delete(shortcut); } catch { }
            if (File.Exists(shortcut))
                left.Add(shortcut);
        }
        if (Path.GetDirectoryName(settings.InstalledExe) is { Length: > 0 } folder)
        {
            try { Directory.Delete(folder, true); } catch { }
            if (Directory.Exists(folder))
                left.Add(folder);
        }
        settings.InstalledExe = null;
        settings.InstalledShortcuts = [];
        settings.Save();

        if (left.Count > 0 && !quiet)
            MessageBox.Show("Task Master could not remove:\n" + string.Join("\n", left), "Task Master",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return left.Count == 0 ? 0 : 1;
    }

    /// <summary>Everything in the launcher's folder but its WebView2 browser data.</summary>
    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var folder in Directory.GetDirectories(from))
            if (folder != Path.Combine(LauncherSettings.Folder, "WebView2"))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>
    /// A .lnk in the Shell Link format (MS-SHLLINK), which no managed call writes and no COM writes
    /// under Mono: the 76-byte header, then a LinkInfo whose local base path is the target.
    /// </summary>
    private static byte[] ShellLink(string target)
    {
        const int InfoHeader = 0x1C, VolumeId = 0x11;
        var path = Encoding.Default.GetBytes(target + "\0");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // Header: its size, the Shell Link class id and HasLinkInfo; attributes, times, file size and
        // icon stay zero; SW_SHOWNORMAL; hot key and reserved fields zero.
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x2);
        writer.Write(new byte[36]);
        writer.Write(1);
        writer.Write(new byte[12]);

        // LinkInfo: size, header size, VolumeIDAndLocalBasePath, then the offsets of the VolumeID,
        // the local base path, no network link and the empty common path suffix.
        writer.Write(InfoHeader + VolumeId + path.Length + 1);
        writer.Write(InfoHeader);
        writer.Write(1);
        writer.Write(InfoHeader);
        writer.Write(InfoHeader + VolumeId);
        writer.Write(0);
        writer.Write(InfoHeader + VolumeId + path.Length);
        // VolumeID: its size, DRIVE_FIXED, no serial number, and an empty label right after it.
        writer.Write(VolumeId);
        writer.Write(3);
        writer.Write(0);
        writer.Write(0x10);
        writer.Write((byte)0);
        writer.Write(path);
        writer.Write((byte)0);

        // No string data or extra data: the terminal block.
        writer.Write(0);
        return stream.ToArray();
    }
}
