/*
 * Tests RendezVousClient against the test server: DisponibilitesAsync gives the free slots,
 * PrendreAsync books one, AnnulerAsync and AccepterAsync change a booking's state, and
 * MesRendezVousAsync lists bookings. The booking test takes the first free slot, checks that it
 * disappears and cannot be booked twice, then cancels it. The last test shows that invalid input
 * fails before any request is sent.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class RendezVousTests
{
    [Fact]
    public async Task Un_creneau_pris_quitte_les_disponibilites_et_ne_peut_plus_etre_reserve()
    {
        var api = await TourDeTest.ApiAsync();
        var dispo = await RendezVousClient.DisponibilitesAsync(api, "domicile");
        var type = dispo.Types.Single(t => t.Id == "domicile");
        // The first day that still has a slot is chosen, so the test does not depend on which days
        // the server offers.
        var jour = dispo.Jours.First(j => j.Creneaux.Count > 0);
        var heure = jour.Creneaux[0];

        // The phone number is passed with spaces around it. A new booking starts in status
        // demande, and its start matches the chosen day and time in local time.
        var rdv = await RendezVousClient.PrendreAsync(api, type, jour.Date, heure, " 418 555-0101 ", "12 rue des Érables", "Wi-Fi");
        Assert.Equal(("demande", "Demande reçue", jour.Date.ToDateTime(TimeOnly.Parse(heure))), (rdv.Statut, rdv.StatutAffiche, rdv.Debut.LocalDateTime));
        var apres = await RendezVousClient.DisponibilitesAsync(api, "domicile");
        Assert.DoesNotContain(heure, apres.Jours.Single(j => j.Date == jour.Date).Creneaux);

        // Booking the same slot again is a conflict, answered with 409 and a message asking for
        // another time.
        var refus = await Assert.ThrowsAsync<ErreurLandenia>(() =>
            RendezVousClient.PrendreAsync(api, type, jour.Date, heure, "418 555-0101", "ailleurs", ""));
        Assert.Equal(409, refus.Statut);
        Assert.Equal("Ce moment vient d'être pris. Choisissez-en un autre.", refus.Message);

        var annule = await RendezVousClient.AnnulerAsync(api, rdv.Id);
        // A cancelled appointment can no longer be cancelled but still appears in the list. MemeId
        // compares id and status, so the listed copy must also show the cancellation.
        Assert.False(annule.PeutAnnuler);
        Assert.Contains(annule, await RendezVousClient.MesRendezVousAsync(api), new MemeId());
    }

    [Fact]
    public async Task Accepter_un_autre_moment_propose_confirme_le_rendez_vous_a_ce_moment()
    {
        var api = await TourDeTest.ApiAsync();
        // Single requires the test server to hold exactly one appointment with a proposed new time
        // to accept.
        var propose = (await RendezVousClient.MesRendezVousAsync(api)).Single(r => r.PeutAccepter);
        var confirme = await RendezVousClient.AccepterAsync(api, propose.Id);
        // Accepting confirms the appointment at the proposed start.
        Assert.Equal(("confirme", propose.Propose!.Debut), (confirme.Statut, confirme.Debut));
        Assert.False(confirme.PeutAccepter);
    }

    [Fact]
    public void Prendre_refuse_avant_l_envoi_sans_heure_sans_telephone_ou_sans_adresse()
    {
        // This transport throws on any request, so each refusal below must come from checks made
        // before sending. Assert.Throws rather than ThrowsAsync shows that these checks throw
        // synchronously, before a task is returned.
        var api = new LandeniaApi(new HttpClient(new Transport(_ => throw new InvalidOperationException("rien ne part"))), () => Task.FromResult<string?>(""), () => { });
        var domicile = new TypeRendezVous("domicile", "À domicile", 60, "");
        var jour = DateOnly.FromDateTime(DateTime.Today.AddDays(3));
        // A time written as 9 h is not in the HH:mm form the list uses, so it is refused. A blank
        // phone number or an empty address is also refused, while the notes may be empty.
        Assert.Equal("Choisissez une heure dans la liste.",
            Assert.Throws<ErreurLandenia>(() => { _ = RendezVousClient.PrendreAsync(api, domicile, jour, "9 h", "418", "rue", ""); }).Message);
        Assert.Equal("Entrez votre numéro de téléphone.",
            Assert.Throws<ErreurLandenia>(() => { _ = RendezVousClient.PrendreAsync(api, domicile, jour, "09:00", " ", "rue", ""); }).Message);
        Assert.Equal("Entrez l’adresse du rendez-vous.",
            Assert.Throws<ErreurLandenia>(() => { _ = RendezVousClient.PrendreAsync(api, domicile, jour, "09:00", "418", "", ""); }).Message);
    }

    /// <summary>
    /// Equality uses id and status, and the hash uses the id alone, which stays consistent with
    /// that equality.
    /// </summary>
    sealed class MemeId : IEqualityComparer<RendezVous>
    {
        public bool Equals(RendezVous? a, RendezVous? b) => a?.Id == b?.Id && a?.Statut == b?.Statut;
        public int GetHashCode(RendezVous r) => r.Id.GetHashCode();
    }
}
