using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Landenia.Services;

/// <summary>
/// Masquage des données personnelles (chemins, courriels, SID, noms de compte) avant l'envoi.
/// </summary>
public static partial class Confidentialite
{
    // Chemins : lecteur+séparateur, UNC, Unix
    [GeneratedRegex(@"[A-Za-z]:[\\/](?:[^\\/:*?""<>|\r\n]+[\\/])*(?:[^\\/:*?""<>|\r\n]*?\.\w{1,5}\b|[^\s""'<>|*?\\/]*)")]
    private static partial Regex CheminLecteur();

    [GeneratedRegex(@"\\\\(?:[^\\/:*?""<>|\r\n]+[\\/])*(?:[^\\/:*?""<>|\r\n]*?\.\w{1,5}\b|[^\s""'<>|*?\\/]*)")]
    private static partial Regex CheminReseau();

    [GeneratedRegex(@"(?<![A-Za-z0-9])/(?:Users|home)/[^\s""'<>|*?]*", RegexOptions.IgnoreCase)]
    private static partial Regex CheminUnix();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Courriel();

    /// <summary>
    /// Needs at least two number groups after S-1, so S-1-5-18 matches but S-1-5 alone does not.
    /// </summary>
    [GeneratedRegex(@"S-1-\d+(?:-\d+){1,}")]
    private static partial Regex Sid();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Espaces();

    /// <summary>
    /// Remplace chemins, courriels et SID par des marqueurs, puis les noms donnés (par défaut
    /// l'utilisateur et le poste), les plus longs d'abord, et resserre les espaces.
    /// </summary>
    public static string NettoyerTexte(string texte, params string[] noms)
    {
        // Null or empty input gives an empty string, never null.
        if (string.IsNullOrEmpty(texte)) return "";
        string s = CheminReseau().Replace(texte, "[chemin]");
        s = CheminLecteur().Replace(s, "[chemin]");
        s = CheminUnix().Replace(s, "[chemin]");
        s = Courriel().Replace(s, "[courriel]");
        s = Sid().Replace(s, "[identifiant]");
        // Longest names first, so a name that contains a shorter one is masked whole. Names under
        // 3 characters after trimming are skipped.
        foreach (string nom in (noms.Length > 0 ? noms : [Environment.UserName, Environment.MachineName])
            .Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 3)
            .OrderByDescending(n => n.Length))
            s = Regex.Replace(s, Regex.Escape(nom.Trim()), "[compte]", RegexOptions.IgnoreCase);
        return Espaces().Replace(s, " ").Trim();
    }

    /// <summary>Libellé d'une photo avec sa taille, par exemple "Photo 1 (240 Ko)".</summary>
    public static string LibellePhoto(int numero, int octets) => $"Photo {numero} ({Math.Max(1, octets / 1024)} Ko)";

    public static string NomPhoto(int numero) => $"Photo {numero}";
}
