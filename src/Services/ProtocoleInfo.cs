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

/// <summary>Le système d'exploitation du poste.</summary>
public sealed class OsInfo
{
    public string? Nom { get; set; }
    public string? Version { get; set; }
    public string? Build { get; set; }
}

/// <summary>Un lecteur local du poste, avec son espace libre.</summary>
public sealed class LecteurInfo
{
    public string? Lettre { get; set; }
    public double? TotalGo { get; set; }
    public double? LibreGo { get; set; }
}
