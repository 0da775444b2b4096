// Stand-in de la tour Landenia : la messagerie entre ses comptes (conversations, fils et curseurs,
// lectures, fichiers gardés en mémoire, réactions, sondages, modifications et retraits, surnoms,
// statuts, signal d'écriture et petit catalogue de GIF aux images faites ici).
using System.Globalization;

namespace Landenia.Tour;

public sealed class PieceJointeTour
{
    public string Id { get; init; } = "";
    public string Nom { get; init; } = "";
    public string Type { get; init; } = "";
    public long Taille { get; init; }
    public bool? Vocal { get; init; }
    public double? Duree { get; init; }
    public object? Gif { get; init; }
    internal byte[] Octets = [];
}

public sealed record SondageTour(string Question, List<string> Options, Dictionary<string, int> Votes);

public sealed class MessageTour
{
    public string Id { get; init; } = "";
    public string De { get; init; } = "";
    public string Texte { get; set; } = "";
    public string Envoye { get; init; } = "";
    public string? Modifie { get; set; }
    public string? Maj { get; set; }
    public string? Retire { get; set; }
    public PieceJointeTour? Fichier { get; set; }
    public Dictionary<string, List<string>> Reactions { get; } = new();
    public SondageTour? Sondage { get; set; }
    internal string Curseur => Maj ?? Envoye;
}

public sealed class ConversationTour
{
    public string Id = "";
    public string[] Membres = [];
    public readonly List<MessageTour> Messages = [];
    /// <summary>Pour chaque membre, la date d'envoi du dernier message de l'autre qu'il a lu.</summary>
    public readonly Dictionary<string, string> LuJusqua = new();
    /// <summary>Les surnoms que les deux voient : uid → surnom.</summary>
    public readonly Dictionary<string, string> Surnoms = new();
    public readonly Dictionary<string, DateTimeOffset> Ecrit = new();
    public readonly Dictionary<string, PieceJointeTour> Fichiers = new();
    public string Autre(string uid) => Membres.First(m => m != uid);
}

public sealed record StatutTour(string Code, string Texte, string? Jusqua);

public sealed partial class Etat
{
    public readonly List<ConversationTour> Conversations = [];
    public readonly Dictionary<string, StatutTour> StatutsComptes = new();
    public readonly Dictionary<string, string> Vus = new();
    string dernierHorodatage = "";

    /// <summary>Des dates toujours croissantes : les curseurs des fils se comparent comme du texte.</summary>
    public string Horodatage()
    {
        var t = DateTimeOffset.UtcNow;
        string s;
        while (string.CompareOrdinal(s = t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture), dernierHorodatage) <= 0)
            t = t.AddTicks(1);
        return dernierHorodatage = s;
    }

    public ConversationTour Conversation(string a, string b, bool creer)
    {
        var c = Conversations.Find(c => c.Membres.Contains(a) && c.Membres.Contains(b));
        if (c is null && creer) Conversations.Add(c = new ConversationTour { Id = NouvelId("c-"), Membres = [a, b] });
        return c!;
    }
}

public static class RoutesMessagerie
{
    public const long FichierMax = 26_214_400;

    static readonly Dictionary<string, string> LibellesStatuts = new()
    {
        ["disponible"] = "Disponible", ["occupe"] = "Occupé", ["reunion"] = "En réunion",
        ["absent"] = "Absent", ["ne-pas-deranger"] = "Ne pas déranger",
    };

    static readonly (string Id, string Titre, string Auteur, string Licence, byte R, byte G, byte B)[] Gifs =
    [
        ("g-merci", "Merci beaucoup", "Atelier Landenia", "CC BY 4.0", 46, 160, 67),
        ("g-bravo", "Bravo !", "Atelier Landenia", "CC BY 4.0", 240, 150, 20),
        ("g-chat", "Chat devant l'ordinateur", "Mila R.", "CC0", 90, 90, 200),
        ("g-attente", "Merci de patienter", "", "", 140, 140, 140),
    ];

    /// <summary>Un GIF de 1 × 1 pixel de la couleur donnée.</summary>
    static byte[] Gif(byte r, byte g, byte b) =>
        [.. "GIF89a"u8, 1, 0, 1, 0, 0x80, 0, 0, r, g, b, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 0x01, 0, 0x3B];

