/*
 * Tests SortieLimitee, which gathers output from two numbered streams into lines under a byte cap.
 * Ajouter receives chunks that may split a line, Terminer flushes the unfinished last line, and
 * Texte returns the result, which ends with Marque once the cap is reached.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class SortieLimiteeTests
{
    [Fact]
    public void Les_lignes_des_flux_sont_recombinees_et_les_fins_CRLF_retirees()
    {
        var sortie = new SortieLimitee(1000);
        // The complete line from stream 2 comes out first, because the line from stream 1 is only
        // finished by its later chunk. CRLF endings become LF.
        sortie.Ajouter(1, "premi");
        sortie.Ajouter(2, "erreur\r\n");
        sortie.Ajouter(1, "ère\r\nfin sans saut");
        sortie.Terminer();
        Assert.Equal("erreur\npremière\nfin sans saut", sortie.Texte());
    }

    [Fact]
    public void Au_dela_du_plafond_la_sortie_porte_la_marque_et_ne_depasse_pas_le_plafond()
    {
        var sortie = new SortieLimitee(40);
        // Twenty lines far exceed 40 bytes. The kept text starts with the first lines, ends with a
        // newline and Marque, and stays within the cap counted in UTF-8 bytes.
        for (int i = 0; i < 20; i++) sortie.Ajouter(1, $"ligne {i}\n");
        var texte = sortie.Texte();
        Assert.EndsWith("\n" + SortieLimitee.Marque, texte);
        Assert.StartsWith("ligne 0\nligne 1\n", texte);
        Assert.True(System.Text.Encoding.UTF8.GetByteCount(texte) <= 40);
    }

    [Fact]
    public void Un_caractere_multioctet_n_est_jamais_coupe()
    {
        // 11 octets pour la marque : il reste 4 octets, « aé » en prend 3 et « é » suivant n'entre plus.
        var sortie = new SortieLimitee(15);
        sortie.Ajouter(1, "aéééé");
        sortie.Terminer();
        Assert.Equal("aé\n" + SortieLimitee.Marque, sortie.Texte());
    }
}
