using Microsoft.UI.Xaml.Controls;
using Landenia.Services;

namespace Landenia.Views;

public sealed partial class PriseRendezVousDialog : ContentDialog
{
    private readonly LandeniaApi api;
    private bool chargement;
    private bool envoi;

    public RendezVous? RendezVousCree { get; private set; }
    public bool EnvoiIncertain { get; private set; }

    public PriseRendezVousDialog(LandeniaApi api)
    {
        this.api = api;
        InitializeComponent();
    }

    private async void Formulaire_Ouvert(ContentDialog sender, ContentDialogOpenedEventArgs e)
    {
        await ChargerAsync();
    }

    private void Formulaire_Fermeture(ContentDialog sender, ContentDialogClosingEventArgs e)
    {
        // Closing during a send is refused so the outcome isn't lost.
        if (envoi) e.Cancel = true;
    }

    private async void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ChargerAsync sets Types' items and selection, which raises this event. The chargement
        // check stops that from starting a second load.
        if (!chargement && !envoi && Types.SelectedItem is TypeRendezVous type)
            await ChargerAsync(type.Id);
    }

    private async void Actualiser_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        string? type = (Types.SelectedItem as TypeRendezVous)?.Id;
        await ChargerAsync(type);
    }

    private async Task ChargerAsync(string? type = null)
    {
        if (chargement || envoi) return;
        chargement = true;
        AfficherType();

        // The chosen day is read before the list is cleared so a reload can reselect it if it is
        // still offered.
        DateOnly? jourActuel = (Jours.SelectedItem as JourRendezVous)?.Date;
        Jours.ItemsSource = null;
        Heures.ItemsSource = null;
        ActualiserCommandes();
        Message.IsOpen = false;
        try
        {
            DisponibilitesRendezVous dispo = await RendezVousClient.DisponibilitesAsync(api, type);

            Types.ItemsSource = dispo.Types;
            Types.SelectedItem = dispo.Types.FirstOrDefault(t => t.Id == dispo.Type);
            AfficherType();

            // Days with no free slot are dropped, so an empty list means nothing is bookable.
            List<JourRendezVous> jours = dispo.Jours.Where(j => j.Creneaux.Count > 0).ToList();
            Jours.ItemsSource = jours;
            Jours.SelectedItem = jours.FirstOrDefault(j => j.Date == jourActuel) ?? jours.FirstOrDefault();

            if (Types.SelectedItem is null)
                MontrerMessage(InfoBarSeverity.Informational, "Aucun type de rendez-vous n’est disponible.");
            else if (jours.Count == 0)
                MontrerMessage(InfoBarSeverity.Informational, "Aucune heure disponible pour ce type de rendez-vous dans les 21 prochains jours.");
        }
        catch (ErreurLandenia ex)
        {
            MontrerMessage(InfoBarSeverity.Error, ex.Message);
        }
        finally
        {
            chargement = false;
            ActualiserCommandes();
        }
    }

    private void AfficherType()
    {
        TypeRendezVous? type = Types.SelectedItem as TypeRendezVous;
        DescriptionType.Text = type?.Description ?? "";
        DescriptionType.Visibility = string.IsNullOrWhiteSpace(DescriptionType.Text)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        Adresse.Visibility = type?.AvecAdresse == true
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private void Jour_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Heures.ItemsSource = (Jours.SelectedItem as JourRendezVous)?.Creneaux;
        // The hour is cleared on every day change so an hour picked for another day is never sent.
        Heures.SelectedItem = null;
        ActualiserCommandes();
    }

    private void Heure_SelectionChanged(object sender, SelectionChangedEventArgs e) => ActualiserCommandes();

    private void Coordonnees_Changees(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        => ActualiserCommandes();

    private bool PeutEnvoyer
        => !chargement && !envoi && !EnvoiIncertain
        && Jours.SelectedItem is JourRendezVous
        && Heures.SelectedItem is string
        && Types.SelectedItem is TypeRendezVous type
        && !string.IsNullOrWhiteSpace(Telephone.Text)
        && (!type.AvecAdresse || !string.IsNullOrWhiteSpace(Adresse.Text));

    private async void Envoyer_Click(ContentDialog sender, ContentDialogButtonClickEventArgs e)
    {
        e.Cancel = true;
        if (!PeutEnvoyer
            || Types.SelectedItem is not TypeRendezVous type
            || Jours.SelectedItem is not JourRendezVous jour
            || Heures.SelectedItem is not string heure)
            return;

        // The deferral holds the dialog's close decision until the request ends. It is completed
        // in finally so the dialog never hangs.
        ContentDialogButtonClickDeferral remise = e.GetDeferral();
        bool creneauOccupe = false;
        envoi = true;
        ActualiserCommandes();
        Message.IsOpen = false;
        try
        {
            RendezVousCree = await RendezVousClient.PrendreAsync(
                api,
                type,
                jour.Date,
                heure,
                Telephone.Text,
                Adresse.Text,
                Note.Text);
            e.Cancel = false;
        }
        catch (ErreurLandenia ex)
        {
            creneauOccupe = ex.Statut == 409;
            // With no status or a 5xx, the server may have recorded the booking. EnvoiIncertain
            // stays set for the dialog's lifetime, which disables sending and the fields so a
            // duplicate can't be made.
            EnvoiIncertain = ex.Statut is null or >= 500;
            if (EnvoiIncertain)
                MontrerMessage(InfoBarSeverity.Warning, "Impossible de confirmer l’envoi. Fermez ce formulaire et vérifiez vos rendez-vous.");
            else if (!creneauOccupe)
                MontrerMessage(InfoBarSeverity.Error, ex.Message);
        }
        finally
        {
            envoi = false;
            ActualiserCommandes();
            remise.Complete();
        }

        // The reload runs only after envoi is reset, because ChargerAsync returns at once while
        // envoi is true.
        if (creneauOccupe)
        {
            await ChargerAsync(type.Id);
            // An error from the reload is kept rather than replaced by the slot warning.
            if (Message.Severity != InfoBarSeverity.Error || !Message.IsOpen)
                MontrerMessage(InfoBarSeverity.Warning, "Ce moment n’est plus libre. Choisissez-en un autre.");
        }
    }

    private void ActualiserCommandes()
    {
        bool libre = !chargement && !envoi && !EnvoiIncertain;
        Types.IsEnabled = Actualiser.IsEnabled = libre;
        Jours.IsEnabled = libre && Jours.ItemsSource is List<JourRendezVous> jours && jours.Count > 0;
        Heures.IsEnabled = libre && Jours.SelectedItem is not null;
        // Contact fields stay editable while slots load; they lock only during a send or after an
        // uncertain one.
        Telephone.IsEnabled = Adresse.IsEnabled = Note.IsEnabled = !envoi && !EnvoiIncertain;
        Attente.IsActive = chargement || envoi;
        Attente.Visibility = Attente.IsActive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        IsPrimaryButtonEnabled = PeutEnvoyer;
    }

    private void MontrerMessage(InfoBarSeverity gravite, string texte)
    {
        Message.Severity = gravite;
        Message.Message = texte;
        Message.IsOpen = true;
    }
}