    public static void Ajouter(WebApplication app, Etat etat)
    {
        var g = app.MapGroup("/messagerie");
        g.AddEndpointFilter(async (contexte, suite) =>
        {
            lock (etat.Verrou) etat.Vus[contexte.HttpContext.Qui().Uid] = Etat.Maintenant();
            return await suite(contexte);
        });

        object? Statut(string uid)
        {
            if (!etat.StatutsComptes.TryGetValue(uid, out var s)) return null;
            if (s.Jusqua is { } j && DateTimeOffset.Parse(j, CultureInfo.InvariantCulture) <= DateTimeOffset.UtcNow) return null;
            return s;
        }
        object Personne(Compte c) => new { uid = c.Uid, nom = c.Nom, statut = Statut(c.Uid) };
        int NonLus(ConversationTour c, string moi) =>
            c.Messages.Count(m => m.De != moi && m.Retire is null && string.CompareOrdinal(m.Envoye, c.LuJusqua.GetValueOrDefault(moi, "")) > 0);
        Compte? Autre(string uid) => etat.Comptes.Find(c => c.Uid == uid);

        g.MapGet("/conversations", (HttpContext h) =>
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
                return Results.Json(new
                {
                    conversations = etat.Conversations
                        .Where(c => c.Membres.Contains(moi) && c.Messages.Count > 0)
                        .OrderByDescending(c => c.Messages.Max(m => m.Envoye), StringComparer.Ordinal)
                        .Select(c => new
                        {
                            conv = c.Id,
                            avec = Personne(Autre(c.Autre(moi))!),
                            nonlus = NonLus(c, moi),
                            dernier = c.Messages.MaxBy(m => m.Envoye, StringComparer.Ordinal),
                        }).ToList(),
                });
        });

