using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Landenia.Services;
using Landenia.Views;

namespace Landenia;

/// <summary>
/// L'application : les services partagés par les pages, la fenêtre, et ce qui les relie (connexion,
/// actualisation des messages, veille des billets, avis Windows, bandeau de prise en main).
/// </summary>
public partial class App : Application
{
    /// <summary>Null tant que Program n'a pas créé l'application.</summary>
    public static App Courant { get; private set; } = null!;

    private readonly DispatcherQueue ui;
    private BandeauPrise? bandeau;

    public Connexion Connexion { get; }
    public LandeniaApi Api { get; }
    public MainWindow? Fenetre { get; private set; }
    /// <summary>Le compte connecté, lu une fois ; MainWindow l'efface à la déconnexion.</summary>
    public Moi? Moi { get; set; }
    public ActualisationMessages Messages { get; }
    public VeilleurBillets Veilleur { get; }
    public AgentPrises Prise { get; }

    public App()
    {
        Courant = this;
        ui = DispatcherQueue.GetForCurrentThread();
        InitializeComponent();
        Connexion = new Connexion();
        Api = new LandeniaApi(Connexion);
        Messages = new ActualisationMessages(t => Messagerie.NonLusAsync(Api, t), t => Messagerie.ConversationsAsync(Api, t));
        Veilleur = new VeilleurBillets(Api, Connexion);
        Prise = new AgentPrises(Api);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppNotificationManager.Default.NotificationInvoked += SurAvisOuvert;
        AppNotificationManager.Default.Register();

        Fenetre = new MainWindow();
        Fenetre.Closed += async (_, _) => await FermerAsync();

        // Ces événements viennent d'autres fils : la fenêtre n'est touchée que par son fil.
        Connexion.Change += () => ui.TryEnqueue(SurConnexion);
        Messages.TotalChange += total => ui.TryEnqueue(() => Fenetre?.MettrePastille(total));
        Messages.Avis += avis => ui.TryEnqueue(() => Avertir(avis.Nom, avis.Texte, new OuvrirConversation(avis.Uid)));
        Veilleur.NouvelleReponse += (billet, nombre) => ui.TryEnqueue(() =>
            Avertir("Selbemex vous a répondu", nombre > 1 ? $"{billet.Titre} · {nombre} réponses" : billet.Titre, new OuvrirBillet(billet.Id)));
        Prise.EtatChange += etat => ui.TryEnqueue(() => SurEtatPrise(etat));
        Prise.JournalAjoute += entree => ui.TryEnqueue(() => bandeau?.MettreAction(entree.Texte));

        Fenetre.Activate();
        SurConnexion();
    }

    /// <summary>Le compte connecté (GET moi), gardé une fois lu.</summary>
    public async Task<Moi> ChargerMoiAsync() => Moi ??= await Api.GetAsync<Moi>("moi");

    /// <summary>Montre, restaure et active la fenêtre, depuis n'importe quel fil.</summary>
    public void MontrerFenetre() => ui.TryEnqueue(() =>
    {
        if (Fenetre is null) return;
        Fenetre.AppWindow.Show();
        if (Fenetre.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Fenetre.Activate();
    });

    /// <summary>
    /// Landenia se cache le temps de la capture, pour prendre ce qui est derrière lui ; l'écran
    /// principal seul en secours, et la fenêtre revient quoi qu'il arrive.
    /// </summary>
    public async Task<byte[]> PrendreCaptureAsync()
    {
        Fenetre?.AppWindow.Hide();
        try
        {
            // Le temps que l'écran se redessine sans la fenêtre.
            await Task.Delay(500);
            try
            {
                return await Task.Run(Capture.Ecran);
            }
            catch (Exception)
            {
                return await Task.Run(Capture.EcranPrincipal);
            }
        }
        finally
        {
            MontrerFenetre();
        }
    }

    private async void SurConnexion()
    {
        if (Connexion.EstConnecte)
        {
            Veilleur.Demarrer();
            try { Messages.MonUid = (await ChargerMoiAsync()).Uid; }
            catch (ErreurLandenia) { }
            Messages.Demarrer();
        }
        else
        {
            // Le veilleur continue sans compte : il oublie son relevé et ne réannonce rien à la reconnexion.
            Messages.Reinitialiser();
            // Sans compte, la tour ne peut plus être prévenue : l'arrêt reste local.
            await Prise.ArreterAsync("Le compte s'est déconnecté.", false);
        }
    }

    private void SurEtatPrise(EtatPrise etat)
    {
        switch (etat)
        {
            case EtatPrise.Ouverte ouverte:
                if (bandeau is null)
                {
                    bandeau = new BandeauPrise(Prise.Aidant);
                    bandeau.ArretDemande += () => _ = Prise.ArreterAsync("Arrêtée par le client.", true);
                    bandeau.Perdu += () => _ = Prise.ArreterAsync("Le bandeau de la prise en main n'était plus visible.", true);
                    bandeau.SignalVisible += Prise.SignalerVisible;
                }
                bandeau.Demarrer(ouverte.Fin);
                break;
            case EtatPrise.ArretEnCours:
                bandeau?.MontrerArretEnCours();
                break;
            case EtatPrise.Arretee:
                bandeau?.Fermer();
                bandeau = null;
                break;
        }
    }

    /// <summary>Un avis Windows dont le clic rouvre la page voulue.</summary>
    private static void Avertir(string titre, string texte, object page)
    {
        try
        {
            var avis = new AppNotificationBuilder().AddText(titre).AddText(texte);
            foreach (var (cle, valeur) in ArgumentsAvis.Pour(page)) avis.AddArgument(cle, valeur);
            AppNotificationManager.Default.Show(avis.BuildNotification());
        }
        catch (Exception)
        {
            // Un avis qui ne s'affiche pas ne doit pas gêner le reste : la pastille reste à jour.
        }
    }

    private void SurAvisOuvert(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        var cible = ArgumentsAvis.Lire(args.Arguments);
        MontrerFenetre();
        if (cible is { } c) ui.TryEnqueue(() => Fenetre?.Naviguer(c.Page, c.Parametre));
    }

    /// <summary>Fermer Landenia arrête une prise en main ouverte.</summary>
    private async Task FermerAsync()
    {
        Veilleur.Arreter();
        Messages.Pause();
        AppNotificationManager.Default.Unregister();
        await Prise.ArreterAsync("Landenia a été fermé sur le poste.", true);
        Exit();
    }
}
