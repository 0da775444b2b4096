/*
 * Checks the privacy scrubber and the technical sheet text. Confidentialite.NettoyerTexte replaces
 * Windows, UNC and Unix paths, e-mail addresses, SID-like identifiers and given names or account
 * names with bracketed placeholders. FicheTechnique.LigneErreur formats one event-log line with
 * its repeat count, and EnTexte assembles the sheet and truncates it to a requested length. Each
 * test is independent and uses only static helpers or a fresh FicheTechnique.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class FicheEtConfidentialiteTests
{
    [Fact]
    public void NettoyerTexte_masque_chemins_courriels_SID_et_noms()
    {
        Assert.Equal("Erreur dans [chemin]", Confidentialite.NettoyerTexte(@"Erreur dans C:\Users\Julie\Documents\rapport.docx"));
        Assert.Equal("Copie [chemin] ratée", Confidentialite.NettoyerTexte(@"Copie \\SERVEUR\partage\a.txt ratée"));
        Assert.Equal("Voir [chemin] puis", Confidentialite.NettoyerTexte("Voir /home/julie/x puis"));
        // The extra arguments are names to hide, and the machine-style name passed last becomes
        // [compte]. The run of spaces before the parenthesis comes out as a single space.
        Assert.Equal("Écrire à [courriel] ([identifiant]) depuis [compte]",
            Confidentialite.NettoyerTexte("Écrire à julie.b@exemple.ca   (S-1-5-21-1-2) depuis PC-JULIE", "Julie", "PC-JULIE"));
        // A null input yields an empty string rather than an exception.
        Assert.Equal("", Confidentialite.NettoyerTexte(null!));
        // Les noms de moins de 3 caractères ne sont pas masqués.
        Assert.Equal("Al est là", Confidentialite.NettoyerTexte("Al est là", "Al"));
    }

    [Fact]
    public void LigneErreur_garde_une_source_propre_et_compte_les_repetitions()
    {
        var heure = new DateTime(2026, 12, 15, 14, 3, 0);
        Assert.Equal("14:03 Disk (code 7) [×3]", FicheTechnique.LigneErreur("Disk", 7, heure, 3));
        // A source containing angle brackets or a path is replaced by Source inconnue. A count of
        // 1 adds no [×n] suffix.
        Assert.Equal("14:03 Source inconnue (code 1)", FicheTechnique.LigneErreur("Serv<ice>", 1, heure, 1));
        Assert.Equal("14:03 Source inconnue (code 2)", FicheTechnique.LigneErreur(@"C:\Programmes\x.exe", 2, heure, 1));
    }

    [Fact]
    public void EnTexte_liste_ce_qui_est_lu_et_coupe_a_la_longueur_voulue()
    {
        var fiche = new FicheTechnique();
        fiche.Disques.Add("C: 100 Go libres sur 500 Go (20 %)");
        fiche.Erreurs.Add("14:03 Disk (code 7)");
        // Line endings are normalized so the expected text compares on any platform. The header
        // count shows 0 even though one error line was added, so that count is not derived from
        // the Erreurs list.
        var texte = fiche.EnTexte().ReplaceLineEndings("\n");
        Assert.Equal(
            "── Fiche technique (programme Landenia) ──\n" +
            $"Ordinateur : {Environment.MachineName}\n" +
            "Disque C: 100 Go libres sur 500 Go (20 %)\n" +
            "Erreurs de Windows (24 h) : 0\n" +
            "• 14:03 Disk (code 7)", texte);
        // With a 20-character limit the result is exactly 20 characters and ends with an ellipsis,
        // so the ellipsis counts inside the limit.
        var court = fiche.EnTexte(20);
        Assert.Equal(20, court.Length);
        Assert.EndsWith("…", court);
    }
}
