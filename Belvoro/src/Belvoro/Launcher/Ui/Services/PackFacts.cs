namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// The pack facts displayed next to a Pack: its id, the announced size label, the announced byte
/// total, whether its archive carries a hash that can be verified, and who it serves.
/// </summary>
internal sealed record PackFacts(
    string Id,
    string AnnouncedSize,
    long AnnouncedBytes,
    bool HashVerifiable,
    string Audience);