        g.MapGet("/nonlus", (HttpContext h) =>
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
                return Results.Json(new { total = etat.Conversations.Where(c => c.Membres.Contains(moi)).Sum(c => NonLus(c, moi)) });
        });

        g.MapGet("/avec/{uid}", (HttpContext h, string uid, string? depuis) =>
        {
            var moi = h.Qui();
            lock (etat.Verrou)
            {
                if (Autre(uid) is not { } autre || autre.Uid == moi.Uid) return ServeurTour.Refus(404, "Ce contact n'existe pas.");
                var c = etat.Conversation(moi.Uid, uid, creer: false);
                var messages = c?.Messages.Where(m => depuis is null || string.CompareOrdinal(m.Curseur, depuis) > 0).ToList() ?? [];
                // Lire le fil marque comme lus les messages de l'autre.
                if (c?.Messages.Where(m => m.De == uid).MaxBy(m => m.Envoye, StringComparer.Ordinal) is { } dernier
                    && string.CompareOrdinal(dernier.Envoye, c.LuJusqua.GetValueOrDefault(moi.Uid, "")) > 0)
                    c.LuJusqua[moi.Uid] = dernier.Envoye;
                return Results.Json(new
                {
                    conv = c?.Id ?? "",
                    moi = moi.Uid,
                    avec = Personne(autre),
                    luParAutre = c?.LuJusqua.GetValueOrDefault(uid) ?? "",
                    ecrit = c?.Ecrit.TryGetValue(uid, out var quand) == true && DateTimeOffset.UtcNow - quand < TimeSpan.FromSeconds(5),
                    messages,
                });
            }
        });

        // Un envoi : la conversation est créée au premier message.
        IResult Envoyer(HttpContext h, string uid, Func<ConversationTour, string, IResult?> verifier, Action<MessageTour, ConversationTour> remplir)
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
            {
                if (Autre(uid) is null || uid == moi) return ServeurTour.Refus(404, "Ce contact n'existe pas.");
                var c = etat.Conversation(moi, uid, creer: true);
                if (verifier(c, moi) is { } refus) return refus;
                var m = new MessageTour { Id = etat.NouvelId("m-"), De = moi, Envoye = etat.Horodatage() };
                remplir(m, c);
                c.Messages.Add(m);
                c.Ecrit.Remove(moi);
                return Results.Json(new { message = m });
            }
        }

        g.MapPost("/avec/{uid}/messages", (HttpContext h, string uid, Corps b) => Envoyer(h, uid,
            (_, _) => string.IsNullOrWhiteSpace(b.Texte) || b.Texte.Length > 4000 ? ServeurTour.Refus(400, "Le message est vide ou trop long.") : null,
            (m, _) => m.Texte = b.Texte!));

        g.MapPost("/avec/{uid}/fichiers", async (HttpContext h, string uid, string? nom, string? texte, bool? vocal, double? duree) =>
        {
            using var lu = new MemoryStream();
            await h.Request.Body.CopyToAsync(lu);
            var octets = lu.ToArray();
            return Envoyer(h, uid,
                (_, _) => string.IsNullOrWhiteSpace(nom) || octets.Length == 0 ? ServeurTour.Refus(400, "Le fichier est vide ou sans nom.")
                    : octets.Length > FichierMax ? ServeurTour.Refus(413, "Ce fichier dépasse 25 Mo.") : null,
                (m, c) =>
                {
                    m.Texte = texte ?? "";
                    m.Fichier = new PieceJointeTour
                    {
                        Id = etat.NouvelId("f-"), Nom = nom!, Type = h.Request.ContentType ?? "application/octet-stream",
                        Taille = octets.Length, Vocal = vocal == true ? true : null, Duree = vocal == true ? duree : null, Octets = octets,
                    };
                    c.Fichiers[m.Fichier.Id] = m.Fichier;
                });
        });

        g.MapPost("/avec/{uid}/gifs", (HttpContext h, string uid, Corps b) =>
        {
            var gif = Gifs.FirstOrDefault(x => x.Id == b.Id);
            return Envoyer(h, uid, (_, _) => gif.Id is null ? ServeurTour.Refus(404, "Ce GIF n'est plus au catalogue.") : null, (m, c) =>
            {
                var octets = Gif(gif.R, gif.G, gif.B);
                m.Fichier = new PieceJointeTour
                {
                    Id = etat.NouvelId("f-"), Nom = gif.Id + ".gif", Type = "image/gif", Taille = octets.Length, Octets = octets,
                    Gif = new { titre = gif.Titre, auteur = gif.Auteur, licence = gif.Licence, source = "catalogue", catalogue = gif.Id },
                };
                c.Fichiers[m.Fichier.Id] = m.Fichier;
            });
        });

        g.MapPost("/avec/{uid}/sondages", (HttpContext h, string uid, Corps b) => Envoyer(h, uid,
            (_, _) => string.IsNullOrWhiteSpace(b.Question) || b.Options is not { Count: >= 2 and <= 6 }
                ? ServeurTour.Refus(400, "Un sondage demande une question et de 2 à 6 choix.") : null,
            (m, _) => m.Sondage = new(b.Question!.Trim(), b.Options!.Select(o => o.Trim()).ToList(), new())));

        // Une action sur un message existant de la conversation.
        IResult Agir(HttpContext h, string uid, string id, Func<MessageTour, string, IResult?> action)
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
            {
                var c = etat.Conversation(moi, uid, creer: false);
                var m = c?.Messages.Find(x => x.Id == id);
                if (m is null) return ServeurTour.Refus(404, "Ce message n'existe pas.");
                if (m.Retire is not null) return ServeurTour.Refus(409, "Ce message a été retiré.");
                if (action(m, moi) is { } refus) return refus;
                m.Maj = etat.Horodatage();
                return Results.Json(new { message = m });
            }
        }

        g.MapPost("/avec/{uid}/messages/{id}/reaction", (HttpContext h, string uid, string id, Corps b) => Agir(h, uid, id, (m, moi) =>
        {
            // Une réaction par personne : la nouvelle remplace l'ancienne, "" l'enlève.
            foreach (var (emoji, uids) in m.Reactions.ToList())
                if (uids.Remove(moi) && uids.Count == 0) m.Reactions.Remove(emoji);
            if (!string.IsNullOrEmpty(b.Emoji))
            {
                if (!m.Reactions.TryGetValue(b.Emoji, out var liste)) m.Reactions[b.Emoji] = liste = [];
                liste.Add(moi);
            }
            return null;
        }));

        g.MapPost("/avec/{uid}/messages/{id}/vote", (HttpContext h, string uid, string id, Corps b) => Agir(h, uid, id, (m, moi) =>
        {
            if (m.Sondage is null || b.Option is not { } o || o < 0 || o >= m.Sondage.Options.Count)
                return ServeurTour.Refus(400, "Ce choix n'existe pas.");
            m.Sondage.Votes[moi] = o;
            return null;
        }));

        g.MapPost("/avec/{uid}/messages/{id}/modifier", (HttpContext h, string uid, string id, Corps b) => Agir(h, uid, id, (m, moi) =>
        {
            if (m.De != moi) return ServeurTour.Refus(403, "Vous ne pouvez modifier que vos messages.");
            if (m.Fichier is not null || m.Sondage is not null || string.IsNullOrWhiteSpace(b.Texte) || b.Texte.Length > 4000)
                return ServeurTour.Refus(400, "Seul un texte de 1 à 4000 caractères se modifie.");
            m.Texte = b.Texte;
            m.Modifie = Etat.Maintenant();
            return null;
        }));

        g.MapPost("/avec/{uid}/messages/{id}/retirer", (HttpContext h, string uid, string id) => Agir(h, uid, id, (m, moi) =>
        {
            if (m.De != moi) return ServeurTour.Refus(403, "Vous ne pouvez retirer que vos messages.");
            m.Retire = Etat.Maintenant();
            m.Texte = "";
            m.Fichier = null;
            m.Sondage = null;
            m.Reactions.Clear();
            return null;
        }));

        g.MapPost("/avec/{uid}/ecrit", (HttpContext h, string uid) =>
        {
            lock (etat.Verrou) etat.Conversation(h.Qui().Uid, uid, creer: true).Ecrit[h.Qui().Uid] = DateTimeOffset.UtcNow;
            return Results.Json(new { });
        });

        g.MapGet("/conversations/{conv}/fichiers/{id}", (HttpContext h, string conv, string id, bool? telecharger) =>
        {
            lock (etat.Verrou)
            {
                var c = etat.Conversations.Find(x => x.Id == conv && x.Membres.Contains(h.Qui().Uid));
                if (c is null || !c.Fichiers.TryGetValue(id, out var f)) return ServeurTour.Refus(404, "Ce fichier n'existe pas.");
                return telecharger == true
                    ? Results.File(f.Octets, f.Type, f.Nom)
                    : Results.File(f.Octets, f.Type);
            }
        });

        g.MapGet("/gifs", (string? q) => Results.Json(new
        {
            fournisseur = "Catalogue d'essai Landenia",
            resultats = Gifs.Where(x => string.IsNullOrWhiteSpace(q) || x.Titre.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .Select(x => new { id = x.Id, titre = x.Titre, auteur = x.Auteur, licence = x.Licence }).ToList(),
        }));

        g.MapGet("/gifs/{id}/apercu", (string id) =>
            Gifs.FirstOrDefault(x => x.Id == id) is { Id: not null } x ? Results.File(Gif(x.R, x.G, x.B), "image/gif") : ServeurTour.Refus(404, "Ce GIF n'existe pas."));

        g.MapGet("/contacts", (HttpContext h) =>
        {
            var moi = h.Qui();
            lock (etat.Verrou)
                return Results.Json(new
                {
                    moi = Personne(moi),
                    contacts = etat.Comptes.Where(c => c.Uid != moi.Uid).Select(c => new
                    {
                        uid = c.Uid, nom = c.Nom, utilisateur = c.Utilisateur, vu = etat.Vus.GetValueOrDefault(c.Uid), statut = Statut(c.Uid),
                    }).ToList(),
                });
        });

        g.MapGet("/surnoms", (HttpContext h) =>
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
                return Results.Json(new
                {
                    surnoms = etat.Conversations.Where(c => c.Membres.Contains(moi) && c.Surnoms.ContainsKey(c.Autre(moi)))
                        .ToDictionary(c => c.Autre(moi), c => c.Surnoms[c.Autre(moi)]),
                });
        });

        g.MapGet("/avec/{uid}/surnoms", (HttpContext h, string uid) =>
        {
            lock (etat.Verrou)
                return Results.Json(new { surnoms = etat.Conversation(h.Qui().Uid, uid, creer: false)?.Surnoms ?? new() });
        });

        g.MapPost("/avec/{uid}/surnoms", (HttpContext h, string uid, Corps b) =>
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
            {
                if (Autre(uid) is null || uid == moi) return ServeurTour.Refus(404, "Ce contact n'existe pas.");
                if (b.Pour != moi && b.Pour != uid) return ServeurTour.Refus(400, "Ce surnom ne vise personne de la conversation.");
                var c = etat.Conversation(moi, uid, creer: true);
                if (string.IsNullOrWhiteSpace(b.Surnom)) c.Surnoms.Remove(b.Pour);
                else c.Surnoms[b.Pour] = b.Surnom.Trim();
                return Results.Json(new { surnoms = c.Surnoms });
            }
        });

        g.MapPost("/statut", (HttpContext h, Corps b) =>
        {
            var moi = h.Qui().Uid;
            lock (etat.Verrou)
            {
                if (b.Code is null)
                {
                    etat.StatutsComptes.Remove(moi);
                    return Results.Json(new { statut = (StatutTour?)null });
                }
                if (!LibellesStatuts.TryGetValue(b.Code, out var texte)) return ServeurTour.Refus(400, "Ce statut n'existe pas.");
                var statut = new StatutTour(b.Code, texte, b.Heures is { } n and > 0
                    ? DateTimeOffset.UtcNow.AddHours(n).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : null);
                etat.StatutsComptes[moi] = statut;
                return Results.Json(new { statut });
            }
        });
    }

    public sealed record Corps(string? Texte, string? Id, string? Question, List<string>? Options, string? Emoji,
        int? Option, string? Pour, string? Surnom, string? Code, int? Heures);
}
