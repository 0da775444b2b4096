/*
 * Exercises the assistance client against the test tower for the propose-then-accept flow, then
 * the display helpers Selection and TexteEtat, and the stable local workstation id.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class AssistanceTests
{
    [Fact]
    public async Task Une_demande_est_proposee_par_l_aidant_puis_acceptee_par_le_client()
    {
        var client = new Assistance(await TourDeTest.ApiAsync("julie"));
        var aidant = new Assistance(await TourDeTest.ApiAsync("bastien"));
        var poste = Guid.NewGuid().ToString("D");

        var demande = await client.DemanderAsync(poste, default);
        var vueClient = await client.LireAsync(poste, default);
        Assert.False(vueClient.Responsable);
        Assert.Equal(demande.Id, Assert.Single(vueClient.Demandes).Id);
        Assert.Equal("Bastien recevra un avis. Vous pourrez accepter son suivi ici quand il sera disponible.",
            AffichageAssistance.TexteEtat(vueClient, vueClient.Demandes[0]));

        // The helper reads with an empty workstation, is marked as the responsible side, and finds
        // this test's request in its list.
        var vueAidant = await aidant.LireAsync("", default);
        Assert.True(vueAidant.Responsable);
        var vue = vueAidant.Demandes.Single(d => d.Id == demande.Id);
        Assert.Equal("proposee", (await aidant.RepondreAsync(vue, "proposer", "", default)).Statut);

        // Seul le client accepte : l'aidant ne peut pas répondre à sa place.
        var refus = await Assert.ThrowsAsync<ErreurLandenia>(() => aidant.RepondreAsync(vue, "accepter", "", default));
        Assert.Equal(403, refus.Statut);
        // Accepting needs the same workstation id the request was made from.
        var acceptee = await client.RepondreAsync(demande, "accepter", poste, default);
        Assert.Equal(("acceptee", "Suivi accepté"), (acceptee.Statut, acceptee.Etat));
    }

    static DemandeAssistance D(string id, string statut) => new(id, "u", "Nom", "2026-12-01T10:00:00Z", statut);

    [Fact]
    public void Selection_garde_le_choix_sauf_s_il_est_clos_et_qu_une_nouvelle_demande_ouverte_arrive()
    {
        var anciennes = new[] { D("1", "terminee"), D("2", "refusee") };
        // The chosen request is closed but no new open one arrived, so the choice stays "2".
        Assert.Equal("2", AffichageAssistance.Selection(anciennes, anciennes, "2"));
        // A new open request "3" appears, so it replaces the closed choice.
        Assert.Equal("3", AffichageAssistance.Selection(anciennes, [D("3", "demandee"), .. anciennes], "2"));
        // A choice that is no longer listed falls back to the first request, "1".
        Assert.Equal("1", AffichageAssistance.Selection([], anciennes, "disparue"));
        // With no choice, the open "4" is taken over the closed "1" listed before it.
        Assert.Equal("4", AffichageAssistance.Selection([D("4", "proposee")], [D("1", "terminee"), D("4", "proposee")], null));
        // An empty list gives null, whatever was chosen.
        Assert.Null(AffichageAssistance.Selection(anciennes, [], "1"));
    }

    [Fact]
    public void TexteEtat_selon_le_role_et_la_demande()
    {
        Assert.Equal("Aucune demande ouverte.", AffichageAssistance.TexteEtat(new(true, []), null));
        Assert.Equal("Choisissez une demande pour répondre au client.", AffichageAssistance.TexteEtat(new(true, [D("1", "demandee")]), null));
        Assert.Equal("Aucune demande d’assistance en cours.", AffichageAssistance.TexteEtat(new(false, []), null));
        Assert.Equal("Choisissez une demande dans la liste.", AffichageAssistance.TexteEtat(new(false, [D("1", "demandee")]), null));
    }

    [Fact]
    public void Le_poste_garde_le_meme_identifiant_d_un_appel_a_l_autre()
    {
        var premier = Assistance.PosteLocal();
        Assert.True(Guid.TryParseExact(premier, "D", out _));
        // A second call returns the same GUID.
        Assert.Equal(premier, Assistance.PosteLocal());
    }
}
