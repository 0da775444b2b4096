using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>Les billets que l'utilisateur a envoyés à Selbemex, et ses réponses.</summary>
public sealed partial class BilletsPage : Page
{
    private readonly App app = App.Courant;
    private List<Billet> billets = [];

    public BilletsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Unsubscribed in OnNavigatedFrom so a page that is no longer shown stops reloading.
        app.Veilleur.BilletsChanges += Rafraichir;

        // On peut indiquer le billet à montrer : un nouveau, ou celui qu'on
        // rouvre depuis une notification.
        var choisir = e.Parameter switch
        {
            string id => id,
            OuvrirBillet ouvrir => ouvrir.Id,
            _ => null
        };
        await ChargerAsync(choisir);

        // Only a string parameter means a request was just sent. Reopening from a notification
        // shows no notice.
        if (e.Parameter is string)
            MontrerMessage(InfoBarSeverity.Success,
                "Demande envoyée. Selbemex est prévenu et vous répondra ici.");
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) =>
        app.Veilleur.BilletsChanges -= Rafraichir;

    // Un changement sur un billet : on recharge la liste.
    private void Rafraichir() =>
        DispatcherQueue.TryEnqueue(async () => await ChargerAsync(null));

    private async Task ChargerAsync(string? choisir = null)
    {
        Chargement.IsActive = true;
        Chargement.Visibility = Visibility.Visible;
        // Take the current selection before ItemsSource is replaced, because replacing the list
        // loses the selection and a refresh should stay on the same request.
        choisir ??= Liste.SelectedItem is Billet selectionne ? selectionne.Id : null;
        try
        {
            billets = await Billets.MesBilletsAsync(app.Api);
            Liste.ItemsSource = billets;
            Vide.Visibility = billets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // An unknown or null id falls back to the first request. An empty list selects
            // nothing, which hides the detail pane.
            Liste.SelectedItem = billets.FirstOrDefault(b => b.Id == choisir)
                                 ?? billets.FirstOrDefault();
        }
        catch (ErreurLandenia erreur)
        {
            MontrerMessage(InfoBarSeverity.Error, erreur.Message);
        }
        finally
        {
            Chargement.IsActive = false;
            Chargement.Visibility = Visibility.Collapsed;
        }
    }

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Liste.SelectedItem is not Billet billet)
        {
            Detail.Visibility = Visibility.Collapsed;
            return;
        }

        Detail.Visibility = Visibility.Visible;
        DetailTitre.Text = billet.Titre;
        // Optional parts add their own separator, e.g. two photos append " · 2 image(s)
        // jointe(s)".
        DetailInfo.Text = billet.SousTitre
                          + (string.IsNullOrWhiteSpace(billet.Appareil) ? "" : " · " + billet.Appareil)
                          + (billet.Photos > 0 ? $" · {billet.Photos} image(s) jointe(s)" : "");
        DetailDescription.Text = billet.Description;

        Fil.ItemsSource = billet.Fil;

        // Le texte d'attente ne s'affiche que tant que le billet est ouvert
        // et qu'il n'y a pas encore de réponse.
        AttenteReponse.Visibility = billet.Fil.Any(l => l.DeSelbemex) || billet.Ferme
            ? Visibility.Collapsed : Visibility.Visible;
        Reponse.PlaceholderText = billet.Ferme
            ? "Ce billet est fermé. Écrire le rouvre."
            : "Écrire à Selbemex au sujet de ce billet";

        // On descend jusqu'au dernier message, comme dans un chat.
        DispatcherQueue.TryEnqueue(() =>
            DefilementFil.ChangeView(null, DefilementFil.ScrollableHeight, null));
    }

    private async void Repondre_Click(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Billet billet) return;
        var texte = Reponse.Text.Trim();
        // Whitespace-only replies are ignored.
        if (texte.Length == 0) return;

        // Disabled while sending to avoid a double send. The finally re-enables it even after an
        // error.
        BoutonRepondre.IsEnabled = false;
        try
        {
            await Billets.RepondreAsync(app.Api, billet.Id, texte);
            // Cleared only after a successful send, so a failed send keeps the draft.
            Reponse.Text = "";
            await ChargerAsync(billet.Id);
        }
        catch (ErreurLandenia erreur)
        {
            MontrerMessage(InfoBarSeverity.Error, erreur.Message);
        }
        finally
        {
            BoutonRepondre.IsEnabled = true;
        }
    }

    private async void Actualiser_Click(object sender, RoutedEventArgs e) =>
        await ChargerAsync();

    private void Aide_Click(object sender, RoutedEventArgs e) =>
        app.Fenetre?.Naviguer("aide");

    private void MontrerMessage(InfoBarSeverity gravite, string texte)
    {
        Message.Severity = gravite;
        Message.Message = texte;
        Message.IsOpen = true;
    }
}
