namespace Landenia.Services;

using System.Globalization;

/// <summary>Les factures que ta tour a émises à ton nom.</summary>
public sealed record Facture(string Id, int Numero, string TypeNom, long? Total, string TotalTexte, string Statut, string StatutTexte, string Cree)
{
    static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-CA");

    public string Titre => $"Facture nº {Numero}";

    public string DateAffichee => Dates.Jour(Cree);

    /// <summary>
    /// Total is in cents: 123456 gives 1234.56 with two decimals in fr-CA. Without a total, the
    /// server's text or a fixed fallback is shown.
    /// </summary>
    public string TotalAffiche => Total is { } t ? (t / 100m).ToString("N2", Francais) + " $ CA" : TotalTexte ?? "Total indisponible";

    /// <summary>
    /// The server's wording wins; the status code is mapped only when that wording is absent.
    /// </summary>
    public string StatutAffiche => StatutTexte ?? Statut switch
    {
        "a-creer" => "En préparation",
        "envoyee" => "Envoyée",
        "payee" => "Payée",
        "annulee" => "Annulée",
        _ => "Statut inconnu",
    };
}

public static class Factures
{
    public static async Task<List<Facture>> MesFacturesAsync(LandeniaApi api)
    {
        var liste = await api.GetAsync<Liste>("mivatro/factures/mes");
        // A missing list is an error; an empty one is returned as is.
        return liste.Factures ?? throw new ErreurLandenia("La liste des factures manque dans la réponse de la tour Landenia.");
    }

    sealed record Liste(List<Facture>? Factures);
}
