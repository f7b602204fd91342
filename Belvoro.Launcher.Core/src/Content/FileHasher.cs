/*
 * Computes a file's SHA-256 as lowercase hex, reading the file asynchronously through a large
 * buffer.
 */
using System.Security.Cryptography;

namespace Belvoro.Launcher.Core.Content;

public static class FileHasher
{
    /// <summary>SHA-256 d'un fichier, en hexadecimal minuscule.</summary>
    public static async Task<string> ComputeAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file while it is hashed, but not writers.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }
}
