namespace Landenia.Services;
/// <summary>État assemblé pour l'écran d'assistance.</summary>
public sealed record VueAssistance(bool Responsable, List<DemandeAssistance> Demandes);

/// <summary>Une ligne de la liste des demandes d'assistance.</summary>
public sealed record DemandeAssistance(string Id, string Uid, string Nom, string Cree, string Statut) {
    public bool Ouverte => Statut is "demandee" or "proposee" or "acceptee";
    public string Etat => Statut switch { "demandee" => "En attente de Bastien", "proposee" => "Bastien est disponible", "acceptee" => "Suivi accepté", "refusee" => "Suivi refusé", "terminee" => "Demande terminée", "expiree" => "Demande expirée", _ => "État inconnu" };
    public string DateEtEtat => Dates.Courte(Cree) + " · " + Etat;
}
public static class AffichageAssistance
{
    /// <summary>Garde la demande choisie si elle existe encore, sauf si elle est close et qu'une nouvelle demande
    /// ouverte est apparue ; sinon prend une nouvelle demande ouverte, une demande ouverte ou la première.</summary>
    public static string? Selection(IReadOnlyList<DemandeAssistance> anciennes, IReadOnlyList<DemandeAssistance> nouvelles, string? selectionId)
    {
        if (nouvelles.Count == 0) return null;
        var ancienne = selectionId is null ? null : nouvelles.FirstOrDefault(d => d.Id == selectionId);
        var autreOuverte = nouvelles.FirstOrDefault(d => d.Ouverte && anciennes.All(a => a.Id != d.Id));
        if (ancienne is null) return (autreOuverte ?? nouvelles.FirstOrDefault(d => d.Ouverte) ?? nouvelles[0]).Id;
        if (!ancienne.Ouverte && autreOuverte is not null) return autreOuverte.Id;
        return ancienne.Id;
    }

    /// <summary>Texte d'état selon le rôle et la demande choisie.</summary>
    public static string TexteEtat(VueAssistance vue, DemandeAssistance? choisie)
    {
        if (vue.Responsable) return vue.Demandes.Count == 0 ? "Aucune demande ouverte." : "Choisissez une demande pour répondre au client.";
        if (vue.Demandes.Count == 0) return "Aucune demande d’assistance en cours.";
        return choisie?.Statut switch {
            "demandee" => "Bastien recevra un avis. Vous pourrez accepter son suivi ici quand il sera disponible.",
            "proposee" => "Bastien est disponible. Vous pouvez accepter ou refuser son suivi.",
            "acceptee" => "Vous avez accepté le suivi de Bastien. Vous pouvez autoriser une prise en main ci-dessous.",
            "refusee" => "Vous avez refusé le suivi de cette demande.",
            "terminee" => "Cette demande est terminée.",
            "expiree" => "Cette demande a expiré.",
            _ => "Choisissez une demande dans la liste." };
    }
}
