/*
 * The two outcomes of comparing the running launcher's version with the published one.
 */
namespace Belvoro.Launcher.Core.Update;

public enum SelfUpdateStatus
{
    UpToDate,
    UpdateAvailable,
}
