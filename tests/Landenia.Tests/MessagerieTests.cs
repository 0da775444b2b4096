/*
 * Exercises Messagerie against the test server with two accounts, and then its pure rules.
 * MessagerieTests gets one authenticated LandeniaApi per account from TourDeTest.ApiAsync. It
 * covers unread counts and ActualisationMessages notices, file and voice uploads, polls and
 * reactions, edit and withdrawal rights, nicknames and status, GIFs, and how send failures are
 * classed. RegleMessagerieTests needs no server: it covers list merging, the read cursor, input
 * checks, size text, local file names, author time windows, status display, and typing-signal
 * throttling on a fake clock.
 */
using System.Net;
using System.Text;
using Landenia.Services;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Landenia.Tests;

/// <summary>La messagerie entre Julie et Bastien sur la tour d'essai ; les tests de cette classe se suivent.</summary>
public class MessagerieTests
{
    /// <summary>
    /// These are the uids of the two test accounts. They serve as recipients and as dictionary keys
    /// in votes, reactions and nicknames.
    /// </summary>
    const string Julie = "u-julie", Bastien = "u-bastien";

    [Fact]
    public async Task Un_message_est_annonce_et_compte_non_lu_chez_l_autre_jusqu_a_ce_qu_il_lise_le_fil()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        // Reading the thread first clears anything left unread, so the unread count checked below
        // starts from zero.
        await Messagerie.LireFilAsync(bastien, Julie, null);
        // ActualisationMessages gets two fetch functions, one for the unread count and one for the
        // conversation list, each taking the argument it supplies.
        var actualisation = new ActualisationMessages(t => Messagerie.NonLusAsync(bastien, t), t => Messagerie.ConversationsAsync(bastien, t)) { MonUid = Bastien };
        var avis = new List<AvisMessage>();
        actualisation.Avis += avis.Add;
        // This first refresh sets the baseline. It has to run before the send so that only the new
        // message produces a notice.
        await actualisation.RafraichirConversationsAsync();

        var envoye = await Messagerie.EnvoyerTexteAsync(julie, Bastien, "Bonjour Bastien,\nl'écran clignote.");
        await actualisation.RafraichirConversationsAsync();

        var annonce = Assert.Single(avis);
        // The notice carries the sender's display name, and the line break in the text becomes a
        // space.
        Assert.Equal((Julie, "Julie Tremblay", "Bonjour Bastien, l'écran clignote."), (annonce.Uid, annonce.Nom, annonce.Texte));
        var conversation = actualisation.DerniereListe!.Single(c => c.Avec.Uid == Julie);
        // The conversation counts one unread message, and its last message is the one just sent.
        Assert.Equal((1, envoye.Id), (conversation.Nonlus, conversation.Dernier!.Id));
        Assert.Equal(1, await Messagerie.NonLusAsync(bastien));

