using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>Demandes et réponses de rendez-vous.</summary>
public sealed partial class RendezVousPage : Page
{
	private readonly LandeniaApi api = App.Courant.Api;
	private List<RendezVous> rendezVous = [];
	private bool enCours;
	private bool listeFiable;

	public RendezVousPage() => InitializeComponent();

	protected override async void OnNavigatedTo(NavigationEventArgs e) => await ActualiserAsync();

	private async void Actualiser_Click(object sender, RoutedEventArgs e) => await ActualiserAsync();

	private async Task ActualiserAsync()
	{
		// Ignores clicks while another operation is running, so loads never overlap.
		if (enCours) return;
		EnAttente(true);
		Message.IsOpen = false;
		try { await LireListeAsync((Liste.SelectedItem as RendezVous)?.Id); }
		catch (ErreurLandenia erreur) { MontrerMessage(InfoBarSeverity.Error, erreur.Message); }
		finally { EnAttente(false); }
	}

	private async Task LireListeAsync(string id)
	{
		var recu = await RendezVousClient.MesRendezVousAsync(api);
		// Set only after a successful read, which re-enables Accept and Cancel.
		listeFiable = true;
		AfficherListe(recu, id);
	}

	private void AfficherListe(List<RendezVous> recu, string id)
	{
		rendezVous = recu;
		Liste.ItemsSource = rendezVous;
		Vide.Visibility = rendezVous.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		// Keeps the previous selection by Id, else the first item. The selection is null when the
		// list is empty.
		Liste.SelectedItem = rendezVous.FirstOrDefault(r => r.Id == id) ?? rendezVous.FirstOrDefault();
	}

	private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (Liste.SelectedItem is not RendezVous rdv) { Detail.Visibility = Visibility.Collapsed; return; }
		Detail.Visibility = Visibility.Visible;
		DetailTitre.Text = rdv.TypeNom;
		DetailDate.Text = $"{rdv.DebutTexte} · {rdv.Duree} min";
		DetailStatut.Text = rdv.StatutAffiche;
		AfficherTexte(DetailAdresse, rdv.Adresse, "Adresse");
		AfficherTexte(DetailMessage, rdv.Message, "Votre message");
		AfficherTexte(DetailReponse, rdv.Reponse, "Réponse de Mathieu");
		CarteProposition.Visibility = rdv.PeutAccepter ? Visibility.Visible : Visibility.Collapsed;
		if (rdv.PeutAccepter && rdv.Propose is { } propose)
		{
			PropositionDate.Text = propose.DebutTexte;
			AfficherTexte(PropositionMessage, propose.Message);
		}
		Annuler.Visibility = rdv.PeutAnnuler ? Visibility.Visible : Visibility.Collapsed;
	}

	private static void AfficherTexte(TextBlock bloc, string texte, string libelle = null)
	{
		bloc.Visibility = string.IsNullOrWhiteSpace(texte) ? Visibility.Collapsed : Visibility.Visible;
		// Without a label, the raw text is shown and null becomes empty. The block is hidden when
		// the text is blank.
		bloc.Text = libelle is null ? texte ?? "" : $"{libelle} : {texte}";
	}

	private async void Prendre_Click(object sender, RoutedEventArgs e)
	{
		if (enCours) return;
		// No spinner while the dialog is open.
		EnAttente(true, false);
		Message.IsOpen = false;
		try
		{
			var dialogue = new PriseRendezVousDialog(api) { XamlRoot = XamlRoot };
			await dialogue.ShowAsync();
			var nouveau = dialogue.RendezVousCree;
			if (nouveau is not null)
			{
				// The new appointment goes first. Any entry with the same Id is dropped so it
				// never appears twice.
				AfficherListe([nouveau, .. rendezVous.Where(r => r.Id != nouveau.Id)], nouveau.Id);
				MontrerMessage(InfoBarSeverity.Success, "Votre demande de rendez-vous a été envoyée.");
			}
			if (dialogue.EnvoiIncertain)
			{
				await VerifierListeAsync();
				MontrerMessage(InfoBarSeverity.Warning, "Impossible de confirmer l’envoi. Vérifiez vos rendez-vous avant de faire une autre demande.");
			}
		}
		finally { EnAttente(false); }
	}

	private async void Accepter_Click(object sender, RoutedEventArgs e)
	{
		if (enCours || !listeFiable || Liste.SelectedItem is not RendezVous rdv || !rdv.PeutAccepter) return;
		await ModifierAsync(rdv, true);
	}

	private async void Annuler_Click(object sender, RoutedEventArgs e)
	{
		if (enCours || !listeFiable || Liste.SelectedItem is not RendezVous rdv || !rdv.PeutAnnuler) return;
		await ModifierAsync(rdv, false);
	}

	private async Task ModifierAsync(RendezVous rdv, bool accepter)
	{
		// For a cancel, the spinner stays off while the confirmation dialog is open and is turned
		// on only once the user confirms.
		EnAttente(true, accepter);
		Message.IsOpen = false;
		try
		{
			if (!accepter)
			{
				var dialogue = new ContentDialog
				{
					XamlRoot = XamlRoot,
					Title = "Annuler ce rendez-vous?",
					Content = rdv.DebutTexte,
					PrimaryButtonText = "Annuler le rendez-vous",
					CloseButtonText = "Garder le rendez-vous",
					DefaultButton = ContentDialogButton.Close,
				};
				if (await dialogue.ShowAsync() != ContentDialogResult.Primary) return;
				Chargement.IsActive = true;
			}
			var modifie = accepter
				? await RendezVousClient.AccepterAsync(api, rdv.Id)
				: await RendezVousClient.AnnulerAsync(api, rdv.Id);
			AfficherListe(rendezVous.Select(r => r.Id == modifie.Id ? modifie : r).ToList(), modifie.Id);
			MontrerMessage(InfoBarSeverity.Success,
				accepter ? "Le rendez-vous est confirmé." : "Le rendez-vous est annulé.");
		}
		catch (ErreurLandenia erreur)
		{
			// A missing status, a server error, 404 or 409 leaves the real state unknown or the
			// list stale, so the list is reloaded before the error is shown.
			if (erreur.Statut is null or >= 500 or 404 or 409) await VerifierListeAsync();
			MontrerMessage(InfoBarSeverity.Error, erreur.Message);
		}
		finally { EnAttente(false); }
	}

	private async Task VerifierListeAsync()
	{
		// Accept and Cancel stay disabled until a read succeeds. A failed read is swallowed so
		// that the caller's own message is the one shown.
		listeFiable = false;
		Chargement.IsActive = true;
		try { await LireListeAsync((Liste.SelectedItem as RendezVous)?.Id); }
		catch (ErreurLandenia) { }
	}

	private void EnAttente(bool attente, bool charger = true)
	{
		enCours = attente;
		Actualiser.IsEnabled = Prendre.IsEnabled = Liste.IsEnabled = !attente;
		// Accept and Cancel also depend on the list having been read successfully, not only on the
		// page being idle.
		Accepter.IsEnabled = Annuler.IsEnabled = !attente && listeFiable;
		Chargement.IsActive = attente && charger;
	}

	private void MontrerMessage(InfoBarSeverity gravite, string texte)
	{
		Message.Severity = gravite;
		Message.Message = texte;
		Message.IsOpen = true;
	}
}
