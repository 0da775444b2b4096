using System;
using System.Threading;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Landenia.Services;

namespace Landenia.Views;

/// <param name="Texte">Le bilan déjà mis en forme.</param>
public sealed record DiagnosticAJoindre(string Texte);

/// <summary>
/// Le diagnostic rapide : on lance, et Landenia dit où ça se passe, d'un coup
/// d'oeil.
///
/// Le dernier bilan n'est pas rangé dans la page : il est gardé à part, et on
/// le retrouve quand on revient.
/// </summary>
public sealed partial class DiagnosticPage : Page
{
    private readonly App app = App.Courant;
    /// <summary>
    /// This is static so the last finished report outlives the page. Coming back shows it again
    /// through Loaded, and every DiagnosticPage shares it.
    /// </summary>
    private static DiagnosticResultat? dernier;
    /// <summary>
    /// This is non-null only while a run is in progress. Lancer_Click and Joindre_Click use it as
    /// the busy flag.
    /// </summary>
    private CancellationTokenSource? annulation;

    public DiagnosticPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (dernier is not null)
            {
                Montrer(dernier);
            }
        };
        // Quitter la page, c'est ne plus vouloir du résultat : on l'annule.
        Unloaded += (_, _) => annulation?.Cancel();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once, so a second click cannot cancel again.
        BoutonAnnuler.IsEnabled = false;
        annulation?.Cancel();
    }

    /// <summary>
    /// Le diagnostic rapide. On peut l'arrêter, et Landenia le dit. Un bilan
    /// interrompu ne montre rien, surtout pas un bilan plus pauvre que le
    /// dernier qu'on avait.
    /// </summary>
    private async void Lancer_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a run is ignored, and the current run keeps its token.
        if (annulation is not null)
        {
            return;
        }
        Message.IsOpen = false;

        using CancellationTokenSource source = new();
        annulation = source;
        CancellationToken jeton = source.Token;
        EnAttente(true);
        try
        {
            DiagnosticResultat r = await DiagnosticRapide.ExecuterAsync(jeton);
            // The check may finish without ever looking at the token. A cancel requested in the
            // meantime still throws the result away, so an interrupted report never replaces
            // dernier or what is shown.
            if (jeton.IsCancellationRequested)
            {
                throw new OperationCanceledException(jeton);
            }
            dernier = r;
            Montrer(r);
        }
        catch (OperationCanceledException)
        {
            MontrerMessage(InfoBarSeverity.Informational,
                "Vérification annulée. Le dernier bilan terminé, s'il y en a un, reste affiché.");
        }
        catch (DiagnosticDejaEnCoursException)
        {
            MontrerMessage(InfoBarSeverity.Informational,
                "Un diagnostic est déjà en cours. Patientez un instant.");
        }
        catch (Exception)
        {
            MontrerMessage(InfoBarSeverity.Error,
                "Le diagnostic n'a pas fonctionné. Réessayez.");
        }
        finally
        {
            // It is cleared on every outcome so that a new run and joining the report are allowed
            // again. The using disposes the source once the method ends.
            annulation = null;
            EnAttente(false);
        }
    }

    /// <summary>Affiche le bilan : la synthèse d'abord, puis le détail.</summary>
    private void Montrer(DiagnosticResultat r)
    {
        // Cards are rebuilt from scratch, so an older report's cards never mix with the new ones.
        ListeCartes.Children.Clear();
        foreach (DiagnosticElement el in r.Elements)
        {
            ListeCartes.Children.Add(Carte(el));
        }
        PastilleGlobale.Fill = Pinceau(r.Global);
        // Any level other than Vert, Orange or Rouge is read as a partial check. Partiel only adds
        // a note to the three known levels.
        ResumeTexte.Text = r.Global switch
        {
            NiveauDiagnostic.Vert => r.Partiel
                ? "Diagnostic partiel : aucun problème trouvé, mais tout n'a pas pu être vérifié"
                : "Tout va bien",
            NiveauDiagnostic.Orange => "Quelques points à surveiller" +
                                       (r.Partiel ? " (diagnostic partiel)" : ""),
            NiveauDiagnostic.Rouge => "Un problème demande de l'aide" +
                                      (r.Partiel ? " (diagnostic partiel)" : ""),
            _ => "Diagnostic partiel : le diagnostic n'a pas pu tout vérifier"
        };
        // The day goes through Dates.Jour as a round-trip UTC string. The hour is taken from
        // r.Date as stored, so 14:05 reads "14 h 05".
        ResumeDate.Text = "Fait le " + Dates.Jour(r.Date.ToUniversalTime().ToString("o")) +
                          " à " + r.Date.ToString("HH 'h' mm");
        Resume.Visibility = Visibility.Visible;
        ZoneAide.Visibility = Visibility.Visible;
        TexteLancer.Text = "Relancer le diagnostic";
    }

    private static Border Carte(DiagnosticElement el)
    {
        var titre = new TextBlock
        {
            Text = el.Titre,
            FontWeight = FontWeights.SemiBold
        };
        var detail = new TextBlock
        {
            Text = el.Detail,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)App.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var pastille = new Ellipse
        {
            Width = 16,
            Height = 16,
            Fill = Pinceau(el.Niveau),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0)
        };
        var gauche = new StackPanel { Spacing = 2 };
        gauche.Children.Add(titre);
        gauche.Children.Add(detail);
        var ligne = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14
        };
        ligne.Children.Add(pastille);
        ligne.Children.Add(gauche);
        return new Border
        {
            Background = (Brush)App.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Brush)App.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18),
            Child = ligne
        };
    }

    private static SolidColorBrush Pinceau(NiveauDiagnostic n) => n switch
    {
        NiveauDiagnostic.Vert => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 160, 67)),
        NiveauDiagnostic.Orange => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 150, 20)),
        NiveauDiagnostic.Rouge => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 210, 50, 45)),
        _ => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 140))
    };

    /// <summary>
    /// Le dernier bilan s'en va vers l'aide, pour être joint à une demande.
    /// </summary>
    private void Joindre_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to send before a first finished report, and nothing is sent while a run
        // is in progress.
        if (dernier is null || annulation is not null)
        {
            return;
        }
        // If Fenetre is null, the click does nothing. The help page receives the report already
        // turned into text.
        app.Fenetre?.Naviguer("aide", new DiagnosticAJoindre(dernier.VersTexte()));
    }

    private void EnAttente(bool oui)
    {
        BoutonLancer.IsEnabled = !oui;
        BoutonJoindre.IsEnabled = !oui;
        BoutonAnnuler.IsEnabled = oui;
        BoutonAnnuler.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        Attente.IsActive = oui;
        Attente.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        Progression.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        // After a cancelled first run, the label goes back to "Lancer" because no report was kept.
        if (oui)
        {
            TexteLancer.Text = "Vérification en cours…";
        }
        else if (dernier is null)
        {
            TexteLancer.Text = "Lancer le diagnostic";
        }
        else
        {
            TexteLancer.Text = "Relancer le diagnostic";
        }
    }

    private void MontrerMessage(InfoBarSeverity gravite, string texte)
    {
        Message.Severity = gravite;
        Message.Message = texte;
        Message.IsOpen = true;
    }
}
