/*
 * Holds one server probe outcome: its status, the address probed and detail text.
 */
namespace Belvoro.Launcher.Ui.Services;

internal sealed record ServerProbeResult(ServerStatus Status, string Address, string Detail);
