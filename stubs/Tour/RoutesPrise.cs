// Stand-in de la tour Landenia : la prise en main à distance (ouverture pour une demande acceptée,
// une fois par demande, file de commandes remplie par la route du tableau de bord, résultats,
// arrêt, fin du temps autorisé), chaque étape écrite au journal de la demande.
using System.Text.Json;

namespace Landenia.Tour;

public sealed record CommandeTour(string Id, string Type, JsonElement Params, int DelaiSecondes, string Par, string Emise);

public sealed class Prise
{
    public DateTimeOffset Fin;
    public string? Motif;
    public bool Connecte;
    public readonly Queue<CommandeTour> File = new();
    public readonly Dictionary<string, JsonElement> Resultats = new();
}

public sealed partial class Etat
{
    public readonly Dictionary<string, Prise> Prises = new();
}

public static class RoutesPrise
{
    static readonly Dictionary<string, string> Resumes = new()
    {
        ["diagnostic"] = "Lancer le diagnostic rapide", ["fiche"] = "Lire la fiche technique",
        ["capture"] = "Prendre une capture d'écran", ["commande"] = "Exécuter une commande", ["fichier"] = "Lire un fichier",
    };

    public static void Ajouter(WebApplication app, Etat etat)
    {
        // La prise encore active, après avoir noté sa fin si le temps est écoulé.
        bool Active(DemandeAssistance d, Prise p)
        {
            if (p.Motif is null && DateTimeOffset.UtcNow >= p.Fin)
            {
                p.Motif = "Le temps autorisé est écoulé.";
                etat.Journaliser(d, "fin", motif: p.Motif);
            }
            return p.Motif is null;
        }

        app.MapPost("/assistance/prise/{id}/ouvrir", (HttpContext c, string id, Corps b) =>
        {
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                var d = etat.Demandes.Find(x => x.Id == id && x.Uid == moi.Uid && x.Installation == b.Installation);
                if (d is null) return ServeurTour.Refus(404, "Cette demande n'existe pas.");
                if (d.Statut != "acceptee") return ServeurTour.Refus(409, "La prise en main demande un suivi accepté.");
                if (etat.Prises.TryGetValue(id, out var deja))
                    return ServeurTour.Refus(409, Active(d, deja)
                        ? "Une prise en main est déjà ouverte pour cette demande."
                        : "La prise en main de cette demande est déjà terminée.");
                if (b.Minutes is not (> 0 and <= 60)) return ServeurTour.Refus(400, "La durée doit aller de 1 à 60 minutes.");
                var prise = etat.Prises[id] = new Prise { Fin = DateTimeOffset.UtcNow.AddMinutes(b.Minutes.Value) };
                etat.Journaliser(d, "prise-ouverte", par: moi.Nom);
                var aidant = etat.Comptes.First(x => x.Admin).Nom;
                return Results.Json(new { fin = prise.Fin, aidant });
            }
        });

        app.MapGet("/assistance/prise/{id}/commande", (HttpContext c, string id, string? installation) =>
        {
            lock (etat.Verrou)
            {
                if (Trouver(etat, c.Qui(), id, installation) is not var (d, p)) return ServeurTour.Refus(404, "Aucune prise en main pour cette demande.");
                if (!Active(d, p)) return Results.Json(new { active = false, motif = p.Motif, commande = (CommandeTour?)null });
                if (!p.Connecte)
                {
                    p.Connecte = true;
                    etat.Journaliser(d, "connexion");
                }
                return Results.Json(new { active = true, motif = (string?)null, commande = p.File.TryDequeue(out var cmd) ? cmd : null });
            }
        });

        app.MapPost("/assistance/prise/{id}/resultat", (HttpContext c, string id, Corps b) =>
        {
            lock (etat.Verrou)
            {
                if (Trouver(etat, c.Qui(), id, b.Installation) is not var (d, p)) return ServeurTour.Refus(404, "Aucune prise en main pour cette demande.");
                if (b.Commande is null || b.Resultat is not { } r) return ServeurTour.Refus(400, "Résultat incomplet.");
                p.Resultats[b.Commande] = r;
                string? Champ(string nom) => r.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                var sortie = Champ("sortie");
                etat.Journaliser(d, "resultat", statut: Champ("statut"), sortie: sortie is { Length: > 500 } ? sortie[..500] : sortie,
                    erreur: Champ("erreur"), categorie: Champ("categorie"));
                return Results.Json(new { });
            }
        });

        app.MapPost("/assistance/prise/{id}/arreter", (HttpContext c, string id, Corps b) =>
        {
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                if (Trouver(etat, moi, id, b.Installation) is not var (d, p)) return ServeurTour.Refus(404, "Aucune prise en main pour cette demande.");
                if (Active(d, p))
                {
                    p.Motif = string.IsNullOrWhiteSpace(b.Motif) ? "Arrêtée par le client." : b.Motif;
                    etat.Journaliser(d, "arret", par: moi.Nom, motif: p.Motif);
                }
                return Results.Json(new { });
            }
        });

        // Le tableau de bord de l'aidant n'est pas ce programme : cette route le joue.
        app.MapPost("/tableau/prise/{id}/commandes", (HttpContext c, string id, Corps b) =>
        {
            var moi = c.Qui();
            lock (etat.Verrou)
            {
                var d = etat.Demandes.Find(x => x.Id == id);
                if (d is null || !etat.Prises.TryGetValue(id, out var p) || !Active(d, p))
                    return ServeurTour.Refus(409, "Aucune prise en main active pour cette demande.");
                if (string.IsNullOrWhiteSpace(b.Type)) return ServeurTour.Refus(400, "Le type de commande manque.");
                var cmd = new CommandeTour(etat.NouvelId("k-"), b.Type, b.Params ?? JsonSerializer.SerializeToElement(new { }),
                    b.DelaiSecondes ?? 120, moi.Nom, Etat.Maintenant());
                p.File.Enqueue(cmd);
                etat.Journaliser(d, "commande", par: moi.Nom, commande: new { type = cmd.Type, resume = Resumes.GetValueOrDefault(cmd.Type, "") });
                return Results.Json(new { id = cmd.Id });
            }
        });
    }

    static (DemandeAssistance, Prise)? Trouver(Etat etat, Compte moi, string id, string? installation) =>
        RoutesTour.Demande(etat, moi, id, installation) is { } d && etat.Prises.TryGetValue(id, out var p) ? (d, p) : null;

    public sealed record Corps(string? Installation, int? Minutes, string? Commande, JsonElement? Resultat, string? Motif,
        string? Type, JsonElement? Params, int? DelaiSecondes);
}
