// Stand-in de la tour Landenia : l'état en mémoire (comptes, jetons, billets, factures,
// rendez-vous, demandes d'assistance et leurs journaux), avec un peu de données de départ.
using System.Globalization;
using System.Security.Cryptography;

namespace Landenia.Tour;

public sealed record Compte(string Uid, string Utilisateur, string Nom, string[] Groupes, bool Admin);

public sealed record Ligne(string Quand, string De, string Texte);

public sealed class Billet
{
    public string Id { get; init; } = "";
    public int Numero { get; init; }
    public string Sujet { get; init; } = "";
    public string Appareil { get; init; } = "";
    public string Description { get; init; } = "";
    public string Statut { get; set; } = "ouvert";
    public string StatutTexte => Statut == "ferme" ? "Fermé" : "Ouvert";
    public int Photos { get; init; }
    public string Cree { get; init; } = "";
    public string? Maj { get; set; }
    public List<Ligne> Fil { get; init; } = [];
    internal string Proprietaire = "";
}

public sealed record Facture(string Id, int Numero, string TypeNom, long? Total, string? TotalTexte, string Statut, string? StatutTexte, string Cree)
{
    internal string Proprietaire { get; init; } = "";
}

public sealed record TypeRendezVous(string Id, string Nom, int Duree, string Description);

public sealed record PropositionRendezVous(DateTimeOffset Debut, string DebutTexte, string Message);

public sealed class RendezVous
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string TypeNom { get; init; } = "";
    public int Duree { get; init; }
    public DateTimeOffset Debut { get; set; }
    public string DebutTexte => Etat.Texte(Debut);
    public PropositionRendezVous? Propose { get; set; }
    public string Statut { get; set; } = "demande";
    public string? StatutTexte => null;
    public string? Adresse { get; init; }
    public string? Message { get; init; }
    public string? Reponse { get; set; }
    internal string Proprietaire = "";
    /// <summary>Encore en cours : il tient son créneau et peut changer.</summary>
    internal bool EnCours => Statut is "demande" or "propose" or "confirme";
}

public sealed class DemandeAssistance
{
    public string Id { get; init; } = "";
    public string Uid { get; init; } = "";
    public string Nom { get; init; } = "";
    public string Cree { get; init; } = "";
    public string Statut { get; set; } = "demandee";
    internal string Installation = "";
    internal readonly List<Dictionary<string, object?>> Journal = [];
}

public sealed partial class Etat
{
    /// <summary>Un seul verrou pour tout l'état : les requêtes arrivent en parallèle.</summary>
    public readonly object Verrou = new();

    public readonly List<Compte> Comptes =
    [
        new("u-julie", "julie", "Julie Tremblay", ["clients"], false),
        new("u-bastien", "bastien", "Bastien Gagnon", ["aidants", "admin"], true),
    ];
    readonly Dictionary<string, Compte> acces = new(), renouvellements = new();
    readonly Dictionary<string, (Compte Compte, string Defi, string Retour)> codes = new();

    public readonly List<Billet> Billets = [];
    public readonly List<Facture> Factures = [];
    public readonly List<TypeRendezVous> Types =
    [
        new("appel", "Appel", 30, "Bastien vous appelle au numéro donné."),
        new("domicile", "À domicile", 60, "Bastien se déplace chez vous."),
        new("bureau", "Au bureau", 60, "Bastien vient à votre entreprise."),
    ];
    public readonly List<RendezVous> RendezVous = [];
    public readonly List<DemandeAssistance> Demandes = [];
    int suivant = 100;

    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

    public static string Maintenant() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    public static string Texte(DateTimeOffset d) => d.ToLocalTime().ToString("dddd d MMMM yyyy 'à' HH 'h' mm", Fr);
    public string NouvelId(string prefixe) => prefixe + Interlocked.Increment(ref suivant);

    public Etat()
    {
        var julie = Comptes[0];
        var ilYa = (int jours) => DateTimeOffset.UtcNow.AddDays(-jours).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        Billets.Add(new Billet
        {
            Id = "b-1", Numero = 1041, Sujet = "L'imprimante n'imprime plus", Appareil = "Portable HP",
            Description = "Depuis hier, rien ne sort de l'imprimante.", Cree = ilYa(3), Maj = ilYa(2),
            Fil = [new(ilYa(2), "selbemex", "Bonjour, pouvez-vous vérifier que l'imprimante est allumée et branchée ?")],
            Proprietaire = julie.Uid,
        });
        Factures.Add(new("f-1", 2101, "Dépannage à distance", 8550, null, "payee", null, ilYa(20)) { Proprietaire = julie.Uid });
        Factures.Add(new("f-2", 2117, "Forfait annuel", null, "Selon l'entente", "envoyee", "Envoyée par courriel", ilYa(4)) { Proprietaire = julie.Uid });
        var demain = DateTime.Today.AddDays(2).AddHours(10);
        RendezVous.Add(new RendezVous
        {
            Id = "r-1", Type = "domicile", TypeNom = "À domicile", Duree = 60, Debut = Local(demain),
            Statut = "propose", Adresse = "12 rue des Érables", Message = "Installer le nouvel ordinateur.",
            Propose = new(Local(demain.AddHours(4)), Texte(Local(demain.AddHours(4))), "Je suis pris le matin ; 14 h vous irait ?"),
            Proprietaire = julie.Uid,
        });
    }

    public static DateTimeOffset Local(DateTime d) => new(d, TimeZoneInfo.Local.GetUtcOffset(d));

    public Compte? CompteParNom(string nom) => Comptes.Find(c => c.Utilisateur == nom || c.Uid == nom);

    static string Aleatoire() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string NouveauCode(Compte compte, string defi, string retour)
    {
        var code = Aleatoire();
        lock (Verrou) codes[code] = (compte, defi, retour);
        return code;
    }

    /// <summary>Un code ne sert qu'une fois.</summary>
    public (Compte Compte, string Defi, string Retour)? PrendreCode(string code)
    {
        lock (Verrou) return codes.Remove(code, out var d) ? d : null;
    }

    public (string Acces, string Renouvellement) NouveauxJetons(Compte compte)
    {
        var (a, r) = (Aleatoire(), Aleatoire());
        lock (Verrou) { acces[a] = compte; renouvellements[r] = compte; }
        return (a, r);
    }

    public Compte? CompteDuJeton(string jeton) { lock (Verrou) return acces.GetValueOrDefault(jeton); }

    /// <summary>Un jeton de renouvellement est échangé une fois.</summary>
    public Compte? CompteDuRenouvellement(string jeton) { lock (Verrou) return renouvellements.Remove(jeton, out var c) ? c : null; }

    public void Revoquer(string jeton) { lock (Verrou) { acces.Remove(jeton); renouvellements.Remove(jeton); } }

    /// <summary>Ajoute un événement au journal de la demande, numéroté à la suite.</summary>
    public void Journaliser(DemandeAssistance demande, string type, string? par = null, object? commande = null,
        string? statut = null, string? sortie = null, string? erreur = null, string? motif = null, string? categorie = null)
    {
        demande.Journal.Add(new()
        {
            ["n"] = demande.Journal.Count + 1, ["quand"] = Maintenant(), ["type"] = type, ["par"] = par,
            ["statut"] = statut, ["commande"] = commande, ["sortie"] = sortie, ["erreur"] = erreur,
            ["motif"] = motif, ["categorie"] = categorie,
        });
    }
}