        // Reading the thread marks it read. The unread total drops to zero, and the sender's view
        // reports LuParAutre equal to the send time.
        var fil = await Messagerie.LireFilAsync(bastien, Julie, null);
        Assert.Equal((conversation.Conv, Bastien), (fil.Conv, fil.Moi));
        Assert.Equal(envoye.Id, fil.Messages[^1].Id);
        Assert.Equal(0, await Messagerie.NonLusAsync(bastien));
        Assert.Equal(envoye.Envoye, (await Messagerie.LireFilAsync(julie, Bastien, null)).LuParAutre);
        // Asking again from CurseurSuivant of the messages already read returns nothing, so the
        // cursor excludes the message it points at.
        Assert.Empty((await Messagerie.LireFilAsync(bastien, Julie, Messagerie.CurseurSuivant(fil.Messages))).Messages);
    }

    [Fact]
    public async Task Un_fichier_envoye_se_telecharge_avec_son_nom_et_son_type()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        var octets = Encoding.UTF8.GetBytes("%PDF-1.4 rapport");
        // The type comes from the extension regardless of case, so .PDF gives application/pdf.
        var message = await Messagerie.EnvoyerFichierAsync(julie, Bastien, "Rapport d'été.PDF", octets, "Voici le rapport");
        Assert.Equal(("application/pdf", octets.Length, "Voici le rapport"), (message.Fichier!.Type, message.Fichier.Taille, message.Texte));

        var conv = (await Messagerie.LireFilAsync(bastien, Julie, null)).Conv;
        // The download needs the conversation id, read from the recipient's thread, and the
        // attachment id. PieceJointeMax is the size cap.
        var (recus, nom, type) = await Messagerie.TelechargerAsync(bastien, conv, message.Fichier.Id, Messagerie.PieceJointeMax, telecharger: true);
        Assert.Equal(octets, recus);
        Assert.Equal(("Rapport d'été.PDF", "application/pdf"), (nom, type));

        // A declared duration of 700 is stored as 600.0, so the duration is capped. The .m4a file
        // is typed audio/mp4.
        var vocal = await Messagerie.EnvoyerVocalAsync(julie, Bastien, "Vocal.m4a", [1, 2, 3], 700);
        Assert.Equal((true, 600.0, "audio/mp4"), (vocal.Fichier!.Vocal, vocal.Fichier.Duree, vocal.Fichier.Type));
    }

    [Fact]
    public async Task Un_sondage_recoit_un_vote_et_une_reaction_s_ajoute_puis_s_enleve()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        // The question and options are trimmed and the blank option is dropped, which leaves two
        // options.
        var sondage = await Messagerie.CreerSondageAsync(julie, Bastien, "  Quel jour ?  ", [" lundi ", "  ", "mardi"]);
        Assert.Equal("Quel jour ?", sondage.Sondage!.Question);
        Assert.Equal(["lundi", "mardi"], sondage.Sondage.Options);

        // A vote is the option index, so 1 selects the second option. It is stored under the
        // voter's uid.
        var vote = await Messagerie.VoterAsync(bastien, Julie, sondage.Id, 1);
        Assert.Equal(1, vote.Sondage!.Votes[Bastien]);

        var reaction = await Messagerie.ReagirAsync(bastien, Julie, sondage.Id, "👍");
        Assert.Equal([Bastien], reaction.Reactions["👍"]);
        // An empty emoji removes the voter's reaction and leaves no reaction entries at all.
        Assert.Empty((await Messagerie.ReagirAsync(bastien, Julie, sondage.Id, "")).Reactions);
    }

    [Fact]
    public async Task L_auteur_modifie_et_retire_son_message_et_l_autre_ne_peut_pas()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        var message = await Messagerie.EnvoyerTexteAsync(julie, Bastien, "Rendez-vous à 9 h");

        // Editing sets Modifie. Only the author may withdraw the message; the other account gets
        // 403 with the server's text.
        var modifie = await Messagerie.ModifierTexteAsync(julie, Bastien, message.Id, "Rendez-vous à 10 h");
        Assert.Equal("Rendez-vous à 10 h", modifie.Texte);
        Assert.NotNull(modifie.Modifie);
        var refus = await Assert.ThrowsAsync<ErreurLandenia>(() => Messagerie.RetirerAsync(bastien, Julie, message.Id));
        Assert.Equal((403, "Vous ne pouvez retirer que vos messages."), (refus.Statut, refus.Message));

        // After withdrawal, the other side's conversation preview reads Message retiré instead of
        // the text.
        Assert.True((await Messagerie.RetirerAsync(julie, Bastien, message.Id)).EstRetire);
        var conversation = (await Messagerie.ConversationsAsync(bastien)).Single(c => c.Avec.Uid == Julie);
        Assert.Equal("Message retiré", conversation.ApercuTexte);
    }

    [Fact]
    public async Task Surnoms_des_deux_cotes_et_statut_avec_une_fin()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        var bastien = await TourDeTest.ApiAsync("bastien");
        // A nickname is trimmed and is visible to both sides, whichever of them set it. An empty
        // nickname clears it and leaves an empty map.
        Assert.Equal("Bast", (await Messagerie.ChangerSurnomAsync(julie, Bastien, Bastien, " Bast "))[Bastien]);
        Assert.Equal("Bast", (await Messagerie.SurnomsAsync(bastien, Julie))[Bastien]);
        Assert.Equal("Bast", (await Messagerie.SurnomsAsync(julie))[Bastien]);
        Assert.Empty(await Messagerie.ChangerSurnomAsync(bastien, Julie, Bastien, ""));

        // A status set with a duration gets an end, so the contact's displayed status includes
        // until when. Passing nulls clears the status.
        var statut = await Messagerie.ChangerStatutAsync(julie, "reunion", 2);
        Assert.Equal("reunion", statut!.Code);
        var vu = (await Messagerie.ContactsAsync(bastien)).Contacts.Single(c => c.Uid == Julie);
        Assert.StartsWith("En réunion jusqu'au ", Messagerie.StatutAffiche(vu.Statut, DateTimeOffset.UtcNow));
        Assert.Null(await Messagerie.ChangerStatutAsync(julie, null, null));
        Assert.Null((await Messagerie.ContactsAsync(julie)).Moi.Statut);
    }

    [Fact]
    public async Task Un_GIF_se_cherche_s_apercoit_et_s_envoie()
    {
        var julie = await TourDeTest.ApiAsync("julie");
        // The query is trimmed before searching, and the test server returns one match.
        var recherche = await Messagerie.ChercherGifsAsync(julie, " beaucoup ");
        var gif = Assert.Single(recherche.Resultats!);
        Assert.Equal(("g-merci", "Merci beaucoup · par Atelier Landenia · CC BY 4.0"), (gif.Id, gif.Attribution));
        Assert.NotNull(recherche.Fournisseur);

        var (octets, _, type) = await Messagerie.ApercuGifAsync(julie, gif.Id);
        // The preview bytes start with the GIF header and are typed image/gif.
        Assert.Equal(("GIF89a", "image/gif"), (Encoding.ASCII.GetString(octets, 0, 6), type));

        var message = await Messagerie.EnvoyerGifAsync(julie, Bastien, gif.Id);
        Assert.Equal(("Merci beaucoup", true), (message.Fichier!.Gif!.Titre, message.Fichier.EstImage));
    }

    [Fact]
    public async Task Un_envoi_sans_reponse_ou_en_5xx_est_incertain_mais_un_refus_reste_une_erreur()
    {
        // This local helper answers every request through repondre, the same way as the helper in
        // LandeniaApiTests.
        LandeniaApi Api(Func<HttpRequestMessage, HttpResponseMessage> repondre) =>
            new(new HttpClient(new Transport(repondre)), () => Task.FromResult<string?>("j"), () => { });
        // A 502 or a dropped connection leaves open whether the server stored the message, so
        // EnvoiIncertain is raised. A 403 is a definite refusal and stays an ErreurLandenia.
        await Assert.ThrowsAsync<EnvoiIncertain>(() => Messagerie.EnvoyerTexteAsync(Api(_ => new(HttpStatusCode.BadGateway)), Bastien, "Allô"));
        await Assert.ThrowsAsync<EnvoiIncertain>(() => Messagerie.EnvoyerFichierAsync(Api(_ => throw new HttpRequestException("coupé")), Bastien, "a.txt", [1], null));
        var refus = await Assert.ThrowsAsync<ErreurLandenia>(() => Messagerie.EnvoyerTexteAsync(Api(_ => new(HttpStatusCode.Forbidden)), Bastien, "Allô"));
        Assert.Equal(403, refus.Statut);
    }
}

