using System.Diagnostics;
using Belvoro.Launcher.Core.Content;

namespace Belvoro.Launcher.Core.Game;

/// <summary>Started is false on a refusal; Message says why, or that the game started.</summary>
public sealed record GameStartResult(bool Started, string Message);

/// <summary>
/// Lance l'executable du jeu (<c>LauncherSettings.GameExecutablePath</c>), pris dans le dossier
/// d'installation.
/// </summary>
public static class GameLauncher
{
    public static GameStartResult Start(string installDirectory, string gameExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(gameExecutablePath))
        {
            return new GameStartResult(false, "Aucun executable de jeu n'est configure dans les reglages.");
        }

        try
        {
            var path = ContentPath.ToLocalPath(installDirectory, gameExecutablePath);
            if (!File.Exists(path))
            {
                return new GameStartResult(false, $"Executable du jeu introuvable : « {path} ».");
            }

            // A file copied by the installer does not keep its execute permission.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }

            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false })?.Dispose();
            return new GameStartResult(true, "Jeu lance. Bonne partie !");
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
                                              or System.ComponentModel.Win32Exception)
        {
            return new GameStartResult(false, $"Lancement du jeu impossible : {exception.Message}");
        }
    }
}
