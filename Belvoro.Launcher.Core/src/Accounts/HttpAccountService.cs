using System.Net.Http.Json;
using System.Text.Json;
using Belvoro.Launcher.Core.Json;

namespace Belvoro.Launcher.Core.Accounts;

public interface IAccountService
{
    Task<AccountCreationResult> CreateAccountAsync(string login, string password, CancellationToken cancellationToken);
}

/// <summary>
/// Client de l'API de comptes : <c>POST {base}accounts</c> avec <c>{"login","password"}</c> ;
/// la reponse porte <c>{"message"}</c>, le succes ou le motif du refus, leve en
/// <see cref="HttpRequestException"/>. Seul un serveur injoignable rend <c>Success = false</c> :
/// rien n'est parti. Le mot de passe ne va que dans le corps de la requete : jamais journalise ni ecrit.
/// </summary>
public sealed class HttpAccountService(Uri baseUri) : IAccountService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<AccountCreationResult> CreateAccountAsync(string login, string password, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsJsonAsync(new Uri(baseUri, "accounts"), new AccountRequest(login, password), LauncherJson.Read, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
            when (exception.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
        {
            // No connection was made, so nothing left the machine.
            return new AccountCreationResult(false, $"Le serveur de comptes est injoignable ({baseUri.Authority}).");
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout is a failure, not a cancel the user asked for.
            throw new TimeoutException($"Le serveur de comptes ({baseUri.Authority}) n'a pas repondu a temps.", exception);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            string? message = null;
            try
            {
                message = JsonSerializer.Deserialize<AccountAnswer>(body, LauncherJson.Read)?.Message;
            }
            catch (JsonException)
            {
                // An answer that is not JSON keeps the generic text below.
            }

            message ??= $"Reponse inattendue du serveur de comptes ({(int)response.StatusCode}).";
            // The request was sent, so a refusal is a failure, not a "nothing left" result.
            return response.IsSuccessStatusCode
                ? new AccountCreationResult(true, message)
                : throw new HttpRequestException(message, null, response.StatusCode);
        }
    }

    private sealed record AccountRequest(string Login, string Password);

    private sealed record AccountAnswer(string? Message);
}
