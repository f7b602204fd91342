using System;
using System.Globalization;
using System.IO;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// Origin of the account API. The API listens on its own port, <c>9101</c> by default. The host is
/// never invented here: it is resolved from the server settings by the same reader the probe uses,
/// so the API cannot drift away from the server the player was pointed at.
/// </summary>
internal static class AccountApiSettings
{
    /// <summary>Overrides the API port only. The host always stays the configured server one.</summary>
    private const string PortEnvironmentVariable = "BELVORO_ACCOUNT_API_PORT";

    private const int DefaultPort = 9101;

    /// <summary>Last-resort host when the server settings cannot be read.</summary>
    private const string FallbackHost = "127.0.0.1";

    /// <summary>
    /// Only InvalidOperationException and IOException fall back to the loopback host; other
    /// exceptions reach the caller.
    /// </summary>
    public static Uri ResolveBaseUri()
    {
        string host;
        try
        {
            // An empty string is passed to the same settings reader the probe uses, so the API
            // host follows the configured server.
            host = ServerProbe.ResolveSettings(string.Empty).Host;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            host = FallbackHost;
        }

        return new Uri($"http://{host}:{ResolvePort()}/");
    }

    private static int ResolvePort()
    {
        string? raw = Environment.GetEnvironmentVariable(PortEnvironmentVariable);
        // An unset variable keeps the default port.
        if (raw is null)
        {
            return DefaultPort;
        }

        // A value that is not an integer or is outside 1 to 65535 is ignored and 9101 is used,
        // rather than throwing.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port is > 0 and <= 65535
            ? port
            : DefaultPort;
    }
}
