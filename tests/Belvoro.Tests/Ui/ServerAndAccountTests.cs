/*
 * Exercises the launcher's server status line and account creation form against local servers,
 * then checks how the auth host and ports are resolved. Connection details come from the
 * BELVORO_AUTH_HOST, BELVORO_AUTH_PORT and BELVORO_ACCOUNT_API_PORT variables set through
 * StandIn.Environment, or from config/connection.json files searched in the given folders. Fill
 * types into the form's fields and raises the signal that validation listens to.
 */
using System.Net;
using System.Net.Sockets;
using Belvoro.Launcher.Ui;
using Belvoro.Launcher.Ui.Services;
using Belvoro.Stubs;
using BrabeVio.App.PreGame;
using Godot;

namespace Belvoro.Tests.Ui;

public class ServerAndAccountTests
{
    [Fact]
    public void StatusLineFollowsTheServer()
    {
        using var sandbox = new Sandbox();
        // A plain TCP listener on a free loopback port is enough for the status probe to report
        // the server online.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var environment = StandIn.Environment(("BELVORO_AUTH_HOST", "127.0.0.1"), ("BELVORO_AUTH_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()));

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);
            Assert.StartsWith("Serveur en ligne", screen.ServerText);

            // Stopping the listener and firing the screen's only Timer starts a new probe, which
            // must find the port closed.
            listener.Stop();
            StandIn.Descendants<Godot.Timer>(screen).Single().EmitSignal(Godot.Timer.SignalName.Timeout);
            await StandIn.Until(() => !screen.ServerProbePending, "sonde");
            Assert.StartsWith("Serveur hors ligne", screen.ServerText);
        });
    }

    [Fact]
    public void TheAccountFormValidatesCreatesAndRefusesATakenLogin()
    {
        using var sandbox = new Sandbox();
        var apiPort = Core.RemoteIndexTests.FreePort();
        // Two free ports, one for the game server and one for its account API, which the form is
        // pointed at.
        using var server = new GameServer(Core.RemoteIndexTests.FreePort(), apiPort);
        server.Start();
        using var environment = StandIn.Environment(("BELVORO_AUTH_HOST", "127.0.0.1"), ("BELVORO_ACCOUNT_API_PORT", apiPort.ToString()));

        StandIn.RunScreen(sandbox, async screen =>
        {
            var account = screen.AccountScreen;
            StandIn.Press(screen.AccountButton);
            // A blank login, a 3-character password and a mismatched confirmation each give their
            // own error and keep submit disabled.
            Fill(account, "  ", "abc", "abd");
            Assert.Equal(("Identifiant obligatoire.", "Mot de passe trop court : 4 caracteres au minimum.", "La confirmation ne correspond pas au mot de passe."),
                (account.ErrorTextFor(AccountField.Login), account.ErrorTextFor(AccountField.Password), account.ErrorTextFor(AccountField.Confirmation)));
            Assert.True(account.SubmitButton.Disabled);
            // Two characters is still too short for a login.
            Fill(account, "jo", "secret", "secret");
            Assert.StartsWith("Identifiant trop court", account.ErrorTextFor(AccountField.Login));
            Assert.True(account.SubmitButton.Disabled);

            Fill(account, "joueuse", "secret", "secret");
            StandIn.Press(account.SubmitButton);
            await StandIn.Until(() => !account.SubmissionInFlight, "creation");
            // The first submit creates joueuse; the same submit again is refused because the login
            // is now taken.
            Assert.Equal("Compte « joueuse » cree. Connectez-vous depuis le client de jeu.", account.ResultText);

            StandIn.Press(account.SubmitButton);
            await StandIn.Until(() => !account.SubmissionInFlight, "refus");
            Assert.Equal("Demande de creation impossible : L'identifiant « joueuse » est deja pris.", account.ResultText);

            // With the server gone, the message names the unreachable host and API port.
            server.Dispose();
            StandIn.Press(account.SubmitButton);
            await StandIn.Until(() => !account.SubmissionInFlight, "serveur arrete");
            Assert.StartsWith($"Le serveur de comptes est injoignable (127.0.0.1:{apiPort}).\nAucune donnee n'a quitte", account.ResultText);

            // Escape hides the form and clears its fields.
            screen.GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Assert.False(account.Visible);
            Assert.Empty(account.InputFor(AccountField.Login).Text);
        });
    }

    [Fact]
    public void ConnectionSettingsTakeTheEnvironmentOverTheFirstFileFound()
    {
        using var install = new TempFolder();
        using var app = new TempFolder();
        install.Write("config/connection.json", """{"authHost":"jeu.local","authPort":7000}""");
        app.Write("config/connection.json", """{"authHost":"autre.local","authPort":7001}""");

        // With no overrides, the install folder's file wins over the app folder's because it comes
        // first in the list.
        Assert.Equal(new ConnectionSettings("jeu.local", 7000), ConnectionSettings.Resolve(null!, null!, [install.Path, app.Path]));
        // A host override is trimmed and replaces only the host; the port still comes from the
        // file.
        Assert.Equal(new ConnectionSettings("hote", 7000), ConnectionSettings.Resolve(" hote ", null!, [install.Path]));
        // The search starts in a subfolder with no config and still finds install.Path's file, so
        // parent folders are searched too.
        Assert.Equal(new ConnectionSettings("jeu.local", 80), ConnectionSettings.Resolve(null!, "80", [Path.Combine(install.Path, "sous", "dossier")]));

        // A blank host, a port above 65535 and a non-numeric port are refused.
        Assert.Throws<InvalidOperationException>(() => ConnectionSettings.Resolve(" ", null!, [install.Path]));
        Assert.Throws<InvalidOperationException>(() => ConnectionSettings.Resolve(null!, "70000", [install.Path]));
        Assert.Throws<InvalidOperationException>(() => ConnectionSettings.Resolve(null!, "port", [install.Path]));
        install.Write("config/connection.json", """{"authHost":"jeu.local"}""");
        // A file without authPort is refused even when both overrides are given.
        Assert.Throws<InvalidOperationException>(() => ConnectionSettings.Resolve("hote", "80", [install.Path]));
        install.Write("config/connection.json", "{");
        // Malformed JSON is reported as InvalidOperationException, not as a JSON exception.
        Assert.Throws<InvalidOperationException>(() => ConnectionSettings.Resolve(null!, null!, [install.Path]));
    }

    /// <summary>
    /// A missing, zero or non-numeric port falls back to 9101, and the host comes from
    /// BELVORO_AUTH_HOST in every row.
    /// </summary>
    [Theory]
    [InlineData(null, 9101)]
    [InlineData("9200", 9200)]
    [InlineData("0", 9101)]
    [InlineData("neuf", 9101)]
    public void TheAccountApiTakesTheServerHostAndItsOwnPort(string? port, int expected)
    {
        using var environment = StandIn.Environment(("BELVORO_AUTH_HOST", "serveur.local"), ("BELVORO_ACCOUNT_API_PORT", port));

        Assert.Equal(new Uri($"http://serveur.local:{expected}/"), AccountApiSettings.ResolveBaseUri());
    }

    private static void Fill(AccountCreationScreen account, string login, string password, string confirmation)
    {
        // Godot's LineEdit does not emit TextChanged when Text is set from code, so the signal is
        // emitted by hand to run validation.
        foreach (var (field, text) in new[] { (AccountField.Login, login), (AccountField.Password, password), (AccountField.Confirmation, confirmation) })
        {
            account.InputFor(field).Text = text;
            account.InputFor(field).EmitSignal(LineEdit.SignalName.TextChanged, text);
        }
    }
}
