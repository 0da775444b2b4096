using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

// Assistance à distance : la page demande, montre et répond.
public sealed partial class AssistancePage : Page
{
    private readonly App app = App.Courant;
    private readonly Assistance assistance;
    private readonly DispatcherTimer veilleur = new() { Interval = TimeSpan.FromSeconds(15) };
    private CancellationTokenSource? navigation;
    private string poste = "";
    private VueAssistance? vue;
    private bool enCours;

    private readonly JournalTour journalTour;
    private readonly ObservableCollection<LigneJournal> lignes = [];
    private readonly DispatcherTimer secondes = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer rattrapage = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly List<EvenementTour> evenementsTour = [];
    private string? demandeAffichee;  // demande dont le journal du poste est montré
    private bool rattrapageEnCours;
    private string? rattrapageReporte;  // demande dont l'historique a été demandé pendant un rattrapage
    private DateTimeOffset? finPrise;
    private bool ouverturePrise;
    private bool chargee;

    public AssistancePage()
    {
        InitializeComponent();
        chargee = true;
        assistance = new Assistance(app.Api);
        journalTour = new JournalTour(app.Api);
        JournalPrise.ItemsSource = lignes;

        Unloaded += (_, _) => Arreter();
        veilleur.Tick += async (_, _) => await ChargerAsync();
        secondes.Tick += (_, _) => MajMinuterie();
        rattrapage.Tick += async (_, _) => await RattraperJournalAsync();
    }

    private void AbonnerPrise()
    {
        app.Prise.EtatChange += SurEtatPrise;
        app.Prise.JournalAjoute += SurJournalPrise;
        rattrapage.Start();
        // The current state is replayed so that a session opened before this navigation shows its
        // countdown and journal right away.
        Reconstruire();
        SurEtatPrise(app.Prise.Etat);
    }

    private void DesabonnerPrise()
    {
        app.Prise.EtatChange -= SurEtatPrise;
        app.Prise.JournalAjoute -= SurJournalPrise;
        secondes.Stop();
        rattrapage.Stop();
    }

    private string? DemandeChoisieId => (Demandes.SelectedItem as DemandeAssistance)?.Id;

    // Un seul journal à l'écran : les épisodes de la tour pour la demande affichée, avec
    // les actions du poste si cette demande est aussi celle qui tient la prise chez lui.
    // Empilés à leur vraie heure pour qu'une histoire A-B-A ne paraisse pas fusionnée.
    private void Reconstruire()
    {
        var demande = DemandeChoisieId;
        var entrees = new List<(DateTimeOffset Quand, string Texte, bool Refus)>();
        foreach (var episode in evenementsTour)
            entrees.Add((episode.Quand, episode.Texte, episode.Refus));
        // The local actions are merged only when the selected request is the one whose journal
        // app.Prise holds.
        if (demande != null && demande == app.Prise.DemandeDuJournal)
            foreach (var entree in app.Prise.JournalActuel())
                entrees.Add((entree.Quand, entree.Texte, entree.Refus));
        lignes.Clear();
        // Newest first, capped at 300 lines. Tower episodes and local actions are interleaved by
        // their own timestamps.
        foreach (var entree in entrees.OrderByDescending(x => x.Quand).Take(300))
            lignes.Add(new LigneJournal(entree.Quand.ToLocalTime().ToString("HH:mm:ss"), entree.Texte, entree.Refus));
        MajCartePrise();
    }

    // Une coupure réseau manque des épisodes : on demande à la tour ceux de la demande choisie.
    private async Task RattraperJournalAsync(bool aussiSansPrise = false)
    {
        var demande = DemandeChoisieId;
        var jeton = navigation?.Token;
        // rattrapageEnCours stops the 5-second timer from starting a second fetch while one is in
        // flight. A null token means the page has been left. A history asked for meanwhile (another
        // request chosen, a session just stopped) is fetched once the one in flight ends.
        if (rattrapageEnCours && aussiSansPrise) rattrapageReporte = demande;
        if (demande == null || jeton == null || poste.Length == 0 || rattrapageEnCours) return;
        var aPriseIci = app.Prise.DemandeId == demande && (app.Prise.EstOuverte || app.Prise.EstEnArret);
        if (!aPriseIci && !aussiSansPrise) return;
        rattrapageEnCours = true;
        try
        {
            var episodes = await journalTour.RattraperAsync(demande, poste, jeton.Value);
            // The selection may have changed during the await. Episodes that arrive late for a
            // request that is no longer selected are dropped, so they never mix into another
            // request's journal.
            if (episodes.Count == 0 || demande != DemandeChoisieId) return;
            evenementsTour.AddRange(episodes);
            Reconstruire();
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            rattrapageEnCours = false;
            var reporte = rattrapageReporte;
            rattrapageReporte = null;
            if (reporte != null && reporte == DemandeChoisieId) _ = RattraperJournalAsync(aussiSansPrise: true);
        }
    }

