namespace Belvoro.Launcher.Core.Update;

/// <summary>Le client publie un binaire launcher par plateforme, avec son empreinte SHA-256.</summary>
public sealed class LauncherArtifact
{
    /// <summary>
    /// Address of the binary; stays empty when the JSON omits it.
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>SHA-256 attendu de l'artefact (hex en minuscules).</summary>
    public string Sha256 { get; init; } = string.Empty;
}
