/*
 * Runs the remote-control agent against the test tower: the client account owns the workstation
 * and authorises, and the helper account sends commands through the tower. AccepteeAsync builds
 * the common starting point. It creates a request from a fresh workstation id, has the helper
 * propose and the client accept, and builds the agent on the client's api. Each test then opens
 * the agent and sends commands or stops it. It then polls the agent's local journal and the
 * tower's journal until the expected entries appear.
 */
using System.Net.Http;
using System.Text.Json;
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

/// <summary>La prise en main contre la tour d'essai : Julie autorise, Bastien envoie ses commandes.</summary>
public class AgentPrisesTests
{
    sealed record Banc(LandeniaApi Julie, LandeniaApi Bastien, DemandeAssistance Demande, string Poste, AgentPrises Agent)
    {
        /// <summary>
        /// Posts a command as the helper for this request; a null parameter object is sent as an
        /// empty object so params is always present, and delaiSecondes is set to 60.
        /// </summary>
        public Task<JsonElement> CommanderAsync(string type, object? parametres = null) =>
            Bastien.EnvoyerJsonAsync<JsonElement>(HttpMethod.Post, $"tableau/prise/{Demande.Id}/commandes",
                new { type, @params = parametres ?? new { }, delaiSecondes = 60 });

        /// <summary>
        /// Catches up the tower journal for this request and workstation; the same JournalTour
        /// instance carries on from where its previous call stopped, as the first test checks.
        /// </summary>
        public async Task<IReadOnlyList<EvenementTour>> JournalTourAsync(JournalTour journal) =>
            await journal.RattraperAsync(Demande.Id, Poste, default);
    }

