/*
 * Declares enums for the launcher install stage, the self-update result and the server status.
 */
namespace Belvoro.Launcher.Ui.Services;

internal enum LauncherStage
{
    SourceMissing = 0,
    NotInstalled = 1,
    Interrupted = 2,
    UpdateAvailable = 3,
    UpToDate = 4,
}

public enum SelfUpdateOutcome
{
    Continue = 0,
    Restarting = 1,
}

/// <summary>
/// Unknown is zero, so a default value reads as Unknown.
/// </summary>
internal enum ServerStatus
{
    Unknown = 0,
    Online = 1,
    Offline = 2,
}
