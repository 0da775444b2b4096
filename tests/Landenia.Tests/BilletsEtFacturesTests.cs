/*
 * Runs the ticket and invoice helpers against the test tower. It covers creation with photos and a
 * diagnostic appended to the description, listing with the newest ticket first and a client reply.
 * It also checks how invoice totals and statuses are displayed.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class BilletsEtFacturesTests
{
    [Fact]
    public async Task Une_demande_d_aide_avec_photos_et_diagnostic_est_listee_en_tete_puis_recoit_une_reponse()
    {
        var api = await TourDeTest.ApiAsync();
        var description = Billets.AvecDiagnostic("L'écran reste noir au démarrage.", "Résultat global : OK\n");
        // Two byte arrays become two attached photos; the returned ticket only reports their
        // count.
        var billet = await Billets.CreerAsync(api, "Écran noir", "Portable", description, "418 555-0101",
            [[0xFF, 0xD8, 0xFF], [1, 2, 3, 4]]);
        Assert.Equal(2, billet.Photos);
        // The diagnostic follows a blank line and a header, and its trailing newline is dropped.
        Assert.Equal("L'écran reste noir au démarrage.\n\n--- Diagnostic rapide ---\nRésultat global : OK", billet.Description);

        var billets = await Billets.MesBilletsAsync(api);
        Assert.Equal(billet.Id, billets[0].Id);
        Assert.Contains(billets, b => b.Fil.Any(l => l.DeSelbemex));

        await Billets.RepondreAsync(api, billet.Id, "Il fait aussi un bip.");
        var relu = (await Billets.MesBilletsAsync(api)).Single(b => b.Id == billet.Id);
        // The reply is the only line in the new ticket's thread; it is labelled "Vous" and sets
        // Maj.
        Assert.Equal("Il fait aussi un bip.", Assert.Single(relu.Fil).Texte);
        Assert.Equal("Vous", relu.Fil[0].Qui);
        Assert.NotNull(relu.Maj);
    }

    [Fact]
    public void Un_diagnostic_vide_ne_change_pas_la_description() =>
        Assert.Equal("Texte", Billets.AvecDiagnostic("Texte", "  "));

    [Fact]
    public async Task Les_factures_montrent_leur_total_en_dollars_ou_le_texte_de_la_tour_et_leur_statut()
    {
        var factures = await Factures.MesFacturesAsync(await TourDeTest.ApiAsync());
        var enCents = factures.Single(f => f.Total is not null);
        // The expected text is built with the same fr-CA number format, so it holds whatever
        // separators that culture uses.
        Assert.Equal((85.50m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-CA")) + " $ CA", enCents.TotalAffiche);
        Assert.Equal("Payée", enCents.StatutAffiche);
        var sansTotal = factures.Single(f => f.Total is null);
        // An invoice without a total shows a fixed text instead of an amount.
        Assert.Equal("Selon l'entente", sansTotal.TotalAffiche);
        Assert.Equal("Envoyée par courriel", sansTotal.StatutAffiche);
    }
}
