using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

using Windows.Graphics;
using Landenia.Services;
using Landenia.Views;

namespace Landenia;

/// <summary>
/// La fenêtre principale. Barre de titre coulée dans le client, menu à
/// gauche, écran de connexion tant qu'il n'y a pas de compte.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly App app = App.Courant;

    // La connexion prend le temps de passer par le navigateur : un
    // spinner et un fil annulable pendant ce temps, pas un bouton muet.
    private CancellationTokenSource? connexionEnCours;

    public MainWindow()
    {
        this.InitializeComponent();

        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(BarreTitre);

        var fenetre = this.AppWindow;
        string chemin = Path.Combine(AppContext.BaseDirectory, "Assets", "landenia.ico");
        fenetre.SetIcon(chemin);

        fenetre.Resize(new SizeInt32(1150, 780));

        // Change may be raised off the UI thread, so the window is only updated through its own
        // dispatcher queue.
        this.app.Connexion.Change += () =>
            this.DispatcherQueue.TryEnqueue(this.Afficher);

        this.Afficher();
    }

    private void Afficher()
    {
        bool pret = this.app.Connexion.EstConnecte;
        EcranConnexion.Visibility = pret ? Visibility.Collapsed : Visibility.Visible;
        Navigation.Visibility = pret ? Visibility.Visible : Visibility.Collapsed;

        // Only an empty frame goes to the home page, so a repeated Change while signed in leaves
        // the current page alone.
        if (pret && Contenu.Content is null)
        {
            this.Naviguer("accueil");
        }

        if (!pret)
        {
            // Plus de compte : ce que le client tenait de l'ancien ne
            // doit pas rester affiché.
            this.app.Moi = null;
            // Emptying the frame also means the next sign-in lands on the home page again.
            Contenu.Content = null;
        }
    }

    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["accueil"] = typeof(AccueilPage),
        ["aide"] = typeof(AidePage),
        ["assistance"] = typeof(AssistancePage),
        ["diagnostic"] = typeof(DiagnosticPage),
        ["messages"] = typeof(MessageriePage),
        ["billets"] = typeof(BilletsPage),
        ["rendezvous"] = typeof(RendezVousPage),
        ["factures"] = typeof(FacturesPage),
        ["compte"] = typeof(ComptePage),
    };

    public void Naviguer(string page, object? parametre = null)
    {
        // An unknown key is ignored and the current page stays.
        if (!Pages.TryGetValue(page, out var type))
        {
            return;
        }

        // La sélection revient d'elle-même dans le handler ; un cran de
        // garde évite l'aller-retour de navigation qui n'en est pas un.
        var entrees = Navigation.MenuItems.Concat(Navigation.FooterMenuItems)
            .OfType<NavigationViewItem>();
        var entree = entrees.FirstOrDefault(i => (string?)i.Tag == page);

        // Setting SelectedItem raises SelectionChanged at once; without the flag the handler would
        // call Naviguer a second time.
        enNavigation = true;
        Navigation.SelectedItem = entree;
        enNavigation = false;

        Contenu.Navigate(type, parametre, new SuppressNavigationTransitionInfo());
    }

    private bool enNavigation;

    // Badge des messages non lus sur l'entrée du menu.
    public void MettrePastille(int total)
    {
        // Zero or a negative total hides the badge instead of showing it empty.
        PastilleMessages.Value = total;
        PastilleMessages.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (enNavigation)
        {
            return;
        }

        // Items without a string Tag are ignored.
        if (args.SelectedItem is NavigationViewItem { Tag: string page })
        {
            this.Naviguer(page);
        }
    }

    private async void SeConnecter_Click(object sender, RoutedEventArgs e)
    {
        ErreurConnexion.IsOpen = false;

        // The button is disabled while waiting, so only one attempt runs at a time and Annuler
        // cancels that one.
        this.connexionEnCours = new CancellationTokenSource();
        this.EnAttente(true);
        try
        {
            await this.app.Connexion.SeConnecterAsync(this.connexionEnCours.Token);
            this.app.MontrerFenetre();
        }
        catch (OperationCanceledException) when (this.connexionEnCours.IsCancellationRequested)
        {
            // Annulé par le client : il sait déjà.
        }
        catch (OperationCanceledException)
        {
            // This cancellation did not come from the Annuler token, so it is reported as a
            // timeout. The filtered catch above must stay first.
            this.MontrerErreur("La connexion a pris trop de temps. Réessayez.");
        }
        catch (ErreurLandenia ex)
        {
            this.MontrerErreur(ex.Message);
        }
        catch (Exception)
        {
            this.MontrerErreur("La connexion n'a pas abouti. Réessayez.");
        }
        finally
        {
            // Runs after every outcome, including a cancellation, so the button is always usable
            // again.
            this.EnAttente(false);
        }
    }

    private void AnnulerConnexion_Click(object sender, RoutedEventArgs e)
    {
        this.connexionEnCours?.Cancel();
    }

    private void EnAttente(bool oui)
    {
        BoutonConnexion.IsEnabled = !oui;
        AttenteConnexion.IsActive = oui;
        AttenteConnexion.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        TexteConnexion.Text = oui ? "Connexion dans le navigateur…" : "Se connecter";
        AnnulerConnexion.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MontrerErreur(string message)
    {
        ErreurConnexion.Message = message;
        ErreurConnexion.IsOpen = true;
    }
}
