using System.Security.Cryptography;
using System.Text;

namespace Belvoro.Tests;

/// <summary>A scratch folder under the temp directory, deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belvoro-tests-").FullName;

    public string Write(string relativePath, string content)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public string Read(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Path, relativePath));

    public bool Exists(string relativePath) => File.Exists(System.IO.Path.Combine(Path, relativePath));

    public static string Sha256(string content) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// A content source folder: index.json with a required "base" pack (prefix base/), an
    /// optional "hd" pack (prefix hd/) and an optional "music" pack listed in music.txt, plus
    /// manifest.json for the given files.
    /// </summary>
    public static TempFolder Source(IReadOnlyDictionary<string, string> files, string launcherVersion = "1.0.0")
    {
        var source = new TempFolder();
        foreach (var (path, content) in files)
        {
            source.Write(path, content);
        }

        source.WriteIndex(files, launcherVersion);
        return source;
    }

    public void WriteIndex(IReadOnlyDictionary<string, string> files, string launcherVersion = "1.0.0")
    {
        var hashed = files.Where(file => !file.Key.StartsWith("music/", StringComparison.Ordinal)).ToArray();
        Write("manifest.json", "{\"files\":[" + string.Join(",", hashed.Select(file =>
            $"{{\"path\":\"{file.Key}\",\"size\":{Encoding.UTF8.GetByteCount(file.Value)},\"sha256\":\"{Sha256(file.Value)}\"}}")) + "]}");
        Write("music.txt", string.Join("\n", files.Keys.Where(key => key.StartsWith("music/", StringComparison.Ordinal)).Select(key => key["music/".Length..])));
        Write("index.json", $$"""
            {"schemaVersion":1,"launcherVersion":"{{launcherVersion}}","clientVersion":"2.0.0","packs":[
              {"id":"base","label":"Socle","required":true,"pathPrefixes":["base/"]},
              {"id":"hd","label":"HD","pathPrefixes":["hd/"]},
              {"id":"music","label":"Musique","fileListPath":"music.txt","fileListTargetPrefix":"music"}]}
            """);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open leaves the folder behind in the temp directory.
        }
    }
}