public class RegleMessagerieTests
{
    /// <summary>
    /// A fixed reference instant keeps the time-window checks independent of the real clock.
    /// </summary>
    static readonly DateTimeOffset Midi = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a Message with only the fields these rules read, passed in the order the Message
    /// constructor expects, with an empty reaction list.
    /// </summary>
    static Message M(string id, string envoye, string? maj = null, string de = "moi", string texte = "Salut",
        PieceJointe? fichier = null, Sondage? sondage = null, string? retire = null) =>
        new(id, de, texte, envoye, null, maj, retire, fichier, [], sondage);

    [Fact]
    public void Fusionner_remplace_par_Id_ajoute_les_nouveaux_dans_l_ordre_d_envoi_et_CurseurSuivant_prend_le_plus_grand()
    {
        var actuels = new List<Message> { M("a", "2026-12-15T10:00:00Z"), M("b", "2026-12-15T10:05:00Z") };
        // The message a is replaced by its edited copy in place, and c is inserted by send time
        // between a and b. The input list is left unchanged. The cursor is the latest update time,
        // which here is a's edit, later than any send time.
        var fusion = Messagerie.Fusionner(actuels, [M("c", "2026-12-15T10:02:00Z"), M("a", "2026-12-15T10:00:00Z", "2026-12-15T11:00:00Z", texte: "Modifié")]);
        Assert.Equal(["a", "c", "b"], fusion.Select(m => m.Id));
        Assert.Equal("Modifié", fusion[0].Texte);
        Assert.Equal(2, actuels.Count);
        Assert.Equal("2026-12-15T11:00:00Z", Messagerie.CurseurSuivant(fusion));
        Assert.Null(Messagerie.CurseurSuivant([]));
    }

    [Fact]
    public void Texte_et_piece_jointe_refuses_avant_l_envoi()
    {
        // Text made only of whitespace is refused, and 4000 characters is the longest text
        // accepted.
        Assert.NotNull(Messagerie.VerifierTexte("  \n"));
        Assert.NotNull(Messagerie.VerifierTexte(new string('a', 4001)));
        Assert.Null(Messagerie.VerifierTexte(new string('a', 4000)));
        // A non-null return is the error message. 26,214,400 bytes is the largest file accepted,
        // while zero bytes or a blank name is refused.
        Assert.Equal("Ce fichier est vide.", Messagerie.VerifierPieceJointe("a.txt", 0));
        Assert.NotNull(Messagerie.VerifierPieceJointe("a.txt", 26_214_401));
        Assert.Null(Messagerie.VerifierPieceJointe("a.txt", 26_214_400));
        Assert.NotNull(Messagerie.VerifierPieceJointe(" ", 10));
    }

