using System;
using System.Diagnostics;
using System.IO;
using Godot;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// Moves the launcher to its installed location, a <c>Belvoro/launcher</c> folder under the user's
/// local application data, so it can later replace itself there.
/// </summary>
internal static class SelfInstaller
{
    public static string InstalledDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvoro", "launcher");

    /// <summary>
    /// False when already running from the installed location; otherwise copies the running
    /// executable's folder there, starts the copy with the same command line and returns true.
    /// </summary>
    public static bool RelocateIfNeeded() => RelocateIfNeeded(OS.GetExecutablePath(), InstalledDirectory);

    internal static bool RelocateIfNeeded(string executablePath, string installedDirectory)
    {
        var runningDirectory = Path.GetFullPath(Path.GetDirectoryName(executablePath)!);
        var target = Path.GetFullPath(installedDirectory);
        if (string.Equals(Path.TrimEndingDirectorySeparator(runningDirectory), Path.TrimEndingDirectorySeparator(target),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var file in Directory.EnumerateFiles(runningDirectory, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(runningDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }

        Restart(Path.Combine(target, Path.GetFileName(executablePath)));
        return true;
    }

    /// <summary>Starts that executable with this process's command line.</summary>
    internal static void Restart(string executablePath)
    {
        var start = new ProcessStartInfo(executablePath) { UseShellExecute = false };
        foreach (var argument in Environment.GetCommandLineArgs()[1..])
        {
            start.ArgumentList.Add(argument);
        }

        Process.Start(start)?.Dispose();
    }
}
