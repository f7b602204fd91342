// Godot stand-in. This is NOT the Godot engine: the engine cannot run on these machines, so
// this plain managed assembly (named GodotSharp, namespace Godot) carries only the members the
// launcher calls, written from its callers. It keeps a node tree with Godot's callbacks, signals
// as C# events, deferred calls on a main thread with its SynchronizationContext, timers, a frame
// loop, input pushed to _Input, Godot's command line and res:// reads. It renders nothing and
// lays nothing out: sizes and positions are only what code sets.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute : Attribute
{
}

public enum Error
{
    Ok = 0,
    Failed = 1,
}

public class GodotObject
{
    private static ulong nextInstanceId = 1;
    private readonly ulong instanceId = Interlocked.Increment(ref nextInstanceId);
    private readonly Dictionary<string, List<(Delegate Handler, bool Once)>> signals = new();
    private readonly Dictionary<string, Variant> meta = new();
    private volatile bool freed;

    public class SignalName
    {
    }

    public class MethodName
    {
    }

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.freed;

    public ulong GetInstanceId() => instanceId;

    public bool HasMeta(StringName name) => meta.ContainsKey(name);

    public void SetMeta(StringName name, Variant value) => meta[name] = value;

    public Variant GetMeta(StringName name) => meta.TryGetValue(name, out var value) ? value : default;

    public virtual void Free() => freed = true;

    /// <summary>Raises the event of that name with the arguments, as Godot emits a signal.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        Emit(signal, args.Select(arg => arg.Obj).ToArray());
        // Ok even for a signal of no such name, unlike Godot, which returns an unavailable error.
        return Error.Ok;
    }

    /// <summary>Runs the C# method of that name at the next frame, on the main thread.</summary>
    public void CallDeferred(StringName method, params Variant[] args)
    {
        // Deferred calls run at the start of the next frame here, unlike Godot, which runs them at
        // the end of the current one.
        MainLoop.Defer(() =>
        {
            var target = GetType().GetMethods().First(candidate => candidate.Name == method && candidate.GetParameters().Length == args.Length);
            target.Invoke(this, Convert(args.Select(arg => arg.Obj).ToArray(), target.GetParameters()));
        });
    }

    /// <summary>Completes at the next emission of the signal.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    protected void Connect(StringName signal, Delegate handler, bool once = false)
    {
        if (handler is null)
        {
            return;
        }

        lock (signals)
        {
            if (!signals.TryGetValue(signal, out var handlers))
            {
                signals[signal] = handlers = new List<(Delegate, bool)>();
            }

            handlers.Add((handler, once));
        }
    }

    protected void Disconnect(StringName signal, Delegate handler)
    {
        lock (signals)
        {
            if (signals.TryGetValue(signal, out var handlers))
            {
                var index = handlers.FindLastIndex(entry => Equals(entry.Handler, handler));
                if (index >= 0)
                {
                    handlers.RemoveAt(index);
                }
            }
        }
    }

    internal void ConnectOnce(StringName signal, Action continuation) => Connect(signal, continuation, once: true);

    protected internal void Emit(StringName signal, params object[] args)
    {
        (Delegate Handler, bool Once)[] handlers;
        lock (signals)
        {
            if (!signals.TryGetValue(signal, out var list))
            {
                return;
            }

            handlers = list.ToArray();
            list.RemoveAll(entry => entry.Once);
        }

        foreach (var (handler, once) in handlers)
        {
            if (once)
            {
                ((Action)handler)();
                continue;
            }

            try
            {
                handler.DynamicInvoke(Convert(args, handler.Method.GetParameters()));
            }
            catch (TargetInvocationException exception)
            {
                GD.PushError($"Erreur dans le gestionnaire du signal {signal} : {exception.InnerException}");
            }
        }
    }

    private static object[] Convert(object[] args, ParameterInfo[] parameters) =>
        parameters.Select((parameter, index) =>
        {
            var value = index < args.Length ? args[index] : null;
            return value is null || parameter.ParameterType.IsInstanceOfType(value)
                ? value
                : System.Convert.ChangeType(value, parameter.ParameterType, System.Globalization.CultureInfo.InvariantCulture);
        }).ToArray();
}

