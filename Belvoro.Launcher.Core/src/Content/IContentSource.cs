namespace Belvoro.Launcher.Core.Content;

/// <summary>
/// Origine du contenu publie : l'index, les manifestes, les listes et les fichiers du jeu, tous
/// designes par un chemin relatif a la racine de la source.
/// </summary>
public interface IContentSource
{
    /// <summary>The caller disposes the stream; a missing file throws.</summary>
    Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken);
}

/// <summary>Source sur un dossier local (<c>LauncherSettings.SourceDirectory</c>).</summary>
public sealed class DirectoryContentSource(string rootDirectory) : IContentSource
{
    public Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ToLocalPath refuses any path that would leave the source folder.
        Stream stream = new FileStream(
            ContentPath.ToLocalPath(Path.GetFullPath(rootDirectory), relativePath),
            FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
        return Task.FromResult(stream);
    }
}

/// <summary>
/// Source HTTP (<c>LauncherSettings.SourceUrl</c>) : le chemin relatif est ajoute a l'URL de base.
/// </summary>
public sealed class HttpContentSource(string baseUrl, HttpClient? client = null) : IContentSource
{
    private static readonly HttpClient SharedClient = new();

    private readonly HttpClient http = client ?? SharedClient;

    public async Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken)
    {
        ContentPath.EnsureRelative(relativePath);
        var address = baseUrl.TrimEnd('/') + "/" + string.Join('/', relativePath.Split('/', '\\').Select(Uri.EscapeDataString));
        var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }
}
