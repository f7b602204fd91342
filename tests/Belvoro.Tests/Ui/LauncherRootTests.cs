/*
 * Drives the Godot launcher screens through StandIn and Sandbox to check start-up under the saved
 * theme, closing, dragging and minimising the window, then checks the Chronique palettes and theme
 * catalogue. ChroniqueTheme keeps the active theme in static state, so tests that change it set it
 * back to Parchemin.
 */
using Belvoro.Launcher.Core.Settings;
using Belvoro.Launcher.Ui;
using BrabeVio.App.UI.Chronique;
using BrabeVio.Core.Settings;
using Godot;

namespace Belvoro.Tests.Ui;

public class LauncherRootTests
{
    [Fact]
    public void StartsUnderTheSavedThemeAndTheCloseButtonEndsTheLoop()
    {
        using var sandbox = new Sandbox();
        using var config = new TempFolder();
        // XDG_CONFIG_HOME points at the scratch folder, which the next line shows moves the
        // default settings path under it.
        using var environment = StandIn.Environment(("XDG_CONFIG_HOME", config.Path), ("GODOT_EDITOR", "1"));
        Assert.StartsWith(config.Path, LauncherSettings.DefaultFilePath);
        // The saved theme name is lowercase onyx.
        sandbox.WriteSettings(settings => settings.ThemeName = "onyx");
        Directory.CreateDirectory(Path.GetDirectoryName(LauncherSettings.DefaultFilePath)!);
        File.Copy(sandbox.SettingsPath, LauncherSettings.DefaultFilePath);
        // Parchemin is made active first, so seeing Onyx below proves the saved setting was
        // applied and its name normalised.
        ChroniqueTheme.SetTheme("Parchemin");

        var code = StandIn.Run(() => new LauncherRoot(), async root =>
        {
            var screen = root.GetChildren().OfType<MainScreen>().Single();
            Assert.Equal("Onyx", ChroniqueTheme.Active.Name);
            await StandIn.Idle(screen);
            Assert.Equal("INSTALLER", screen.PrimarySlot.ActionButton.Text);

            StandIn.Press(screen.WindowCloseButton);
            await StandIn.Frames(3);
            // Reached only if frames keep running after the close button; Run must instead end
            // with exit code 0 before getting here.
            throw new Xunit.Sdk.XunitException("la boucle tourne encore apres la fermeture");
        });

        Assert.Equal(0, code);
        // Restores the default theme for other tests.
        ChroniqueTheme.SetTheme("Parchemin");
    }

    [Fact]
    public void TheTopBarMinimisesAndDragsTheWindow()
    {
        using var sandbox = new Sandbox();

        StandIn.RunScreen(sandbox, async screen =>
        {
            var window = screen.GetWindow();
            // Window at (200,100); the press comes with the mouse at (210,105), the move to
            // (250,125) shifts it by (40,20) to (240,120), and the motion to (400,400) after
            // release must not move it.
            window.Position = new Vector2I(200, 100);
            var viewport = screen.GetViewport();
            // The events emitted on the handle carry no position, so the drag follows the mouse
            // positions pushed into the viewport.
            viewport.PushInput(new InputEventMouseMotion { GlobalPosition = new Vector2(210, 105) });
            screen.DragHandle.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
            viewport.PushInput(new InputEventMouseMotion { GlobalPosition = new Vector2(250, 125) });
            screen.DragHandle.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseMotion());
            screen.DragHandle.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
            viewport.PushInput(new InputEventMouseMotion { GlobalPosition = new Vector2(400, 400) });
            screen.DragHandle.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseMotion());
            Assert.Equal(new Vector2I(240, 120), window.Position);

            StandIn.Press(screen.WindowMinimizeButton);
            Assert.Equal(Window.ModeEnum.Minimized, window.Mode);
            await StandIn.Frames();
        });
    }

    [Fact]
    public void PalettesFollowTheCatalogueAndTheActiveTheme()
    {
        // Palettes mirror the catalogue's theme names in the same order.
        Assert.Equal(ClientSettingsThemeCatalog.ThemeNames, ChroniquePalette.All.Select(palette => palette.Name));
        Assert.Equal("Parchemin", ChroniquePalette.Default.Name);
        // ByName ignores case and returns the same instance; an unknown name gives null.
        var onyx = ChroniquePalette.ByName("ONYX")!;
        Assert.Same(onyx, ChroniquePalette.ByName("onyx"));
        Assert.Null(ChroniquePalette.ByName("Sepia"));
        // Onyx has a two-stop surface gradient and no inset gradient.
        Assert.Equal(2, onyx.SurfaceGradient!.Stops.Length);
        Assert.Null(onyx.InsetGradient);

        ChroniqueTheme.SetTheme("Parchemin");
        var parcheminInk = ChroniqueTheme.Ink;
        ChroniqueTheme.SetTheme("onyx");
        // Switching themes sets ChroniqueTheme.Ink to the palette's value.
        Assert.Equal(onyx.Ink, ChroniqueTheme.Ink);
        Assert.NotEqual(parcheminInk, ChroniqueTheme.Ink);
        ChroniqueTheme.SetTheme("Parchemin");
        // A corner ornament (2 px gap, 14 px) stays in the unstretched margin of a small radius.
        var ornamented = ChroniqueMaterialStyleBox.Elevated(onyx.Ink, onyx.Ink, 180f, 4, 0, 0, 0, default, 0, 0, onyx.Ink);
        Assert.Equal(16, ornamented.TextureMargin);
    }

    /// <summary>
    /// Rows add an unknown Sepia theme, give warning a colour name instead of hex, drop the warning
    /// role, and push a gradient stop to 140%.
    /// </summary>
    [Theory]
    [InlineData("\"Onyx\": {", "\"Sepia\": {}, \"Onyx\": {")]
    [InlineData("\"warning\": \"#e0b24a\"", "\"warning\": \"orange\"")]
    [InlineData(",\n      \"warning\": \"#e0b24a\"", "")]
    [InlineData("#2e2a26 0%", "#2e2a26 140%")]
    public void TheCatalogueRefusesUnknownThemesAndBadRoles(string original, string replacement)
    {
        // Reads the real theme file from the repository; each row edits one spot of it.
        var json = File.ReadAllText(Path.Combine(StandIn.RepositoryRoot, "Belvoro", "src", "BrabeVio", "App", "UI", "Chronique", "chronique-themes.json"));
        // Ensures the text to replace is still in the file, so the throw below comes from the
        // edit.
        Assert.Contains(original, json);

        Assert.Throws<InvalidDataException>(() => ClientSettingsThemeCatalog.Parse(json.Replace(original, replacement)));
        // Names are trimmed and matched ignoring case; null and unknown names fall back to
        // Parchemin.
        Assert.Equal(("Onyx", "Parchemin", "Parchemin"),
            (ClientSettingsThemeCatalog.NormalizeThemeName(" onyx "), ClientSettingsThemeCatalog.NormalizeThemeName(null), ClientSettingsThemeCatalog.NormalizeThemeName("Sepia")));
    }
}
