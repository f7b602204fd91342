/*
 * Immutable record pairing a self-update status with the current and remote versions.
 */
using System;

namespace Belvoro.Launcher.Core.Update
{
    public sealed record SelfUpdateResult(
        SelfUpdateStatus Status,
        Version CurrentVersion,
        Version RemoteVersion);
}
