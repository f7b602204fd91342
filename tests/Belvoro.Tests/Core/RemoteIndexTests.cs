/*
 * Checks how the pack index is read and validated and how a pack selection and content-relative
 * paths are resolved. The index is read from a TempFolder source through DirectoryContentSource,
 * over HTTP through HttpContentSource backed by a one-request HttpListener, or straight from a
 * stream for the invalid cases. FreePort is also used by ServerAndAccountTests to pick ports for
 * local servers.
 */
using System.Net;
using System.Text;
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Remote;

namespace Belvoro.Tests.Core;

public class RemoteIndexTests
{
    /// <summary>
    /// Only base and hd files are given; the music pack stays in the index with an empty music.txt.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new() { ["base/a.txt"] = "a", ["hd/b.txt"] = "b" };

    [Fact]
    public async Task ReadsTheIndexFromAFolderAndResolvesASelection()
    {
        using var source = TempFolder.Source(Files);

        var index = await RemoteIndexReader.ReadAsync(new DirectoryContentSource(source.Path), RemoteIndexReader.DefaultFileName, CancellationToken.None);

        // Packs keep the order they have in index.json.
        Assert.Equal(["base", "hd", "music"], index.Packs.Select(pack => pack.Id));
        Assert.Equal("music.txt", index.FindPack("music")!.FileListPath);
        // Pack ids match case-sensitively, so HD finds nothing although hd exists.
        Assert.Null(index.FindPack("HD"));
        // Required packs always come, unknown ids are ignored, catalogue order is kept.
        Assert.Equal(["base", "music"], index.ResolveSelection(["music", "nope", "music"]).Select(pack => pack.Id));
    }

    [Fact]
    public async Task ReadsTheIndexOverHttp()
    {
        using var source = TempFolder.Source(Files);
        using var listener = new HttpListener();
        var port = FreePort();
        // HttpListener prefixes must end with a slash, and the same base URL is handed to
        // HttpContentSource below.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/content/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Answers a single request, mapping the URL path after /content/ to a file in the
            // source folder and sending its bytes.
            var context = await listener.GetContextAsync();
            var bytes = File.ReadAllBytes(Path.Combine(source.Path, context.Request.Url!.AbsolutePath["/content/".Length..]));
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        var index = await RemoteIndexReader.ReadAsync(new HttpContentSource($"http://127.0.0.1:{port}/content/"), "index.json", CancellationToken.None);

        // 2.0.0 is the clientVersion that TempFolder writes into index.json.
        Assert.Equal("2.0.0", index.ClientVersion);
    }

    /// <summary>
    /// Schema version 2 is expected as NotSupportedException; every other row is malformed at
    /// version 1: no packs, a blank id, a duplicate id, a pack with neither prefixes nor a file
    /// list, an absolute prefix, a manifest path climbing out with .., a file list without a target
    /// prefix, and a JSON null.
    /// </summary>
    [Theory]
    [InlineData("""{"schemaVersion":2,"packs":[{"id":"a","pathPrefixes":["a/"]}]}""", typeof(NotSupportedException))]
    [InlineData("""{"schemaVersion":1,"packs":[]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":" ","pathPrefixes":["a/"]}]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":"a","pathPrefixes":["a/"]},{"id":"a","pathPrefixes":["b/"]}]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":"a"}]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":"a","pathPrefixes":["/etc/"]}]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":"a","pathPrefixes":["a/"],"manifestPath":"../m.json"}]}""", typeof(InvalidDataException))]
    [InlineData("""{"schemaVersion":1,"packs":[{"id":"a","fileListPath":"l.txt"}]}""", typeof(InvalidDataException))]
    [InlineData("null", typeof(InvalidDataException))]
    public async Task RefusesAnInvalidIndex(string json, Type expected)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));

        // The stream overload parses the JSON directly, with no content source involved.
        var exception = await Record.ExceptionAsync(() => RemoteIndexReader.ReadAsync(stream, CancellationToken.None));

        // IsType demands the exact type, so a subclass or no exception at all fails the row.
        Assert.IsType(expected, exception);
    }

    [Theory]
    [InlineData("..")]
    [InlineData("a/../../b")]
    [InlineData("/abs")]
    [InlineData("")]
    public void ContentPathNeverLeavesTheRoot(string relative)
    {
        // Parent steps, an absolute path and an empty string must each be refused rather than
        // mapped under /tmp/root.
        Assert.Throws<InvalidDataException>(() => ContentPath.ToLocalPath("/tmp/root", relative));
    }

    internal static int FreePort()
    {
        // Binding to port 0 lets the system pick a free loopback port; disposing the probe
        // releases it for the caller to bind.
        using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
