using System;
using System.IO;

namespace Landenia.Services;

/// <summary>
/// Adresses du portail et de l'authentification, et dossier de données local.
/// </summary>
public static class Config
{
    public const string ClientId = "<client-id>";

    // Dossier de données (%LocalAppData%\Landenia), créé au besoin. Quand l'exe tourne depuis
    // le dossier de build, il pointe sur un dossier parallèle (Landenia-dev).
    public static string Dossier
    {
        get
        {
            string dossier = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), Developpement ? "Landenia-dev" : "Landenia");
            // CreateDirectory does nothing when the folder already exists, so every read can call
            // it.
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }

    /// <summary>
    /// The trailing slashes keep the last segment when relative paths are resolved against these
    /// URIs.
    /// </summary>
    public static readonly Uri Api      = Adresse("LANDENIA_TOUR", "https://landenia.example/landenia/app/");
    public static readonly Uri Autoriser = Adresse("LANDENIA_IDENTIFIANT", "https://id.landenia.example/", "application/o/authorize/");
    public static readonly Uri Jeton    = Adresse("LANDENIA_IDENTIFIANT", "https://id.landenia.example/", "application/o/token/");
    public static readonly Uri Revoquer = Adresse("LANDENIA_IDENTIFIANT", "https://id.landenia.example/", "application/o/revoke/");

    /// <summary>
    /// La variable d'environnement, quand elle est posée, remplace la racine écrite ici : elle pointe
    /// le programme sur une tour d'essai (stubs/Tour).
    /// </summary>
    private static Uri Adresse(string variable, string racine, string chemin = "")
    {
        var reglage = Environment.GetEnvironmentVariable(variable);
        return new Uri(new Uri(string.IsNullOrWhiteSpace(reglage) ? racine : reglage.TrimEnd('/') + "/"), chemin);
    }

    /// <summary>Vrai quand l'exe tourne depuis le dossier de build de Visual Studio.</summary>
    public static bool Developpement { get; } =
        AppContext.BaseDirectory.Contains(@"\source\Landenia\bin\",
            StringComparison.OrdinalIgnoreCase);
}
