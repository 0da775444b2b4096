/*
 * Checks the pure rules of DiagnosticRapide, which rate each health check as Vert, Orange, Rouge
 * or Inconnu and then combine the ratings. The thresholds for free space, update age and startup
 * programs are tested at their exact edges. The other tests cover the overall level, antivirus
 * state, startup-list summaries, date parsing and the text report of a DiagnosticResultat. No test
 * reads the machine.
 */
using Landenia.Services;
using Xunit;
using N = Landenia.Services.NiveauDiagnostic;

namespace Landenia.Tests;

public class RegleDiagnosticTests
{
    /// <summary>
    /// Free space below 5 % is red, from 5 to under 15 is orange, and 15 or more is green, so each
    /// boundary value gets the better level.
    /// </summary>
    [Theory]
    [InlineData(4.9, N.Rouge)] [InlineData(5, N.Orange)] [InlineData(14.99, N.Orange)] [InlineData(15, N.Vert)]
    public void Espace_libre(double pourcent, N attendu) => Assert.Equal(attendu, DiagnosticRapide.ClasserEspaceLibre(pourcent));

    /// <summary>
    /// Up to 45 days is green, above 45 up to 120 is orange, and above 120 is red.
    /// </summary>
    [Theory]
    [InlineData(45, N.Vert)] [InlineData(45.5, N.Orange)] [InlineData(120, N.Orange)] [InlineData(120.1, N.Rouge)]
    public void Anciennete_des_mises_a_jour(double jours, N attendu) => Assert.Equal(attendu, DiagnosticRapide.ClasserAnciennete(jours));

    /// <summary>
    /// Up to 10 startup programs is green, 11 to 20 is orange, and 21 or more is red.
    /// </summary>
    [Theory]
    [InlineData(10, N.Vert)] [InlineData(11, N.Orange)] [InlineData(20, N.Orange)] [InlineData(21, N.Rouge)]
    public void Programmes_au_demarrage(int nombre, N attendu) => Assert.Equal(attendu, DiagnosticRapide.ClasserDemarrage(nombre));

    [Fact]
    public void Le_global_est_le_pire_des_controles_verifies()
    {
        // Inconnu is ignored and the worst remaining level wins. Inconnu is the result only when
        // nothing else is present.
        Assert.Equal(N.Rouge, DiagnosticRapide.CalculerGlobal([N.Vert, N.Rouge, N.Inconnu, N.Orange]));
        Assert.Equal(N.Vert, DiagnosticRapide.CalculerGlobal([N.Inconnu, N.Vert]));
        Assert.Equal(N.Inconnu, DiagnosticRapide.CalculerGlobal([N.Inconnu]));
    }

    [Fact]
    public void ProductState_donne_actif_et_a_jour()
    {
        // The expected pairs are (active, up to date) for each given ProductState value.
        Assert.Equal((true, false), DiagnosticRapide.DecoderProductState(0x1010));
        Assert.Equal((true, true), DiagnosticRapide.DecoderProductState(0x61100));
        Assert.Equal((false, true), DiagnosticRapide.DecoderProductState(0x60100));
    }

    [Fact]
    public void Antivirus_le_meilleur_produit_l_emporte_et_rien_lu_n_est_pas_aucun_antivirus()
    {
        // One active, current product among several gives green, but a nonzero second argument
        // flags the result as partial. An active but outdated product gives red. No products gives
        // orange when the second argument is 0 and Inconnu when it is 2, so unread data is not
        // treated as having no antivirus.
        var bon = DiagnosticRapide.ResumerAntivirus([(false, false), (true, true)], 1);
        Assert.Equal((N.Vert, true), (bon.Niveau, bon.Partiel));
        Assert.Equal(N.Rouge, DiagnosticRapide.ResumerAntivirus([(true, false)], 0).Niveau);
        Assert.Equal(N.Orange, DiagnosticRapide.ResumerAntivirus([], 0).Niveau);
        Assert.Equal(N.Inconnu, DiagnosticRapide.ResumerAntivirus([], 2).Niveau);
    }

    [Fact]
    public void Demarrage_une_liste_illisible_n_est_pas_une_liste_vide()
    {
        // The flag means part of the list could not be read. Zero programs with the flag gives
        // Inconnu, not an empty list, and 12 programs with it gives orange, marked partial, with a
        // detail that says so.
        Assert.Equal(N.Inconnu, DiagnosticRapide.ResumerDemarrage(0, true).Niveau);
        var vide = DiagnosticRapide.ResumerDemarrage(0, false);
        Assert.Equal((N.Vert, "Aucun programme ne se lance au démarrage de Windows."), (vide.Niveau, vide.Detail));
        var partielle = DiagnosticRapide.ResumerDemarrage(12, true);
        Assert.Equal((N.Orange, true), (partielle.Niveau, partielle.Partiel));
        Assert.Contains("Une partie de la liste n'a pas pu être lue.", partielle.Detail);
    }

    [Fact]
    public void Une_date_n_est_retenue_que_si_elle_est_credible()
    {
        // Dates too far back or in the future are rejected, and so is text that is not a date.
        Assert.Equal(new DateTime(2024, 3, 15), DiagnosticRapide.AnalyserDate("2024-03-15"));
        Assert.Null(DiagnosticRapide.AnalyserDate("1999-01-01"));
        Assert.Null(DiagnosticRapide.AnalyserDate(DateTime.Now.AddDays(5).ToString("yyyy-MM-dd")));
        Assert.Null(DiagnosticRapide.AnalyserDate("pas une date"));
        // Le journal des correctifs écrit le mois en premier, même sur un poste en français.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under a French culture, a month-first date is still read month-first. The finally block
        // restores the culture so that other tests are unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new("fr-FR");
        try { Assert.Equal(new DateTime(2024, 3, 12), DiagnosticRapide.AnalyserDate("3/12/2024")); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void VersTexte_donne_le_global_le_partiel_et_chaque_controle()
    {
        var resultat = new DiagnosticResultat
        {
            Date = new DateTime(2026, 12, 15, 14, 5, 0),
            Global = N.Orange,
            Elements =
            [
                new() { Titre = "Disques", Niveau = N.Orange, Detail = "Il commence à manquer de place." },
                new() { Titre = "Antivirus", Niveau = N.Inconnu, Detail = "Non lu." },
            ],
        };
        // The header uses day/month/year. Any Inconnu element adds the partial line, and the
        // levels are written Non vérifié for Inconnu and À surveiller for Orange.
        Assert.Equal(
            "Diagnostic rapide Landenia - 15/12/2026 14:05\n" +
            "Résultat global : À surveiller\n" +
            "Diagnostic partiel : un contrôle n'a pas pu être fait en entier.\n" +
            "- Disques : À surveiller - Il commence à manquer de place.\n" +
            "- Antivirus : Non vérifié - Non lu.",
            resultat.VersTexte().ReplaceLineEndings("\n"));
    }
}