/// <summary>Awaitable of ToSignal: resumes on the main thread at the next emission.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private readonly GodotObject source;
    private readonly StringName signal;

    internal SignalAwaiter(GodotObject source, StringName signal)
    {
        this.source = source;
        this.signal = signal;
    }

    public bool IsCompleted => false;

    public SignalAwaiter GetAwaiter() => this;

    public void OnCompleted(Action continuation) => source.ConnectOnce(signal, continuation);

    /// <summary>
    /// The result is always empty here, unlike Godot, where awaiting a signal gives its emitted
    /// arguments.
    /// </summary>
    public Variant[] GetResult() => System.Array.Empty<Variant>();
}

public readonly struct Callable
{
    private readonly Action action;

    private Callable(Action action) => this.action = action;

    public static Callable From(Action action) => new(action);

    public void CallDeferred() => MainLoop.Defer(action);
}

public class Node : GodotObject
{
    private readonly List<Node> children = new();
    private Node parent;
    private bool readyDone;

    public new class SignalName : GodotObject.SignalName
    {
    }

    public new class MethodName : GodotObject.MethodName
    {
    }

    public StringName Name { get; set; } = string.Empty;

    internal SceneTree Tree { get; private set; }

    public virtual void _EnterTree()
    {
    }

    public virtual void _Ready()
    {
    }

    public virtual void _ExitTree()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public virtual void _Input(InputEvent @event)
    {
    }

    public virtual void _Notification(int what)
    {
    }

    internal bool ProcessEnabled { get; private set; } = true;

    public void SetProcess(bool enable) => ProcessEnabled = enable;

    /// <summary>The descendant at that path of names, or null.</summary>
    public T GetNodeOrNull<T>(NodePath path) where T : class
    {
        Node node = this;
        // Only child names separated by slashes are followed here; unlike Godot, no absolute path,
        // ".." or "%" name resolves.
        foreach (var name in ((string)path).Split('/'))
        {
            node = node?.children.FirstOrDefault(child => child.Name == name);
        }

        return node as T;
    }

    public bool IsInsideTree() => Tree is not null;

    public SceneTree GetTree() => Tree;

    public Viewport GetViewport() => Tree?.Root;

    public Window GetWindow() => Tree?.Root;

    public Node GetParent() => parent;

    public Collections.Array<Node> GetChildren() => new(children);

    public void AddChild(Node node)
    {
        if (node.parent is not null)
        {
            // A node that already has a parent throws here, unlike Godot, which reports an error
            // and leaves the node where it is.
            throw new InvalidOperationException($"{node.Name} a deja un parent.");
        }

        children.Add(node);
        node.parent = this;
        OnChildrenChanged();
        if (Tree is not null)
        {
            node.Enter(Tree);
        }
    }

    public void RemoveChild(Node node)
    {
        if (!children.Remove(node))
        {
            return;
        }

        node.parent = null;
        OnChildrenChanged();
        if (node.Tree is not null)
        {
            node.Exit();
        }
    }

    /// <summary>Index -1 moves the child last.</summary>
    public void MoveChild(Node child, int toIndex)
    {
        children.Remove(child);
        // An index past the end is clamped here, unlike Godot, which reports an error and does not
        // move the child.
        children.Insert(toIndex < 0 ? children.Count + 1 + toIndex : Math.Min(toIndex, children.Count), child);
        OnChildrenChanged();
    }

    public void QueueFree()
    {
        if (MainLoop.Current is { } loop)
        {
            loop.QueueDelete(this);
        }
        else
        {
            Free();
        }
    }

    public override void Free()
    {
        parent?.RemoveChild(this);
        foreach (var child in children.ToArray())
        {
            child.Free();
        }

        base.Free();
    }

    internal virtual void OnChildrenChanged()
    {
    }

    /// <summary>Depth-first, parent before children.</summary>
    internal IEnumerable<Node> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in children.ToArray())
        {
            foreach (var node in child.SelfAndDescendants())
            {
                yield return node;
            }
        }
    }

    internal void Enter(SceneTree tree)
    {
        Tree = tree;
        _EnterTree();
        foreach (var child in children.ToArray())
        {
            if (child.parent == this && child.Tree is null)
            {
                child.Enter(tree);
            }
        }

        if (!readyDone)
        {
            readyDone = true;
            _Ready();
        }
    }

    internal void Exit()
    {
        foreach (var child in Enumerable.Reverse(children.ToArray()))
        {
            child.Exit();
        }

        _ExitTree();
        Tree = null;
    }
}

public class SceneTree : GodotObject
{
    private readonly Func<Node> sceneFactory;
    private Node currentScene;