    [Fact]
    public void TailleLisible_en_octets_Ko_et_Mo_a_la_francaise()
    {
        Assert.Equal("", Messagerie.TailleLisible(null));
        Assert.Equal("512 octets", Messagerie.TailleLisible(512));
        // Units of 1024 with a comma for decimals: 1536 bytes gives 1,5 Ko, and 26,214,400 gives
        // 25 Mo with no decimal.
        Assert.Equal("1,5 Ko", Messagerie.TailleLisible(1536));
        Assert.Equal("25 Mo", Messagerie.TailleLisible(26_214_400));
    }

    /// <summary>
    /// Directory parts are removed and characters that Windows forbids become underscores. Reserved
    /// device names get a leading underscore, trailing dots and spaces are trimmed, and an empty
    /// result or null falls back to fichier.
    /// </summary>
    [Theory]
    [InlineData(@"..\..\Windows\system32\evil.exe", "evil.exe")]
    [InlineData("dossier/photo.JPG", "photo.JPG")]
    [InlineData("fac:ture?<1>.pdf", "fac_ture__1_.pdf")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("lpt1", "_lpt1")]
    [InlineData("nom. . ", "nom")]
    [InlineData("...", "fichier")]
    [InlineData(null, "fichier")]
    public void NomLocalSur_donne_un_nom_que_Windows_accepte(string? nom, string attendu) =>
        Assert.Equal(attendu, Messagerie.NomLocalSur(nom));

    [Fact]
    public void Seul_l_auteur_modifie_un_texte_dans_sa_fenetre_et_retire_dans_la_sienne()
    {
        var texte = M("t", Midi.ToString("o"));
        // The author may edit up to and including DelaiModification after sending, and may
        // withdraw up to DelaiRetrait; one second past either limit turns that action off. Another
        // user, no user or an already withdrawn message allows nothing, and a file message can
        // only be withdrawn.
        Assert.Equal((true, true), Messagerie.ActionsAuteur(texte, "moi", Midi + Messagerie.DelaiModification));
        Assert.Equal((false, true), Messagerie.ActionsAuteur(texte, "moi", Midi + Messagerie.DelaiModification + TimeSpan.FromSeconds(1)));
        Assert.Equal((false, false), Messagerie.ActionsAuteur(texte, "moi", Midi + Messagerie.DelaiRetrait + TimeSpan.FromSeconds(1)));
        Assert.Equal((false, false), Messagerie.ActionsAuteur(texte, "autre", Midi));
        Assert.Equal((false, false), Messagerie.ActionsAuteur(texte, null, Midi));
        Assert.Equal((false, false), Messagerie.ActionsAuteur(M("r", Midi.ToString("o"), retire: "x"), "moi", Midi));
        var fichier = M("f", Midi.ToString("o"), fichier: new PieceJointe("p", "a.png", "image/png", 3, null, null, null));
        Assert.Equal((false, true), Messagerie.ActionsAuteur(fichier, "moi", Midi));
    }

    [Fact]
    public void StatutAffiche_avec_sa_fin_et_rien_quand_il_est_passe()
    {
        Assert.Null(Messagerie.StatutAffiche(null, Midi));
        // An empty label falls back to a text derived from the code, so occupe gives Occupé. A
        // status whose end is before now shows nothing. A future end adds jusqu'au and the short
        // date from Dates.Courte.
        Assert.Equal("Absent", Messagerie.StatutAffiche(new("absent", "Absent", null), Midi));
        Assert.Equal("Occupé", Messagerie.StatutAffiche(new("occupe", "", null), Midi));
        Assert.Null(Messagerie.StatutAffiche(new("absent", "Absent", "2026-12-15T11:59:00Z"), Midi));
        Assert.Equal("Absent jusqu'au " + Dates.Courte("2026-12-15T14:00:00Z"),
            Messagerie.StatutAffiche(new("absent", "Absent", "2026-12-15T14:00:00Z"), Midi));
    }

    [Fact]
    public void CadenceEcriture_laisse_partir_un_signal_par_intervalle_et_jamais_pour_un_brouillon_vide()
    {
        // FakeTimeProvider lets the test place the clock exactly on the edge of Intervalle.
        var horloge = new FakeTimeProvider(Midi);
        var cadence = new CadenceEcriture(horloge);
        // A blank draft never passes and does not start the interval, so the next non-blank draft
        // passes at once.
        Assert.False(cadence.Autoriser(" "));
        Assert.True(cadence.Autoriser("B"));
        // One millisecond short of Intervalle still blocks, and reaching it exactly lets the next
        // signal through.
        horloge.Advance(CadenceEcriture.Intervalle - TimeSpan.FromMilliseconds(1));
        Assert.False(cadence.Autoriser("Bo"));
        horloge.Advance(TimeSpan.FromMilliseconds(1));
        Assert.True(cadence.Autoriser("Bon"));
    }
}
