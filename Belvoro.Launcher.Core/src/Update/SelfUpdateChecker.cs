using System;
using System.IO;
using System.Reflection;
using Belvoro.Launcher.Core.Remote;

namespace Belvoro.Launcher.Core.Update;

/// <summary>
/// Comparaison de versions du launcher lui-meme. Pure logique :
/// aucun acces reseau ni systeme de fichiers.
/// </summary>
public static class SelfUpdateChecker
{
    /// <summary>Version de ce launcher, lue dans ses metadonnees d'assembly.</summary>
    public static Version CurrentVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(SelfUpdateChecker).Assembly)
            .GetName().Version ?? new Version(0, 0, 0);

    public static SelfUpdateResult Check(Version currentVersion, Version remoteVersion)
    {
        ArgumentNullException.ThrowIfNull(currentVersion);
        ArgumentNullException.ThrowIfNull(remoteVersion);

        // Strictly greater, so an equal or older remote never offers a downgrade. Unset components
        // count as -1, so 1.2.0 is newer than 1.2.
        var status = remoteVersion > currentVersion
            ? SelfUpdateStatus.UpdateAvailable
            : SelfUpdateStatus.UpToDate;
        return new SelfUpdateResult(status, currentVersion, remoteVersion);
    }

    public static SelfUpdateResult Check(RemoteIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        // An unparseable version throws instead of being reported as up to date.
        if (!Version.TryParse(index.LauncherVersion, out var remote))
        {
            throw new InvalidDataException(
                $"Version de launcher illisible dans l'index distant : « {index.LauncherVersion} ».");
        }

        return Check(CurrentVersion, remote);
    }
}
