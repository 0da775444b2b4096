using System.Globalization;
using System.Net.Http;

namespace Landenia.Services;

/// <summary>
/// Every method here throws ErreurLandenia when the reply lacks the expected object, so callers
/// never get a null appointment or list.
/// </summary>
public static class RendezVousClient
{
    private const string Chemin = "mivatro/rdv";

    /// <summary>Les rendez-vous du sous-traitant connecté.</summary>
    public static async Task<List<RendezVous>> MesRendezVousAsync(LandeniaApi api)
    {
        var liste = await api.GetAsync<Liste>($"{Chemin}/mes");
        // Rdv is declared non-null, but deserialisation leaves it null when the key is absent, so
        // this check is still needed.
        return liste.Rdv ?? throw new ErreurLandenia("La liste des rendez-vous manque dans la réponse de la tour Landenia.");
    }

    /// <summary>
    /// Les créneaux des 21 prochains jours.
    /// Avec <paramref name="type"/>, la demande précise le type de rendez-vous voulu.
    /// </summary>
    public static async Task<DisponibilitesRendezVous> DisponibilitesAsync(LandeniaApi api, string? type = null)
    {
        // The day count is fixed here and matches the 21 days in the summary.
        var chemin = $"{Chemin}/disponibilites?jours=21";
        if (!string.IsNullOrEmpty(type))
        {
            // Escaped so a type containing '&' or '=' cannot add query parameters.
            chemin += "&type=" + Uri.EscapeDataString(type);
        }

        var dispo = await api.GetAsync<DisponibilitesRendezVous>(chemin);
        return dispo.Types is null || dispo.Jours is null
            ? throw new ErreurLandenia("Les disponibilités manquent dans la réponse de la tour Landenia.")
            : dispo;
    }

    public static Task<RendezVous> PrendreAsync(
        LandeniaApi api, TypeRendezVous type, DateOnly date, string heure, string telephone, string adresse, string message)
    {
        // On valide ici pour expliquer l'erreur avant l'envoi.
        if (!TimeOnly.TryParseExact(heure, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var heureChoisie))
        {
            throw new ErreurLandenia("Choisissez une heure dans la liste.");
        }

        if (string.IsNullOrWhiteSpace(telephone))
        {
            throw new ErreurLandenia("Entrez votre numéro de téléphone.");
        }

        if (type.AvecAdresse && string.IsNullOrWhiteSpace(adresse))
        {
            throw new ErreurLandenia("Entrez l’adresse du rendez-vous.");
        }

        // Format envoyé au serveur : YYYY-MM-DDTHH:mm.
        var debut = date.ToDateTime(heureChoisie).ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        return EnvoyerAsync(api, $"{Chemin}/demandes",
            new
            {
                type = type.Id,
                debut,
                adresse = type.AvecAdresse ? adresse.Trim() : "",
                telephone = telephone.Trim(),
                message = message.Trim()
            });
    }

    /// <summary>
    /// Posts an empty JSON object; the id is escaped so it stays a single path segment.
    /// </summary>
    public static Task<RendezVous> AccepterAsync(LandeniaApi api, string id)
        => EnvoyerAsync(api, $"{Chemin}/{Uri.EscapeDataString(id)}/accepter", new { });

    public static Task<RendezVous> AnnulerAsync(LandeniaApi api, string id)
        => EnvoyerAsync(api, $"{Chemin}/{Uri.EscapeDataString(id)}/annuler", new { });

    private static async Task<RendezVous> EnvoyerAsync(LandeniaApi api, string chemin, object corps)
    {
        var reponse = await api.EnvoyerJsonAsync<Reponse>(HttpMethod.Post, chemin, corps);
        return reponse.Rdv ?? throw new ErreurLandenia("La réponse de la tour Landenia ne contient pas le rendez-vous.");
    }

    /// <summary>
    /// With web JSON defaults, "rdv" in the reply binds to Rdv regardless of case.
    /// </summary>
    private sealed record Liste(List<RendezVous> Rdv);

    private sealed record Reponse(RendezVous Rdv);
}
