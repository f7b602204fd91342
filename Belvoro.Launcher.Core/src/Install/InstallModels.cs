namespace Belvoro.Launcher.Core.Install;

/// <summary>
/// Full hashes every file on disk; SizeOnly checks the sizes, trusts the hashes recorded at the
/// last install and hashes only the files without a record.
/// </summary>
public enum VerificationMode
{
    Full,
    SizeOnly,
}

public enum FileState
{
    Missing,
    Corrupt,
    UpToDate,
}

public enum InstallPhase
{
    Copying,
    Deleting,
    Verifying,
    Completed,
}

public sealed record PlannedFile(
    string RelativePath,
    long Size,
    string Sha256,
    string PackId,
    bool HashVerifiable,
    FileState State);

public sealed record PlanProgress(
    string CurrentFile,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal);

public sealed record InstallProgress(
    InstallPhase Phase,
    string CurrentFile,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal);
