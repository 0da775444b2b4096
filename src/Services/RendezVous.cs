namespace Landenia.Services;

public sealed record PropositionRendezVous(DateTimeOffset Debut, string DebutTexte, string Message);

public sealed record RendezVous(string Id, string Type, string TypeNom, int Duree, DateTimeOffset Debut, string DebutTexte, PropositionRendezVous? Propose, string Statut, string? StatutTexte, string? Adresse, string? Message, string? Reponse)
{
    /// <summary>
    /// Accepting also needs a proposed time, not just the "propose" status.
    /// </summary>
    public bool PeutAccepter => Statut == "propose" && Propose is not null;
    public bool PeutAnnuler => Statut is "demande" or "propose" or "confirme";
    /// <summary>
    /// A non-null StatutTexte always wins; codes outside the list show "Statut inconnu".
    /// </summary>
    public string StatutAffiche => StatutTexte ?? Statut switch
    {
        "demande" => "Demande reçue",
        "propose" => "Autre moment proposé",
        "confirme" => "Confirmé",
        "refuse" => "Refusé",
        "annule" => "Annulé",
        "termine" => "Terminé",
        _ => "Statut inconnu"
    };
}

public sealed record TypeRendezVous(string Id, string Nom, int Duree, string Description)
{
    public bool AvecAdresse => Id != "appel";
}

public sealed record JourRendezVous(DateOnly Date, string Nom, int Jour, string Mois, List<string> Creneaux)
{
    /// <summary>
    /// Example: "lundi", 3, "mars" in 2025 gives "lundi 3 mars 2025".
    /// </summary>
    public string Libelle => $"{Nom} {Jour} {Mois} {Date.Year}";
}

public sealed record DisponibilitesRendezVous(List<TypeRendezVous> Types, string Type, List<JourRendezVous> Jours);