    internal SceneTree(Func<Node> sceneFactory)
    {
        this.sceneFactory = sceneFactory;
        Root = new Window { Name = "root" };
    }

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "ProcessFrame";
    }

    public event Action ProcessFrame
    {
        add => Connect(SignalName.ProcessFrame, value);
        remove => Disconnect(SignalName.ProcessFrame, value);
    }

    public Window Root { get; }

    internal int? ExitCode { get; private set; }

    public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

    /// <summary>Frees the scene and builds it again from the host's factory, at the next frame.</summary>
    public Error ReloadCurrentScene()
    {
        MainLoop.Defer(() =>
        {
            currentScene?.Free();
            LoadScene();
        });
        return Error.Ok;
    }

    internal void Start()
    {
        Root.Enter(this);
        LoadScene();
    }

    private void LoadScene()
    {
        currentScene = sceneFactory();
        Root.AddChild(currentScene);
    }
}

/// <summary>
/// The frame loop: Godot's part, run by the host with the command line and the scene factory.
/// </summary>
public sealed class MainLoop
{
    private const double FrameSeconds = 1.0 / 60.0;

    private readonly ConcurrentQueue<Action> deferred = new();
    private readonly HashSet<Node> toDelete = new();
    private readonly HashSet<CanvasItem> toRedraw = new();
    private readonly int mainThreadId = Environment.CurrentManagedThreadId;

    private MainLoop()
    {
    }

    internal static MainLoop Current { get; private set; }

    /// <summary>
    /// Reads Godot's command line (<c>--path DIR</c>, user arguments after <c>--</c>), builds the
    /// scene from <paramref name="sceneFactory"/> and runs frames until <c>SceneTree.Quit</c>.
    /// </summary>
    public static int Run(string[] args, Func<Node> sceneFactory)
    {
        OS.SetCommandLine(args);
        var loop = new MainLoop();
        var previousContext = SynchronizationContext.Current;
        Current = loop;
        SynchronizationContext.SetSynchronizationContext(new MainThreadContext(loop));
        try
        {
            var tree = new SceneTree(sceneFactory);
            tree.Start();
            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed.TotalSeconds;
            while (tree.ExitCode is null)
            {
                var now = clock.Elapsed.TotalSeconds;
                loop.Frame(tree, now - last);
                last = now;
                var spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(spare));
                }
            }

            tree.Root.Exit();
            return tree.ExitCode.Value;
        }
        finally
        {
            Current = null;
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }

    internal static void Defer(Action action)
    {
        var loop = Current ?? throw new InvalidOperationException("Aucune boucle de jeu ne tourne.");
        loop.deferred.Enqueue(action);
    }

    internal void QueueDelete(Node node) => toDelete.Add(node);

    internal void QueueRedraw(CanvasItem item) => toRedraw.Add(item);

    private void Frame(SceneTree tree, double delta)
    {
        // Only what was queued before this frame runs now; what it queues waits for the next one.
        for (var count = deferred.Count; count > 0 && deferred.TryDequeue(out var action); count--)
        {
            Guard(action);
        }

        tree.Emit(SceneTree.SignalName.ProcessFrame);
        foreach (var node in tree.Root.SelfAndDescendants().ToArray())
        {
            if (GodotObject.IsInstanceValid(node) && node.IsInsideTree())
            {
                if (node is Timer timer)
                {
                    Guard(() => timer.Advance(delta));
                }

                if (node.ProcessEnabled)
                {
                    Guard(() => node._Process(delta));
                }
            }
        }

        foreach (var item in toRedraw.ToArray())
        {
            toRedraw.Remove(item);
            if (GodotObject.IsInstanceValid(item) && item.IsInsideTree())
            {
                Guard(item.Redraw);
            }
        }

        foreach (var node in toDelete.ToArray())
        {
            toDelete.Remove(node);
            if (GodotObject.IsInstanceValid(node))
            {
                node.Free();
            }
        }
    }

    /// <summary>Like the engine, an error in a callback is reported and the loop goes on.</summary>
    private static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            GD.PushError(exception.ToString());
        }
    }

    private sealed class MainThreadContext(MainLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) => loop.deferred.Enqueue(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (Environment.CurrentManagedThreadId == loop.mainThreadId)
            {
                callback(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try
                {
                    callback(state);
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

public class Viewport : Node
{
    private bool inputHandled;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "SizeChanged";
    }

    public event Action SizeChanged
    {
        add => Connect(SignalName.SizeChanged, value);
        remove => Disconnect(SignalName.SizeChanged, value);
    }

    /// <summary>Sends the event to _Input in reverse tree order until one handles it.</summary>
    public void PushInput(InputEvent @event)
    {
        inputHandled = false;
        if (@event is InputEventMouse mouse)
        {
            DisplayServer.MousePosition = new Vector2I((int)mouse.GlobalPosition.X, (int)mouse.GlobalPosition.Y);
        }

        foreach (var node in SelfAndDescendants().Reverse().ToArray())
        {
            if (node.IsInsideTree())
            {
                node._Input(@event);
            }

            if (inputHandled)
            {
                break;
            }
        }
    }

    public void SetInputAsHandled() => inputHandled = true;

    /// <summary>
    /// Only a Window works here; unlike Godot, any other Viewport fails the cast.
    /// </summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, ((Window)this).Size);
}

public class Window : Viewport
{
    public enum ModeEnum
    {
        Windowed = 0,
        Minimized = 1,
    }

    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName FocusEntered = "FocusEntered";
    }

    public event Action FocusEntered
    {
        add => Connect(SignalName.FocusEntered, value);
        remove => Disconnect(SignalName.FocusEntered, value);
    }

    public string Title { get; set; } = string.Empty;

    public Vector2I Size { get; set; } = new(1280, 720);

    public Vector2I MinSize { get; set; }

    public Vector2I Position { get; set; }

    public ModeEnum Mode { get; set; }

    public bool Borderless { get; set; }

    public bool Visible { get; set; } = true;

    public void Hide() => Visible = false;

    /// <summary>
    /// Sets Size to minSize exactly and never moves the window, unlike Godot, which centres it.
    /// </summary>
    public void PopupCentered(Vector2I minSize = default)
    {
        if (minSize != default)
        {
            Size = minSize;
        }

        Visible = true;
    }
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));

    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + string.Concat(what));

    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + string.Concat(what));

    /// <summary>A texture for an existing PNG under res://; null, with an error, when missing.</summary>
    public static T Load<T>(string path) where T : class
    {
        var bytes = FileAccess.GetFileAsBytes(path);
        if (bytes.Length == 0)
        {
            PushError($"Ressource introuvable : {path}");
            return null;
        }

        var image = new Image();
        image.LoadPngFromBuffer(bytes);
        return ImageTexture.CreateFromImage(image) as T ?? throw new NotSupportedException($"{typeof(T).Name} : seules les textures se chargent ici.");
    }
}

