// Stand-in for the game's server. This is NOT the game server: it only does what the launcher
// talks to. It accepts TCP connections on the auth port (the launcher's status probe) and serves
// the account API over HTTP on 127.0.0.1: POST /accounts with {"login","password"} creates an
// account (201) or refuses a login already taken (409), answering {"message"}. Accounts live in
// memory; passwords are kept only as a SHA-256.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belvoro.Stubs;

public sealed class GameServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ConcurrentDictionary<string, string> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly TcpListener auth;
    private readonly HttpListener api = new();

    public GameServer(int authPort, int apiPort)
    {
        auth = new TcpListener(IPAddress.Loopback, authPort);
        api.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
    }

    public void Start()
    {
        auth.Start();
        api.Start();
        _ = AcceptAuthAsync();
        _ = ServeApiAsync();
    }

    public void Dispose()
    {
        auth.Stop();
        api.Close();
    }

    public static int Main(string[] args)
    {
        var authPort = args.Length > 0 ? int.Parse(args[0]) : 502;
        var apiPort = args.Length > 1 ? int.Parse(args[1]) : 9101;
        using var server = new GameServer(authPort, apiPort);
        server.Start();
        Console.WriteLine($"Serveur de jeu (stand-in) : auth 127.0.0.1:{authPort}, API de comptes http://127.0.0.1:{apiPort}/accounts. Ctrl+C pour arreter.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private async Task AcceptAuthAsync()
    {
        try
        {
            while (true)
            {
                // A probe only needs the connection to be accepted.
                (await auth.AcceptTcpClientAsync()).Dispose();
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    private async Task ServeApiAsync()
    {
        try
        {
            while (true)
            {
                var context = await api.GetContextAsync();
                var (status, message) = await HandleAsync(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new Answer(message), Json));
                context.Response.Close();
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    private async Task<(int Status, string Message)> HandleAsync(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/accounts")
        {
            return (404, "Ressource inconnue.");
        }

        AccountRequest? account;
        try
        {
            account = await JsonSerializer.DeserializeAsync<AccountRequest>(request.InputStream, Json);
        }
        catch (JsonException)
        {
            account = null;
        }

        if (string.IsNullOrWhiteSpace(account?.Login) || string.IsNullOrEmpty(account.Password))
        {
            return (400, "Demande invalide : identifiant et mot de passe sont requis.");
        }

        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account.Password)));
        return accounts.TryAdd(account.Login.Trim(), hash)
            ? (201, $"Compte « {account.Login.Trim()} » cree. Connectez-vous depuis le client de jeu.")
            : (409, $"L'identifiant « {account.Login.Trim()} » est deja pris.");
    }

    private sealed record AccountRequest(string? Login, string? Password);

    private sealed record Answer(string Message);
}