    /// <summary>
    /// Events from app.Prise are posted to the page's dispatcher queue, so the controls are only
    /// touched from the UI thread.
    /// </summary>
    private void SurJournalPrise(EntreeJournalPrise entree) =>
        DispatcherQueue.TryEnqueue(() => Reconstruire());

    private void SurEtatPrise(EtatPrise etat) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            if (etat is EtatPrise.Ouverte or EtatPrise.Arretee) journalTour.Reprendre();
            finPrise = (etat as EtatPrise.Ouverte)?.Fin;
            MotifPrise.Visibility = etat is EtatPrise.Arretee ? Visibility.Visible : Visibility.Collapsed;
            if (etat is EtatPrise.Arretee arret) MotifPrise.Text = "La prise en main est arrêtée. " + arret.Motif;
            if (finPrise is null) secondes.Stop();
            else { secondes.Start(); MajMinuterie(); }
            MajCartePrise();
            // Quand la prise vient de s'arrêter, on va chercher ce qui n'est parvenu qu'à la tour.
            if (etat is EtatPrise.Arretee && app.Prise.DemandeDuJournal == DemandeChoisieId)
                _ = RattraperJournalAsync(aussiSansPrise: true);
        });

    private void MajMinuterie()
    {
        if (finPrise is not { } fin) return;
        // Worked example: with 14 min 5.7 s left, this shows "14:05". TotalMinutes is used rather
        // than Minutes so that a full 60-minute window shows "60:00" and not "00:00". The clamp
        // below stops an overrun from showing negative figures.
        var reste = fin - DateTimeOffset.UtcNow;
        if (reste < TimeSpan.Zero) reste = TimeSpan.Zero;
        MinuteriePrise.Text = $"Prise en main active · il reste {(int)reste.TotalMinutes:00}:{reste.Seconds:00}";
    }

    // Durée choisie : 15 minutes par défaut.
    private int MinutesChoisies =>
        DureePrise.SelectedItem is ComboBoxItem item
        && int.TryParse(item.Tag as string, out var m) ? m : 15;

    // La prise ne s'ouvre que pour la demande dont le poste a répondu lui-même OUI.
    private DemandeAssistance? DemandeAcceptee()
    {
        if (vue == null || vue.Responsable) return null;
        if (Demandes.SelectedItem is DemandeAssistance choisie && choisie.Statut == "acceptee") return choisie;
        // If the selected request is not accepted, this falls back to the first accepted request
        // in the list.
        return vue.Demandes.Find(x => x.Statut == "acceptee");
    }

    // Carte de prise en main : visible seulement s'il y a une demande acceptée à offrir ou
    // une prise déjà ouverte à piloter.
    private void MajCartePrise()
    {
        var arret = app.Prise.EstEnArret;
        // A session that is stopping still counts as open, so the card and the journal stay
        // visible. Only the Stop button is disabled.
        var ouverte = app.Prise.EstOuverte || arret;
        var demande = DemandeAcceptee();
        var utile = ouverte || demande != null;
        CartePrise.Visibility = utile ? Visibility.Visible : Visibility.Collapsed;
        ChoixPrise.Visibility = ouverte ? Visibility.Collapsed : Visibility.Visible;
        ActivePrise.Visibility = ouverte ? Visibility.Visible : Visibility.Collapsed;
        ArreterPrise.IsEnabled = !arret;
        if (arret) MinuteriePrise.Text = "Arrêt en cours…";
        var journalVisible = ouverte || lignes.Count > 0;
        TitreJournal.Visibility = JournalPrise.Visibility = journalVisible ? Visibility.Visible : Visibility.Collapsed;
        // Une prise déjà tenue pour cette demande ferme la voie pour elle :
        // le poste sait dire non sans attendre le serveur.
        var deja = !ouverte && demande != null && prisesUtilisees.Contains(demande.Id);
        AutoriserPrise.IsEnabled = !ouverte && !ouverturePrise && demande != null && !deja;
        if (deja)
            TextePrise.Text = "La prise en main de cette demande est terminée. Pour en autoriser une autre, mets fin à cette demande puis envoie-en une nouvelle.";
        else
            TextePrise.Text = $"Bastien pourra exécuter des commandes sur cet ordinateur pendant {MinutesChoisies} minutes. " +
                "Tu vois tout ce qu'il fait et tu peux arrêter à tout moment. " +
                "Rien touchant aux mots de passe, à l'argent ni à la suppression n'est permis.";
    }

    private void DureePrise_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (chargee) MajCartePrise();
    }

    private async void AutoriserPrise_Click(object sender, RoutedEventArgs e)
    {
        var demande = DemandeAcceptee();
        // ouverturePrise blocks a double click. The MajCartePrise call just below disables the
        // button until the finally block runs.
        if (demande == null || ouverturePrise) return;
        ouverturePrise = true;
        MajCartePrise();
        try
        {
            if (await app.Prise.OuvrirAsync(demande.Id, poste, MinutesChoisies))
                prisesUtilisees.Add(demande.Id);
        }
        catch (ErreurLandenia exc)
        {
            // A 409 saying the session is already finished is recorded like a success. This keeps
            // the button disabled for this request.
            if (exc.Statut == 409 && exc.Message.Contains("déjà terminée"))
                prisesUtilisees.Add(demande.Id);
            MontrerErreur(exc.Message);
        }
        catch (Exception)
        {
            MontrerErreur("La prise en main n'a pas pu s'ouvrir. Réessaie dans un instant.");
        }
        finally
        {
            ouverturePrise = false;
            MajCartePrise();
        }
    }

    private async void ArreterPrise_Click(object sender, RoutedEventArgs e) =>
        await app.Prise.ArreterAsync("Arrêtée par le client.", true);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        navigation = new CancellationTokenSource();
        try { poste = Assistance.PosteLocal(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MontrerErreur("L’identifiant de ce poste est indisponible. Les autres fonctions de Landenia sont accessibles.");
            EtatPage.Text = "Assistance indisponible sur ce poste.";
            Actualiser.IsEnabled = false;
            // The method returns before the timers start. poste stays empty, which makes
            // ChargerAsync and RattraperJournalAsync return at once.
            return;
        }
        veilleur.Start();
        AbonnerPrise();
        await ChargerAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => Arreter();

    private void Arreter()
    {
        veilleur.Stop();
        DesabonnerPrise();
        // Cancel comes before Dispose, and the field is set to null. Ticks or callbacks that
        // arrive later then find no token and do nothing. Running this twice (Unloaded and
        // OnNavigatedFrom) has no extra effect.
        navigation?.Cancel();
        navigation?.Dispose();
        navigation = null;
    }

    // La liste n'est remplacée que si elle change : ListView garde la sélection.
    private void Afficher(VueAssistance nouvelle)
    {
        // The id is read before ItemsSource is replaced, because replacing it loses the current
        // selection.
        var id = (Demandes.SelectedItem as DemandeAssistance)?.Id;
        vue = nouvelle;
        if (Demandes.ItemsSource is not IEnumerable<DemandeAssistance> anciennes
            || !anciennes.SequenceEqual(nouvelle.Demandes))
        {
            // The old list is copied before ItemsSource is reassigned, so that Selection can
            // compare the before and after lists.
            var precedentes = (Demandes.ItemsSource as IEnumerable<DemandeAssistance>)?.ToList()
                ?? [];
            Demandes.ItemsSource = nouvelle.Demandes;
            var choisie = AffichageAssistance.Selection(precedentes, nouvelle.Demandes, id);
            Demandes.SelectedItem = nouvelle.Demandes.Find(d => d.Id == choisie);
        }
        Soutien.Visibility = nouvelle.Responsable ? Visibility.Collapsed : Visibility.Visible;
        MajBoutons();
    }

    private void MajBoutons()
    {
        var choisie = Demandes.SelectedItem as DemandeAssistance;
        if (vue != null) EtatPage.Text = AffichageAssistance.TexteEtat(vue, choisie);
        if (choisie?.Id != demandeAffichee)
        {
            // Le journal d'une autre demande ne reste pas à l'écran.
            demandeAffichee = choisie?.Id;
            evenementsTour.Clear();
            // Switching request clears the tower episodes and resets journalTour. Only accepted,
            // finished or expired requests fetch their history again.
            journalTour.Reinitialiser();
            Reconstruire();
            if (choisie is { Statut: "acceptee" or "terminee" or "expiree" })
                _ = RattraperJournalAsync(aussiSansPrise: true);
        }
        var responsable = vue?.Responsable == true;
        var aOuverte = vue?.Demandes.Any(demande => demande.Ouverte) ?? false;
        // Demander stays hidden while vue is null and while any request is still open.
        Demander.Visibility = vue?.Responsable == false && !aOuverte
            ? Visibility.Visible : Visibility.Collapsed;
        Proposer.Visibility = responsable && choisie?.Statut == "demandee"
            ? Visibility.Visible : Visibility.Collapsed;
        Accepter.Visibility = Refuser.Visibility = !responsable && choisie?.Statut == "proposee"
            ? Visibility.Visible : Visibility.Collapsed;
        Terminer.Visibility = choisie?.Ouverte == true ? Visibility.Visible : Visibility.Collapsed;
        Actualiser.IsEnabled = Proposer.IsEnabled = Demander.IsEnabled =
            Accepter.IsEnabled = Refuser.IsEnabled = Terminer.IsEnabled = !enCours;
        MajCartePrise();
    }

    private static Visibility Visible(bool condition) =>
        condition ? Visibility.Visible : Visibility.Collapsed;

    private void Demandes_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        MajBoutons();

    private void MontrerErreur(string message)
    {
        Erreur.Message = message;
        Erreur.IsOpen = true;
    }

    // Ligne du journal du poste : la pastille de refus n'entre qu'avec les actions refusées.
    public sealed record LigneJournal(string Heure, string Texte, bool Refus)
    {
        public Visibility VisibiliteNormal => Refus ? Visibility.Collapsed : Visibility.Visible;
        public Visibility VisibiliteRefus => Refus ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Billet_Click(object sender, RoutedEventArgs e) => app.Fenetre?.Naviguer("aide");

    private void Messages_Click(object sender, RoutedEventArgs e) => app.Fenetre?.Naviguer("messages");

    private async void Actualiser_Click(object sender, RoutedEventArgs e) => await ChargerAsync();

    private async void Demander_Click(object sender, RoutedEventArgs e) =>
        await ChargerAsync(t => assistance.DemanderAsync(poste, t));

    private async void Repondre_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string action }
            || Demandes.SelectedItem is not DemandeAssistance demande) return;
        await ChargerAsync(t => assistance.RepondreAsync(demande, action, poste, t));
    }

    private async Task ChargerAsync(Func<CancellationToken, Task<DemandeAssistance>>? mutation = null)
    {
        // enCours serializes loads. A 15-second refresh that lands during a click is skipped, not
        // queued.
        if (enCours || navigation == null || poste.Length == 0) return;
        // The token is captured before any await, so cancellation stays visible after navigation
        // is set to null.
        var jeton = navigation.Token;
        enCours = true;
        MajBoutons();
        try
        {
            if (mutation != null)
            {
                var demande = await mutation(jeton);
                if (jeton.IsCancellationRequested) return;
                // L'écran se redessine à partir de cette vue au retour de l'action :
                // on y met tout de suite la réponse du serveur plutôt qu'un état un instant périmé.
                if (vue is { } avant)
                {
                    var demandes = avant.Demandes.Where(x => x.Id != demande.Id).ToList();
                    // On the helper side, a request is kept only while it is still open. On the
                    // user side, the server's copy always goes back at the top.
                    if (!avant.Responsable || demande.Ouverte) demandes.Insert(0, demande);
                    Afficher(avant with { Demandes = demandes });
                }
            }
            // The list is always re-read after an action. The local patch above only fills the gap
            // until this read returns.
            var nouvelle = await assistance.LireAsync(poste, jeton);
            if (jeton.IsCancellationRequested) return;
            Afficher(nouvelle);
            Erreur.IsOpen = false;
        }
        catch (ErreurLandenia exc) when (!jeton.IsCancellationRequested)
        {
            // A 404 on a plain read means the tower offers no assistance. After an action, the
            // server's message is shown as is.
            MontrerErreur(exc.Statut == 404 && mutation == null
                ? "L’assistance n’est pas disponible sur la tour pour le moment." : exc.Message);
        }
        catch (ErreurLandenia) when (jeton.IsCancellationRequested) { }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested) { }
        finally
        {
            enCours = false;
            // After cancellation the page has been left, so the buttons are not refreshed.
            if (!jeton.IsCancellationRequested) MajBoutons();
        }
    }

    // Demandes dont la prise en main a déjà été ouverte depuis le lancement de l'application :
    // un échec ne rouvre plus un choix déjà tranché.
    private static readonly HashSet<string> prisesUtilisees = [];
}