public static class OS
{
    private static string[] userArgs = System.Array.Empty<string>();

    internal static void SetCommandLine(string[] args)
    {
        // Only arguments after "--" count as user arguments here; Godot also takes those after
        // "++".
        var separator = System.Array.IndexOf(args, "--");
        var engineArgs = separator < 0 ? args : args[..separator];
        userArgs = separator < 0 ? System.Array.Empty<string>() : args[(separator + 1)..];
        var path = System.Array.IndexOf(engineArgs, "--path");
        ProjectSettings.ResourceRoot = Path.GetFullPath(path >= 0 && path + 1 < engineArgs.Length ? engineArgs[path + 1] : Environment.CurrentDirectory);
    }

    public static string[] GetCmdlineUserArgs() => userArgs;

    public static string GetExecutablePath() => Environment.ProcessPath ?? string.Empty;

    /// <summary>Platform names, and "editor" only for a run from the editor (GODOT_EDITOR=1).</summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "editor" => Environment.GetEnvironmentVariable("GODOT_EDITOR") == "1",
        "template" => Environment.GetEnvironmentVariable("GODOT_EDITOR") != "1",
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        "linuxbsd" or "linux" => OperatingSystem.IsLinux(),
        "pc" => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux(),
        _ => false,
    };
}

public static class ProjectSettings
{
    internal static string ResourceRoot { get; set; } = Environment.CurrentDirectory;

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal)
            ? Path.Combine(ResourceRoot, path["res://".Length..])
            : path;
}

public static class ResourceLoader
{
    public static bool Exists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
}

public static class FileAccess
{
    /// <summary>Empty when the file is missing.</summary>
    public static byte[] GetFileAsBytes(string path)
    {
        var local = ProjectSettings.GlobalizePath(path);
        return File.Exists(local) ? File.ReadAllBytes(local) : System.Array.Empty<byte>();
    }
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

/// <summary>No display: the mouse is where the last pushed mouse event put it.</summary>
public static class DisplayServer
{
    internal static Vector2I MousePosition { get; set; }

    public static Vector2I MouseGetPosition() => MousePosition;
}

/// <summary>No device: no button is ever held.</summary>
public static class Input
{
    public static bool IsMouseButtonPressed(MouseButton button) => false;
}
