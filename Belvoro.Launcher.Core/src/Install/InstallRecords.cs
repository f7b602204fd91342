/*
 * Immutable positional records: one describes a file an install expects, the other holds counts of
 * files and bytes an install run reports.
 */
namespace Belvoro.Launcher.Core.Install
{
    public sealed record ExpectedFile(
        string RelativePath,
        long Size,
        string Sha256,
        string PackId,
        bool HashVerifiable);

    public sealed record InstallResult(
        int FilesCopied,
        long BytesCopied,
        int FilesDeleted);
}
