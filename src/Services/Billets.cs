using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Landenia.Services;

public sealed record Ligne(string Quand, string De, string Texte)
{
    /// <summary>
    /// Only the exact lowercase sender "selbemex" counts as support. Every other sender shows as
    /// "Vous".
    /// </summary>
    public bool DeSelbemex => De == "selbemex";
    public string Qui => DeSelbemex ? "Selbemex" : "Vous";
    public string QuandTexte => Dates.Courte(Quand);
}

public sealed record Billet(string Id, int Numero, string Sujet, string Appareil, string Description,
    string Statut, string StatutTexte, int Photos, string Cree, string? Maj, List<Ligne> Fil)
{
    public string Titre => $"Nº {Numero} · {Sujet}";
    public string SousTitre => StatutTexte + " · ouvert le " + Dates.Jour(Cree);
    public bool Ferme => Statut == "ferme";
}

public static class Billets
{
    public const int DescriptionMax = 4000;

    public static async Task<List<Billet>> MesBilletsAsync(LandeniaApi api)
    {
        var res = await api.GetAsync<Liste>("zachcert/billets/mes");
        // Newest activity comes first, with Cree used when Maj is null. Ordinal comparison matches
        // chronological order only while all timestamps share one ISO format and offset.
        return res.Billets.OrderByDescending(b => b.Maj ?? b.Cree, StringComparer.Ordinal).ToList();
    }

    public static async Task<Billet> CreerAsync(LandeniaApi api, string sujet, string appareil,
        string description, string? telephone, IEnumerable<byte[]> photos)
    {
        // Every photo is labelled image/jpeg and base64-encoded, which makes it a third larger (3
        // bytes become 4).
        var r = await api.EnvoyerJsonAsync<Reponse>(HttpMethod.Post, "zachcert/billets", new
        {
            sujet, appareil, description, telephone,
            photos = photos.Select(p => new Photo("image/jpeg", Convert.ToBase64String(p))).ToArray(),
        });
        return r.Billet;
    }

    /// Le diagnostic est joint à la fin de la description.
    public static string AvecDiagnostic(string description, string diagnostic) =>
        string.IsNullOrWhiteSpace(diagnostic)
            ? description
            : description + "\n\n--- Diagnostic rapide ---\n" + diagnostic.Trim();

    /// <summary>
    /// The returned ticket is discarded.
    /// </summary>
    public static Task RepondreAsync(LandeniaApi api, string id, string texte) =>
        api.EnvoyerJsonAsync<Reponse>(HttpMethod.Post,
            $"zachcert/billets/{Uri.EscapeDataString(id)}/repondre", new { texte });

    private sealed record Liste(List<Billet> Billets);
    private sealed record Reponse(Billet Billet);
    public sealed record Photo(string Type, string Donnees);
}
