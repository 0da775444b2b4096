using System.Text.Json;

namespace Landenia.Services;

/// <summary>Commande reçue du poste de service.</summary>
public sealed record CommandePrise(
    string Id,
    string Type,
    JsonElement Params,
    int DelaiSecondes,
    string Par,
    string Emise)
{
    /// <summary>Chaîne présente, ou null.</summary>
    public string? Texte(string nom) =>
        Params.ValueKind == JsonValueKind.Object
        && Params.TryGetProperty(nom, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Booléen explicite, sinon false.</summary>
    public bool Booleen(string nom) =>
        Params.ValueKind == JsonValueKind.Object
        && Params.TryGetProperty(nom, out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>Nombre entier explicite, sinon null.</summary>
    public int? Entier(string nom) =>
        Params.ValueKind == JsonValueKind.Object
        && Params.TryGetProperty(nom, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out int i)
            ? i
            : null;
}

/// <summary>Niveau d'un contrôle, tel qu'il est signalé au poste de service.</summary>
public enum NiveauDiagnostic
{
    /// <summary>
    /// The values 0 to 2 must keep this order. CalculerGlobal and the disk Math.Max take the
    /// highest value as the worst.
    /// </summary>
    Vert,
    Orange,
    Rouge,
    /// <summary>Le contrôle ne peut pas être lu (lecture impossible). Mis en
    /// dernier pour ne pas décaler les valeurs numériques déjà déclarées, qui
    /// partent du tableau de bord via le cerveau.</summary>
    Inconnu
}

/// <summary>Contrôle du diagnostic rapide : mot au foyer, couleur indicative.</summary>
public sealed class DiagnosticElement
{
    /// <summary>
    /// Enrober sets this after the control runs, so a control's own result can leave it empty.
    /// </summary>
    public string Cle { get; set; } = "";

    public string Titre { get; set; } = "";

    /// <summary>
    /// The default keeps an element with no assigned level out of the global result.
    /// </summary>
    public NiveauDiagnostic Niveau { get; set; } = NiveauDiagnostic.Inconnu;

    public string Detail { get; set; } = "";

    /// <summary>Le contrôle n'a pas pu aller au bout (erreur ou délai).</summary>
    public bool Partiel { get; set; }
}

/// <summary>Résultat complet du diagnostic rapide, dans l'ordre d'affichage fixe.</summary>
public sealed class DiagnosticResultat
{
    /// <summary>
    /// ExecuterAsync fills this in the fixed control order, with one entry per control even when it
    /// failed.
    /// </summary>
    public List<DiagnosticElement> Elements { get; set; } = new();

    /// <summary>Le pire des contrôles vérifiés.</summary>
    public NiveauDiagnostic Global { get; set; } = NiveauDiagnostic.Inconnu;

    /// <summary>
    /// This is local time, from DateTime.Now.
    /// </summary>
    public DateTime Date { get; set; }
}

/// <summary>Informations de base de la machine cliente (lecture seule).</summary>
public sealed class InfoMachine
{
    public OsInfo? Os { get; set; }
    public string? NomPoste { get; set; }
    public string? Domaine { get; set; }
    public bool EstEnDomaine { get; set; }
    public string? Materiel { get; set; }
    public double? RamGo { get; set; }
    public string? Processeur { get; set; }
    public string? Demarrage { get; set; }
    public List<LecteurInfo> Lecteurs { get; set; } = new();
}
