using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// What the launcher itself knows of the packs it distributes, before any source is read.
/// </summary>
internal static class PackCatalog
{
    public static IReadOnlyList<PackFacts> All { get; } =
    [
        new("base", "297 o", 297, true, "Le socle : le jeu ne fonctionne pas sans lui."),
        new("hd", "94 o", 94, true, "Textures haute definition, pour les ecrans au-dela du 1080p."),
        new("4k", "46 o", 46, true, "Textures 4K, pour les grands ecrans et les cartes graphiques recentes."),
        new("audio-retro", "105 o", 105, false, "Les musiques d'origine, pour les nostalgiques."),
    ];

    /// <summary>Null for a pack the launcher does not know.</summary>
    public static PackFacts? Find(string id) => All.FirstOrDefault(facts => string.Equals(facts.Id, id, StringComparison.Ordinal));

    public static string DescribeVerifiability(PackFacts facts) => facts.HashVerifiable
        ? "Chaque fichier se verifie par son empreinte SHA-256."
        : "Verifiable par presence seulement : la source ne publie aucune empreinte pour ces fichiers.";
}
