namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// UI-facing summary of a content pack, including how many of its files
/// cannot be verified, so screens bind to this rather than to the pack model.
/// </summary>
internal sealed record PackSummary(
    string Id,
    string Label,
    bool Required,
    bool Selected,
    int FileCount,
    long KnownBytes,
    int UnverifiableCount);
