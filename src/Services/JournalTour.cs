using System.Net;
using System.Text.Json;

namespace Landenia.Services;

/// Un événement du journal de tour : ce qu'on l'autorise à voir.
public sealed record EvenementTour(
    long N, DateTimeOffset Quand, string Texte, bool Refus);

/// Rattrape le journal de la prise en main, depuis le dernier numéro vu.
public sealed class JournalTour
{
    /// <summary>
    /// Read with the same clock as reprendreApres, so an injected clock must count milliseconds.
    /// </summary>
    private static readonly TimeSpan RepriseSiAbsent = TimeSpan.FromSeconds(60);

    LandeniaApi api;
    private readonly Func<long> horloge;
    private string? demandeId;
    private long dernier;
    // Première forme de chemin à essayer pour cette demande.
    private int variante;
    // Instant (même horloge) avant lequel on n'interroge plus.
    private long reprendreApres;

    public JournalTour(LandeniaApi api, Func<long>? horloge = null)
    {
        this.api = api;
        // Environment.TickCount64 is in milliseconds and does not follow wall-clock changes.
        this.horloge = horloge ?? (() => Environment.TickCount64);
    }

    /// Le numéro du dernier événement vu.
    public long Dernier { get { lock (this) return dernier; } }

    /// Reprend la lecture du journal dès la prochaine interrogation.
    public void Reprendre()
    {
        lock (this)
        {
            reprendreApres = 0;
        }
    }

    /// Repart de zéro : aucune demande suivie, aucun numéro vu.
    public void Reinitialiser()
    {
        lock (this)
        {
            demandeId = null;
            dernier = 0;
            reprendreApres = 0;
        }
    }

    /// Les événements de journal rattrapés, s'il y en a.
    public async Task<IReadOnlyList<EvenementTour>> RattraperAsync(
        string demande, string installation, CancellationToken annuler)
    {
        long depuis;
        int premiere;
        lock (this)
        {
            // A different request restarts at number 0 and clears any wait, but keeps the route
            // that last answered.
            if (demandeId != demande)
            {
                demandeId = demande;
                dernier = 0;
                reprendreApres = 0;
            }
            // Zero means no wait is pending; otherwise nothing is fetched until the clock passes
            // the stored instant.
            if (reprendreApres != 0 && horloge() < reprendreApres)
                return Array.Empty<EvenementTour>();
            // Copied under the lock because the lock cannot be held across the await below.
            depuis = dernier;
            premiere = variante;
        }
        var id = Uri.EscapeDataString(demande);
        var inst = Uri.EscapeDataString(installation);

        // Deux formes de chemin selon la tour ; on commence par celle qui a
        // répondu la dernière fois.
        var chemins = new[]
        {
            $"assistance/prise/{id}/journal?installation={inst}&depuis={depuis}",
            $"assistance/{id}/prise/journal?installation={inst}&depuis={depuis}",
        };
        for (int essai = 0; essai < chemins.Length; essai++)
        {
            // Rotates from the preferred route: with premiere = 1, route 1 is tried, then route 0.
            int v = (premiere + essai) % chemins.Length;
            try
            {
                var racine = await api.GetAsync<JsonElement>(chemins[v], annuler);
                var liste = Lire(racine, depuis);
                lock (this)
                {
                    // A reset or a different request during the await makes these results stale,
                    // so they must not move the counter.
                    if (demandeId != demande) return Array.Empty<EvenementTour>();
                    variante = v;
                    reprendreApres = 0;
                    // Max keeps the counter from going backwards when calls overlap.
                    if (liste.Count > 0) dernier = Math.Max(dernier, liste.Max(e => e.N));
                }
                return liste;
            }
            catch (OperationCanceledException) when (annuler.IsCancellationRequested)
            {
                throw;
            }
            catch (ErreurLandenia e) when (e.Statut == (int)HttpStatusCode.NotFound)
            {
                // 404 means this route does not exist on this tower, so the other one is tried.
                continue;
            }
            catch (Exception)
            {
                // Simple rattrapage : une erreur ne donne aucun événement.
                return Array.Empty<EvenementTour>();
            }
        }
        lock (this)
        {
            // Reached only when every route returned 404: at clock 5000, polling resumes after
            // 65000.
            reprendreApres = horloge() + (long)RepriseSiAbsent.TotalMilliseconds;
        }
        return Array.Empty<EvenementTour>();
    }

