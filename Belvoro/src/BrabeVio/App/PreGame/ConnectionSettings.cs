/*
 * Resolves the host and port of the authentication server. Each value is taken from its
 * environment variable if set, otherwise from a connection.json file found by walking up from
 * start directories, otherwise from a built-in default. The parameterless Resolve reads the real
 * environment, the app base directory and the current directory. The file is located and fully
 * validated before the environment is checked, so a malformed file throws
 * InvalidOperationException even when both variables are set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrabeVio.App.PreGame;

internal sealed record ConnectionSettings(string Host, int Port)
{
    internal const string HostEnvironmentVariable = "BELVORO_AUTH_HOST";
    internal const string PortEnvironmentVariable = "BELVORO_AUTH_PORT";
    private const string DefaultHost = "127.0.0.1";
    private const int DefaultPort = 502;

    public static ConnectionSettings Resolve() => Resolve(
        Environment.GetEnvironmentVariable(HostEnvironmentVariable),
        Environment.GetEnvironmentVariable(PortEnvironmentVariable),
        [AppContext.BaseDirectory, Environment.CurrentDirectory]);

    /// <summary>
    /// Only a null environment value counts as unset: an empty or blank string still goes to
    /// ParseHost or ParsePort and throws.
    /// </summary>
    internal static ConnectionSettings Resolve(
        string environmentHost,
        string environmentPort,
        IEnumerable<string> startDirectories)
    {
        var configPath = FindConfigPath(startDirectories);
        var file = configPath is null ? null : ReadConfig(configPath);

        string host;
        if (environmentHost is not null)
        {
            host = ParseHost(environmentHost, HostEnvironmentVariable);
        }
        else
        {
            host = file?.Host ?? DefaultHost;
        }

        // Port resolves independently of host: with only BELVORO_AUTH_HOST set, the port still
        // comes from the file or 502.
        int port = environmentPort is null
        ? file?.Port ?? DefaultPort
        : ParsePort(environmentPort);

        return new ConnectionSettings(host, port);
    }

    /// <summary>
    /// Each start directory is walked up to its root, trying config/connection.json and then
    /// BrabeVio/config/connection.json at every level. The first file that exists wins, so a nearer
    /// level beats its ancestors and an earlier start directory beats a later one. Returns null
    /// when nothing is found.
    /// </summary>
    private static string FindConfigPath(IEnumerable<string> startDirectories)
    {
        ArgumentNullException.ThrowIfNull(startDirectories);
        // Skips paths already tried when two start directories share ancestors; names are compared
        // case-insensitively on Windows.
        var visited = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        foreach (var directory in startDirectories)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("Connection settings start directories must not be empty.", nameof(startDirectories));
            }

            for (var current = new DirectoryInfo(Path.GetFullPath(directory));
                 current is not null;
                 current = current.Parent)
            {
                string[] candidates = [
                    Path.Combine(current.FullName, "config", "connection.json"),
                    Path.Combine(current.FullName, "BrabeVio", "config", "connection.json"),
                ];
                foreach (var candidate in candidates)
                {
                    if (visited.Add(candidate) && File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A file must supply both keys: a missing authPort throws instead of falling back to 502.
    /// </summary>
    private static ConnectionSettings ReadConfig(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A JSON literal null deserializes to null and is rejected here.
            var file = JsonSerializer.Deserialize<ConnectionFile>(stream)
                ?? throw new InvalidOperationException($"Connection configuration '{path}' must contain a JSON object.");
            var host = ParseHost(file.AuthHost, $"authHost in '{path}'");
            if (file.AuthPort is null)
            {
                throw new InvalidOperationException($"authPort in connection configuration '{path}' is required.");
            }
            var port = ValidatePort(file.AuthPort.Value, $"authPort in '{path}'");
            return new ConnectionSettings(host, port);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Connection configuration '{path}' contains invalid JSON: {ex.Message}", ex);
        }
    }

    private static string ParseHost(string value, string source)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{source} must contain a non-empty host.");
        }
        return value.Trim();
    }

    private static int ParsePort(string value)
    {
        // NumberStyles.Integer accepts surrounding spaces and a sign, so " 8080 " gives 8080 and
        // "-1" parses but then fails ValidatePort; "80.5" fails here.
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port))
        {
            throw new InvalidOperationException($"{PortEnvironmentVariable} must be an integer between 1 and 65535, got '{value}'.");
        }

        return ValidatePort(port, PortEnvironmentVariable);
    }

    private static int ValidatePort(int port, string source)
    {
        // Both ends are inclusive: 1 and 65535 pass, while 0 and 65536 throw.
        if (port is < 1 or > 65535)
        {
            throw new InvalidOperationException($"{source} must be between 1 and 65535, got {port}.");
        }

        return port;
    }

    /// <summary>
    /// AuthPort is nullable so that an absent key stays null and can be told apart from 0, which
    /// would otherwise fail only the range check.
    /// </summary>
    private sealed record ConnectionFile(
        [property: JsonPropertyName("authHost")] string AuthHost,
        [property: JsonPropertyName("authPort")] int? AuthPort);
}