    /// <summary>Une demande acceptée par Julie, et l'agent de son poste.</summary>
    static async Task<Banc> AccepteeAsync()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        // A fresh workstation id per test, so the client's view from it holds only this test's
        // request.
        var poste = Guid.NewGuid().ToString("D");
        var demande = await new Assistance(julie).DemanderAsync(poste, default);
        // The helper must propose before the client can accept; the accept call also carries the
        // workstation id.
        await new Assistance(bastien).RepondreAsync(demande, "proposer", "", default);
        demande = await new Assistance(julie).RepondreAsync(demande, "accepter", poste, default);
        return new(julie, bastien, demande, poste, new AgentPrises(julie));
    }

    static async Task AttendreAsync(Func<bool> condition)
    {
        // Polls every 50 ms and fails with a message once 30 seconds pass without the condition
        // holding.
        for (var fin = DateTime.UtcNow.AddSeconds(30); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < fin, "la condition n'est pas venue à temps");
    }

    /// <summary>Le bandeau qui se signale visible, comme BandeauPrise chaque seconde.</summary>
    static Timer Bandeau(AgentPrises agent) => new(_ => agent.SignalerVisible(), null, 0, 500);

    [Fact]
    public async Task Un_diagnostic_demande_par_l_aidant_est_execute_et_son_resultat_arrive_a_la_tour()
    {
        var banc = await AccepteeAsync();
        var agent = banc.Agent;
        // Opened for 15 minutes; the first journal line below repeats that duration.
        Assert.True(await agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 15));
        Assert.IsType<EtatPrise.Ouverte>(agent.Etat);
        // While the session is open, the current request and the journal's request are the same
        // id.
        Assert.Equal((banc.Demande.Id, banc.Demande.Id), (agent.DemandeId, agent.DemandeDuJournal));
        Assert.Equal("Bastien Gagnon", agent.Aidant);
        // Without these visibility signals, commands are held back, as the last test shows.
        using var bandeau = Bandeau(agent);

        await banc.CommanderAsync("diagnostic");
        await AttendreAsync(() => agent.JournalActuel().Any(e => e.Texte == "Fait : diagnostic rapide (ok)"));
        // Three local entries in order: the authorisation, the helper's request, then the result
        // marked ok.
        Assert.Equal(["Prise en main autorisée pour 15 minutes à Bastien Gagnon.", "Bastien Gagnon demande : diagnostic rapide", "Fait : diagnostic rapide (ok)"],
            agent.JournalActuel().Select(e => e.Texte));

        var journal = new JournalTour(banc.Julie);
        var tour = await banc.JournalTourAsync(journal);
        Assert.Contains(tour, e => e.Texte == "Tour · Bastien Gagnon demande : Lancer le diagnostic rapide");
        Assert.Contains(tour, e => e.Texte.StartsWith("Tour · Résultat (ok) : Diagnostic rapide Landenia"));
        // Le rattrapage suivant ne redonne que ce qui est venu depuis.
        Assert.Empty(await banc.JournalTourAsync(journal));
        await agent.ArreterAsync("Fin du test.", true);
    }

    [Fact]
    public async Task Une_commande_inconnue_donne_un_resultat_refuse()
    {
        var banc = await AccepteeAsync();
        Assert.True(await banc.Agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 15));
        using var bandeau = Bandeau(banc.Agent);
        // An unknown command type, so the agent answers with a refusal instead of running
        // anything.
        await banc.CommanderAsync("formater");

        await AttendreAsync(() => banc.Agent.JournalActuel().Any(e => e.Refus));
        Assert.Equal("Refusé : commande « formater ». Commande inconnue : « formater ».", banc.Agent.JournalActuel().Single(e => e.Refus).Texte);
        var tour = await banc.JournalTourAsync(new JournalTour(banc.Julie));
        // The refusal flag also reaches the result entry on the tower side.
        Assert.True(tour.Single(e => e.Texte.StartsWith("Tour · Résultat")).Refus);
        await banc.Agent.ArreterAsync("Fin du test.", true);
    }

    [Fact]
    public async Task L_arret_du_client_previent_la_tour_et_une_seconde_ouverture_est_refusee()
    {
        var banc = await AccepteeAsync();
        var agent = banc.Agent;
        var etats = new List<EtatPrise>();
        agent.EtatChange += e => { lock (etats) etats.Add(e); };
        Assert.True(await agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 30));
        // A second open on an agent that is already open returns false rather than throwing.
        Assert.False(await agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 30));

        await agent.ArreterAsync("Arrêtée par le client.", true);
        Assert.Equal(new EtatPrise.Arretee("Arrêtée par le client."), agent.Etat);
        // The stop passes through ArretEnCours before Arretee; the handler locks the list because
        // the event may be raised off the test's thread.
        Assert.Equal([typeof(EtatPrise.Ouverte), typeof(EtatPrise.ArretEnCours), typeof(EtatPrise.Arretee)], etats.Select(e => e.GetType()));
        Assert.Null(agent.DemandeId);
        // After the stop, DemandeId is cleared but DemandeDuJournal keeps the id, so the finished
        // session's journal can still be read.
        Assert.Equal(banc.Demande.Id, agent.DemandeDuJournal);
        var tour = await banc.JournalTourAsync(new JournalTour(banc.Julie));
        Assert.Contains(tour, e => e.Texte == "Tour · Arrêt demandé par Julie Tremblay : Arrêtée par le client.");

        // Reopening a stopped request is refused by the tower with 409.
        var refus = await Assert.ThrowsAsync<ErreurLandenia>(() => agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 15));
        Assert.Equal(409, refus.Statut);
        Assert.Contains("déjà terminée", refus.Message);
    }

    [Fact]
    public async Task La_fin_decidee_par_la_tour_arrete_l_agent_avec_son_motif()
    {
        var banc = await AccepteeAsync();
        Assert.True(await banc.Agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 15));
        // The helper ends the request on the tower; the agent gets no direct call and must notice
        // this itself, then stop with the tower's reason.
        await new Assistance(banc.Bastien).RepondreAsync(banc.Demande, "terminer", "", default);

        await AttendreAsync(() => banc.Agent.Etat is EtatPrise.Arretee);
        Assert.Equal(new EtatPrise.Arretee("La demande a été terminée."), banc.Agent.Etat);
    }

    [Fact]
    public async Task Une_commande_attend_que_le_bandeau_se_soit_signale()
    {
        var banc = await AccepteeAsync();
        var agent = banc.Agent;
        Assert.True(await agent.OuvrirAsync(banc.Demande.Id, banc.Poste, 15));
        // No banner timer here, so the command reaches the journal (authorisation plus request
        // makes two entries) but is not run.
        await banc.CommanderAsync("inconnue");
        await AttendreAsync(() => agent.JournalActuel().Count == 2);
        // Waits 1.5 s to show that the count stays at two while the session remains open.
        await Task.Delay(1500);
        Assert.Equal(2, agent.JournalActuel().Count);
        Assert.True(agent.EstOuverte);

        // One signal is enough for the held command to run and add its result as a third entry.
        agent.SignalerVisible();
        await AttendreAsync(() => agent.JournalActuel().Count == 3);
        await agent.ArreterAsync("Fin du test.", true);
    }
}
