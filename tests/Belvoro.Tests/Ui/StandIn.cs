using System.Net;
using Belvoro.Launcher.Core.Settings;
using Belvoro.Launcher.Ui;
using Belvoro.Launcher.Ui.Services;
using Godot;

// The frame loop, the theme and the environment are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvoro.Tests.Ui;

/// <summary>Runs scenes on the Godot stand-in's frame loop, as the host does.</summary>
internal static class StandIn
{
    /// <summary>
    /// Set by Run once the scenario starts; Frames and everything built on it fail before then, and
    /// a second Run overwrites it.
    /// </summary>
    private static SceneTree tree = null!;

    /// <summary>
    /// Computed once per process by walking up from the test binaries; see FindRoot.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRoot();

    /// <summary>
    /// Passed to the loop as its --path, the Godot project folder that scenes load resources from.
    /// </summary>
    public static string ResourceRoot => Path.Combine(RepositoryRoot, "Belvoro", "src", "Belvoro");

    /// <summary>
    /// Runs the loop on this thread with the scene; the scenario starts on the first frame and the
    /// loop ends with it. Returns the loop's exit code; a failed scenario is rethrown.
    /// </summary>
    public static int Run(Func<Node> scene, Func<Node, Task> scenario)
    {
        // Both are captured by the lambdas below; the failure is read after the loop returns, on
        // this same thread.
        Exception? failure = null;
        var started = false;
        var code = MainLoop.Run(["--path", ResourceRoot], () =>
        {
            // The factory runs on every call of this callback, so a rebuilt scene (the options
            // test waits for one) gets a fresh node, while the started flag keeps the scenario on
            // the first node only.
            var node = scene();
            if (!started)
            {
                started = true;
                // Deferred so the scenario begins after the node is in the tree; GetTree would
                // have no tree to return any earlier.
                Callable.From(async () =>
                {
                    tree = node.GetTree();
                    try
                    {
                        await scenario(node);
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }

                    // Quitting in both branches ends the loop, so a thrown scenario shows as exit
                    // code 1 instead of hanging the test run.
                    tree.Quit(failure is null ? 0 : 1);
                }).CallDeferred();
            }

            return node;
        });
        if (failure is not null)
        {
            // Rethrown with its original stack trace rather than wrapped, so an assertion failure
            // reads as if thrown in the test itself.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }

        return code;
    }

    /// <summary>A main screen over the sandbox's settings, the way LauncherRoot builds it.</summary>
    public static int RunScreen(Sandbox sandbox, Func<MainScreen, Task> scenario) =>
        Run(() =>
        {
            // A plain Control root with the screen as its only MainScreen child, which the Single
            // call below relies on.
            var root = new Control();
            root.AddChild(new MainScreen(new LauncherWorkflow(sandbox.SettingsPath)));
            return root;
        }, root => scenario(root.GetChildren().OfType<MainScreen>().Single()));

    public static async Task Frames(int count = 1)
    {
        // Each pass awaits one process_frame signal, so a count of 10 gives ten frames of UI
        // processing.
        for (var frame = 0; frame < count; frame++)
        {
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    public static async Task Until(Func<bool> condition, string what, double seconds = 20)
    {
        // Wall-clock deadline in UTC; the condition is tested before the first wait, so an already
        // true condition returns at once.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Toujours pas : " + what);
            }

            // Polls once per frame, which lets the screen's deferred work run between checks.
            await Frames();
        }
    }

    /// <summary>Activates the screen and waits for its first analysis and probe.</summary>
    public static async Task ActivateAsync(MainScreen screen)
    {
        screen.Activate();
        await Idle(screen);
    }

    /// <summary>
    /// Both halves matter: after a restart LastAnalysis still holds the old result, so only
    /// HasWorkInFlight shows that the new run has ended.
    /// </summary>
    public static Task Idle(MainScreen screen) =>
        Until(() => screen.LastAnalysis is not null && !screen.HasWorkInFlight, "analyse terminee");

    public static void Press(BaseButton button)
    {
        // Emitting Pressed directly skips Godot's own input handling, so this assert stands in for
        // the disabled-button guard.
        Assert.False(button.Disabled, "bouton desactive");
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Pre-order, depth first: a root whose child A holds B yields A and then B, and only after
    /// that filters to T.
    /// </summary>
    public static IEnumerable<T> Descendants<T>(Node node) =>
        node.GetChildren().SelectMany(child => new[] { child }.Concat(Descendants<Node>(child))).OfType<T>();

    /// <summary>Sets environment variables for the scope, then restores them.</summary>
    public static IDisposable Environment(params (string Name, string? Value)[] variables)
    {
        // Old values are captured before any is set, so a name listed twice still restores to its
        // value from before the scope.
        var previous = variables.Select(variable => (variable.Name, System.Environment.GetEnvironmentVariable(variable.Name))).ToArray();
        foreach (var (name, value) in variables)
        {
            // A null value removes the variable for the scope.
            System.Environment.SetEnvironmentVariable(name, value);
        }

        return new Restore(() =>
        {
            foreach (var (name, value) in previous)
            {
                // Writing back null deletes a variable that did not exist before the scope.
                System.Environment.SetEnvironmentVariable(name, value);
            }
        });
    }

    private static string FindRoot()
    {
        // Precondition: the tests run from a build output inside the repository; the walk stops at
        // the first folder holding Belvoro.slnx.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Belvoro.slnx")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }

    /// <summary>
    /// Wraps the restoring action so callers can hold it in a using declaration.
    /// </summary>
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>A copy of the sample source, an empty install folder and a settings file using them.</summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Owns the whole sandbox tree; disposing the sandbox disposes it.
    /// </summary>
    private readonly TempFolder folder = new();

    public Sandbox()
    {
        // Copies into a fresh folder, so File.Copy never meets an existing target.
        CopyDirectory(Path.Combine(StandIn.RepositoryRoot, "Belvoro", "sample-source"), SourcePath);
        // Default settings point at the copy and at an install folder that does not exist yet.
        WriteSettings(settings => settings.GameExecutablePath = "base/jeu.sh");
    }

    public string SourcePath => Path.Combine(folder.Path, "source");

    public string InstallPath => Path.Combine(folder.Path, "jeu");

    public string SettingsPath => Path.Combine(folder.Path, "settings.json");

    public void WriteSettings(Action<LauncherSettings> change)
    {
        // Each call starts over from these two paths, so changes from an earlier call are lost; a
        // test that changes another field and still wants the default executable restates it, as
        // the install test does.
        var settings = new LauncherSettings { SourceDirectory = SourcePath, InstallDirectory = InstallPath };
        change(settings);
        settings.Save(SettingsPath);
    }

    public LauncherSettings ReadSettings() => LauncherSettings.Load(SettingsPath);

    /// <summary>Changes, adds or (null) removes a source file, and the manifest with it.</summary>
    public void ChangeSource(string relativePath, string? content)
    {
        var path = Path.Combine(SourcePath, relativePath);
        if (content is null)
        {
            // Deleting a file that is already absent does nothing, so removing it twice is
            // harmless.
            File.Delete(path);
        }
        else
        {
            File.WriteAllText(path, content);
        }

        // The manifest is rebuilt from the base, hd and 4k folders only, each of which must exist;
        // every entry holds a forward-slash path, the byte size and the lowercase SHA-256 hex, and
        // files in any other pack folder stay unlisted.
        var entries = new[] { "base", "hd", "4k" }
            .SelectMany(pack => Directory.EnumerateFiles(Path.Combine(SourcePath, pack), "*", SearchOption.AllDirectories))
            .Select(file => (Path: Path.GetRelativePath(SourcePath, file).Replace('\\', '/'), Bytes: File.ReadAllBytes(file)))
            .Select(file => $"{{\"path\":\"{file.Path}\",\"size\":{file.Bytes.Length},\"sha256\":\"{Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file.Bytes))}\"}}");
        // Overwrites the whole manifest, replacing the listing the sample source shipped with.
        File.WriteAllText(Path.Combine(SourcePath, "manifest.json"), "{\"files\":[" + string.Join(",", entries) + "]}");
    }

    public void Dispose() => folder.Dispose();

    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }
}

/// <summary>
/// A static file server on 127.0.0.1. A request for <see cref="HeldPath"/> waits until
/// <see cref="Release"/>.
/// </summary>
internal sealed class StaticServer : IDisposable
{
    /// <summary>
    /// Listens on every path of the port; Url adds the /contenu base that each request is stripped
    /// of.
    /// </summary>
    private readonly HttpListener listener = new();
    /// <summary>
    /// Continuations run asynchronously, so completing it from a test does not run the held
    /// handlers inline on the test's thread.
    /// </summary>
    private readonly TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public StaticServer(string root)
    {
        // The port comes from a helper on another test class.
        var port = Core.RemoteIndexTests.FreePort();
        Url = $"http://127.0.0.1:{port}/contenu";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Accept loop: each request gets its own task, so one held request never blocks the
        // others.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // Drops the /contenu/ prefix and unescapes, so a request for
                    // /contenu/base/data/regles.txt matches a HeldPath of base/data/regles.txt.
                    var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath)["/contenu/".Length..];
                    // Every request for the held path waits, not just the first, until Release is
                    // called.
                    if (relative == HeldPath)
                    {
                        Held.TrySetResult();
                        await released.Task;
                    }

                    var path = Path.Combine(root, relative);
                    // Missing files get a 404 with an empty body.
                    context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                    if (File.Exists(path))
                    {
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    }

                    context.Response.Close();
                });
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// Can be set after construction because requests only arrive once the test starts the screen.
    /// </summary>
    public string? HeldPath { get; set; }

    /// <summary>Completes once a request for the held path arrives.</summary>
    public TaskCompletionSource Held { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// TrySetResult makes repeat calls harmless, which Dispose relies on when a test has already
    /// released.
    /// </summary>
    public void Release() => released.TrySetResult();

    public void Dispose()
    {
        // Released before closing so handlers still waiting on the held path can finish.
        Release();
        listener.Close();
    }
}
