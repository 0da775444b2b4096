// Stand-in de la tour Landenia : moi, billets, factures, rendez-vous, demandes d'assistance et
// journal de la prise en main, calculés à partir de l'état en mémoire.
using System.Globalization;
using System.Text.Json;

namespace Landenia.Tour;

public static class RoutesTour
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");
    static readonly string[] Ouvertes = ["demandee", "proposee", "acceptee"];

    public static void Ajouter(WebApplication app, Etat etat)
    {
        app.MapGet("/moi", (HttpContext c) => c.Qui());

        // ----- Billets -----
        app.MapGet("/zachcert/billets/mes", (HttpContext c) =>
        {
            lock (etat.Verrou) return Results.Json(new { billets = etat.Billets.Where(b => b.Proprietaire == c.Qui().Uid).ToList() });
        });

        app.MapPost("/zachcert/billets", (HttpContext c, NouveauBillet n) =>
        {
            if (string.IsNullOrWhiteSpace(n.Sujet) || string.IsNullOrWhiteSpace(n.Description))
                return ServeurTour.Refus(400, "Le sujet et la description sont obligatoires.");
            if (n.Photos?.Any(p => !EstBase64(p.Donnees)) == true)
                return ServeurTour.Refus(400, "Une image jointe est illisible.");
            lock (etat.Verrou)
            {
                var billet = new Billet
                {
                    Id = etat.NouvelId("b-"), Numero = 1041 + etat.Billets.Count, Sujet = n.Sujet.Trim(),
                    Appareil = n.Appareil ?? "", Description = n.Description, Photos = n.Photos?.Count ?? 0,
                    Cree = Etat.Maintenant(), Proprietaire = c.Qui().Uid,
                };
                etat.Billets.Add(billet);
                return Results.Json(new { billet });
            }
        });

        app.MapPost("/zachcert/billets/{id}/repondre", (HttpContext c, string id, CorpsTexte t) =>
        {
            if (string.IsNullOrWhiteSpace(t.Texte)) return ServeurTour.Refus(400, "La réponse est vide.");
            lock (etat.Verrou)
            {
                var billet = etat.Billets.Find(b => b.Id == id && b.Proprietaire == c.Qui().Uid);
                if (billet is null) return ServeurTour.Refus(404, "Ce billet n'existe pas.");
                billet.Maj = Etat.Maintenant();
                billet.Fil.Add(new(billet.Maj, c.Qui().Uid, t.Texte.Trim()));
                // Écrire sur un billet fermé le rouvre.
                billet.Statut = "ouvert";
                return Results.Json(new { billet });
            }
        });

        // Selbemex n'est pas ce programme : cette route joue sa réponse sur le billet d'un client.
        app.MapPost("/tableau/billets/{id}/repondre", (string id, CorpsTexte t) =>
        {
            if (string.IsNullOrWhiteSpace(t.Texte)) return ServeurTour.Refus(400, "La réponse est vide.");
            lock (etat.Verrou)
            {
                var billet = etat.Billets.Find(b => b.Id == id);
                if (billet is null) return ServeurTour.Refus(404, "Ce billet n'existe pas.");
                billet.Maj = Etat.Maintenant();
                billet.Fil.Add(new(billet.Maj, "selbemex", t.Texte.Trim()));
                return Results.Json(new { billet });
            }
        });

        // ----- Factures -----
        app.MapGet("/mivatro/factures/mes", (HttpContext c) =>
        {
            lock (etat.Verrou) return Results.Json(new { factures = etat.Factures.Where(f => f.Proprietaire == c.Qui().Uid).ToList() });
        });

        // ----- Rendez-vous -----
        app.MapGet("/mivatro/rdv/mes", (HttpContext c) =>
        {
            lock (etat.Verrou) return Results.Json(new { rdv = etat.RendezVous.Where(r => r.Proprietaire == c.Qui().Uid).OrderBy(r => r.Debut).ToList() });
        });

        app.MapGet("/mivatro/rdv/disponibilites", (int? jours, string? type) =>
        {
            lock (etat.Verrou)
            {
                var choisi = etat.Types.Find(t => t.Id == type) ?? etat.Types[0];
                var liste = Enumerable.Range(1, jours ?? 21).Select(i => DateOnly.FromDateTime(DateTime.Today.AddDays(i)))
                    .Select(d => new
                    {
                        date = d,
                        nom = d.ToString("dddd", Fr),
                        jour = d.Day,
                        mois = d.ToString("MMMM", Fr),
                        creneaux = Creneaux(etat, d).ToList(),
                    }).ToList();
                return Results.Json(new { types = etat.Types, type = choisi.Id, jours = liste });
            }
        });

        app.MapPost("/mivatro/rdv/demandes", (HttpContext c, DemandeRendezVous d) =>
        {
            lock (etat.Verrou)
            {
                var type = etat.Types.Find(t => t.Id == d.Type);
                if (type is null) return ServeurTour.Refus(400, "Ce type de rendez-vous n'existe pas.");
                if (!DateTime.TryParseExact(d.Debut, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var debut))
                    return ServeurTour.Refus(400, "Le moment choisi est illisible.");
                if (string.IsNullOrWhiteSpace(d.Telephone)) return ServeurTour.Refus(400, "Le numéro de téléphone manque.");
                if (type.Id != "appel" && string.IsNullOrWhiteSpace(d.Adresse)) return ServeurTour.Refus(400, "L'adresse du rendez-vous manque.");
                if (!Creneaux(etat, DateOnly.FromDateTime(debut)).Contains(debut.ToString("HH:mm")))
                    return ServeurTour.Refus(409, "Ce moment vient d'être pris. Choisissez-en un autre.");
                var rdv = new RendezVous
                {
                    Id = etat.NouvelId("r-"), Type = type.Id, TypeNom = type.Nom, Duree = type.Duree,
                    Debut = Etat.Local(debut), Adresse = d.Adresse, Message = d.Message, Proprietaire = c.Qui().Uid,
                };
                etat.RendezVous.Add(rdv);
                return Results.Json(new { rdv });
            }
        });

        app.MapPost("/mivatro/rdv/{id}/{action}", (HttpContext c, string id, string action) =>
        {
            lock (etat.Verrou)
            {
                var rdv = etat.RendezVous.Find(r => r.Id == id && r.Proprietaire == c.Qui().Uid);
                if (rdv is null) return ServeurTour.Refus(404, "Ce rendez-vous n'existe pas.");
                switch (action)
                {
                    case "accepter" when rdv.Statut == "propose" && rdv.Propose is { } p:
                        rdv.Debut = p.Debut;
                        rdv.Propose = null;
                        rdv.Statut = "confirme";
                        break;
                    case "annuler" when rdv.EnCours:
                        rdv.Statut = "annule";
                        break;
                    case "accepter" or "annuler":
                        return ServeurTour.Refus(409, "Ce rendez-vous ne peut plus être modifié.");
                    default:
                        return ServeurTour.Refus(404, "Action inconnue.");
                }
                return Results.Json(new { rdv });
            }
        });

        // L'agenda de l'aidant n'est pas ce programme : cette route lui fait proposer un autre moment.
        app.MapPost("/tableau/rdv/{id}/proposer", (string id, Proposition b) =>
        {
            if (!DateTime.TryParseExact(b.Debut, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var debut))
                return ServeurTour.Refus(400, "Le moment proposé est illisible.");
            lock (etat.Verrou)
            {
                var rdv = etat.RendezVous.Find(r => r.Id == id);
                if (rdv is null) return ServeurTour.Refus(404, "Ce rendez-vous n'existe pas.");
                if (!rdv.EnCours)
                    return ServeurTour.Refus(409, "Ce rendez-vous ne peut plus être modifié.");
                rdv.Statut = "propose";
                rdv.Propose = new(Etat.Local(debut), Etat.Texte(Etat.Local(debut)), b.Message ?? "");
                return Results.Json(new { rdv });
            }
        });

        // ----- Assistance -----
        app.MapGet("/assistance/demandes", (HttpContext c, string? installation) =>
        {
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                // L'aidant voit toutes les demandes ouvertes ; le client, les siennes depuis ce poste.
                var demandes = moi.Admin
                    ? etat.Demandes.Where(d => Ouvertes.Contains(d.Statut))
                    : etat.Demandes.Where(d => d.Uid == moi.Uid && d.Installation == installation);
                return Results.Json(new { responsable = moi.Admin, demandes = demandes.OrderByDescending(d => d.Cree).ToList() });
            }
        });

        app.MapPost("/assistance/demandes", (HttpContext c, Poste p) =>
        {
            if (string.IsNullOrWhiteSpace(p.Installation)) return ServeurTour.Refus(400, "Le poste n'est pas identifié.");
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                var demande = new DemandeAssistance
                {
                    Id = etat.NouvelId("a-"), Uid = moi.Uid, Nom = moi.Nom, Cree = Etat.Maintenant(), Installation = p.Installation,
                };
                etat.Demandes.Add(demande);
                return Results.Json(new { demande });
            }
        });

        app.MapPost("/assistance/demandes/{uid}/{id}/{action}", (HttpContext c, string uid, string id, string action, Poste p) =>
        {
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                var demande = etat.Demandes.Find(d => d.Id == id && d.Uid == uid);
                if (demande is null || (!moi.Admin && (demande.Uid != moi.Uid || demande.Installation != p.Installation)))
                    return ServeurTour.Refus(404, "Cette demande n'existe pas.");
                (string? depuis, string vers, bool admin)? regle = action switch
                {
                    "proposer" => ("demandee", "proposee", true),
                    "accepter" => ("proposee", "acceptee", false),
                    "refuser" => ("proposee", "refusee", false),
                    "terminer" => (null, "terminee", moi.Admin),
                    _ => null,
                };
                if (regle is not { } r) return ServeurTour.Refus(404, "Action inconnue.");
                if (r.admin != moi.Admin) return ServeurTour.Refus(403, "Cette réponse n'est pas la vôtre.");
                if (r.depuis is null ? !Ouvertes.Contains(demande.Statut) : demande.Statut != r.depuis)
                    return ServeurTour.Refus(409, "Cette demande a changé entre-temps. Actualisez.");
                demande.Statut = r.vers;
                // Terminer la demande met fin à sa prise en main encore ouverte.
                if (r.vers == "terminee" && etat.Prises.TryGetValue(id, out var prise) && prise.Motif is null)
                {
                    prise.Motif = "La demande a été terminée.";
                    etat.Journaliser(demande, "fin", motif: prise.Motif);
                }
                return Results.Json(new { demande });
            }
        });

        app.MapGet("/assistance/prise/{id}/journal", (HttpContext c, string id, string? installation, long? depuis) =>
        {
            lock (etat.Verrou)
            {
                var demande = Demande(etat, c.Qui(), id, installation);
                if (demande is null) return ServeurTour.Refus(404, "Cette demande n'existe pas.");
                return Results.Json(new { journal = demande.Journal.Where(e => (int)e["n"]! > (depuis ?? 0)).ToList() });
            }
        });
    }

    /// <summary>La demande vue par ce compte : l'aidant les voit toutes, le client les siennes depuis ce poste.</summary>
    public static DemandeAssistance? Demande(Etat etat, Compte moi, string id, string? installation) =>
        etat.Demandes.Find(d => d.Id == id && (moi.Admin || (d.Uid == moi.Uid && d.Installation == installation)));

    /// <summary>Les heures libres d'un jour ouvrable, de 9 h à 16 h, moins celles déjà prises.</summary>
    static IEnumerable<string> Creneaux(Etat etat, DateOnly jour)
    {
        if (jour.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || jour <= DateOnly.FromDateTime(DateTime.Today)) yield break;
        for (int h = 9; h <= 16; h++)
        {
            var debut = jour.ToDateTime(new TimeOnly(h, 0));
            if (!etat.RendezVous.Any(r => r.EnCours && r.Debut == Etat.Local(debut)))
                yield return $"{h:00}:00";
        }
    }

    static bool EstBase64(string? s) => s is not null && Convert.TryFromBase64String(s, new byte[s.Length], out _);

    public sealed record Photo(string? Type, string? Donnees);
    public sealed record NouveauBillet(string? Sujet, string? Appareil, string? Description, string? Telephone, List<Photo>? Photos);
    public sealed record CorpsTexte(string? Texte);
    public sealed record DemandeRendezVous(string? Type, string? Debut, string? Adresse, string? Telephone, string? Message);
    public sealed record Poste(string? Installation);
    public sealed record Proposition(string? Debut, string? Message);
}