    /// Les événements du journal postérieurs à depuis, triés par numéro.
    internal static List<EvenementTour> Lire(JsonElement racine, long depuis)
    {
        var liste = new List<EvenementTour>();
        JsonElement journal = default;
        if (racine.ValueKind == JsonValueKind.Array)
        {
            journal = racine;
        }
        else if (racine.ValueKind == JsonValueKind.Object)
        {
            // The first of these keys holding an array wins, in this order.
            foreach (var nom in "journal,evenements,entrees".Split(','))
                if (racine.TryGetProperty(nom, out var t)
                    && t.ValueKind == JsonValueKind.Array)
                { journal = t; break; }
        }
        if (journal.ValueKind != JsonValueKind.Array) return liste;

        foreach (var o in journal.EnumerateArray())
        {
            if (o.ValueKind != JsonValueKind.Object) continue;
            // Entries without an integer n, or at or below depuis, are dropped.
            if (!o.TryGetProperty("n", out var n)
                || n.ValueKind != JsonValueKind.Number
                || !n.TryGetInt64(out var num) || num <= depuis) continue;

            // A date without an offset is taken as UTC; a missing or unreadable date becomes the
            // current time.
            var quand = DateTimeOffset.TryParse(
                Texte(o, "quand"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var q) ? q : DateTimeOffset.UtcNow;
            var (phrase, refus) = Decrire(o);
            liste.Add(new EvenementTour(num, quand, phrase, refus));
        }
        liste.Sort((a, b) => a.N.CompareTo(b.N));
        return liste;
    }

    private static string? Texte(JsonElement o, string nom) =>
        o.ValueKind == JsonValueKind.Object
        && o.TryGetProperty(nom, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// Réduit un texte (ou des sorties de commande) à une phrase
    /// lisible sans ses sauts de ligne : un code d'erreur multi-lignes ou une
    /// ligne absurdement longue gâche la carte Journal de la tour.
    private static string UneLigne(string? texte, int max)
    {
        // "a\r\n  b \n" becomes "a b"; a result longer than max keeps max characters plus an
        // ellipsis.
        var t = string.Join(" ", (texte ?? "").Split(
            new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries
                                | StringSplitOptions.TrimEntries));
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// « L'équipe demande : … », « Arrêt demandé par … », etc.
    private static (string, bool) Decrire(JsonElement e)
    {
        var type = Texte(e, "type") ?? "";
        var par = Texte(e, "par");
        var statut = Texte(e, "statut");
        // When commande is absent, Texte receives an undefined element and returns null.
        var cmd = e.TryGetProperty("commande", out var c) ? c : default;
        var quoi = UneLigne(Texte(cmd, "resume"), 160);
        var raison = UneLigne(Texte(e, "motif") ?? Texte(e, "raison"), 160);
        var auteur = string.IsNullOrEmpty(par) ? "L'équipe" : par;
        string phrase = type switch
        {
            "prise-ouverte" => "Prise en main ouverte.",
            "connexion" => "Le poste s'est connecté à la tour.",
            "deconnexion" => "Le poste a perdu la connexion avec la tour.",
            "commande" => $"{auteur} demande : {(quoi.Length > 0 ? quoi : Texte(cmd, "type") ?? "une commande")}",
            "resultat" => "Résultat (" + (statut ?? "?") + ")"
                + (UneLigne(Texte(e, "sortie") ?? Texte(e, "erreur"), 120) is { Length: > 0 } r
                    ? " : " + r : ""),
            "refus" => "Refusé par la tour (" + (Texte(e, "categorie") ?? "politique") + ")"
                + (raison.Length > 0 ? " : " + raison : ""),
            "arret" => $"Arrêt demandé par {auteur}"
                + (raison.Length > 0 ? " : " + raison : ""),
            "fin" => "Fin de la prise en main" + (raison.Length > 0 ? " : " + raison : ""),
            _ => type.Length > 0 ? type + (quoi.Length > 0 ? " : " + quoi : "") : "Événement",
        };
        // A failed result with status "refuse" is flagged as a refusal too.
        bool refus = statut == "refuse" || type == "refus";
        return ("Tour · " + phrase, refus);
    }
}
