using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>Vrais messages avec les contacts déjà créés par l'administrateur.</summary>
public sealed partial class MessageriePage : Page
{
    private readonly App app = App.Courant;
    private readonly DispatcherTimer minuterie = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Dictionary<string, BitmapImage> images = [];
    private readonly SemaphoreSlim limiteImages = new(2);
    private List<Conversation> conversations = [];
    private List<Services.Message> messages = [];
    private MediaPlayer? lecteurVocal;
    private MediaSource? sourceVocale;
    private IRandomAccessStream? fluxLecture;
    private CancellationTokenSource? lectureAudio;
    private Button? boutonLecture;
    private string? cleLecture;
    private string texteLecture = "";
    private readonly Services.CadenceEcriture cadenceEcriture = new(TimeProvider.System);
    private readonly Dictionary<string, string> brouillons = [];
    private bool fenetreVisible = true;
    private bool signaleEcriture;
    private bool chargeIdentites;
    private ContentDialog? dialogueOuvert;
    private StatutContact? monStatut;
    private Dictionary<string, string> surnoms = [];
    private Dictionary<string, ContactMessagerie> contactsLandenia = [];
    private string? surnomDuFilMoi;
    private DateTimeOffset prochainChargementIdentites;
    private int revisionIdentites;
    private string? uidOuvert;
    private string? convOuverte;
    private string? nomOuvert;
    private string? moiUid;
    private string? curseur;
    private CancellationTokenSource? lectureFil;
    private CancellationTokenSource? sessionPage;
    private CancellationTokenSource? sessionFil;
    private bool enLecture;
    private bool enEnvoi;
    private bool selectionProgrammee;
    private bool chargeFil;
    private bool restaureBrouillon;
    private bool autreEcrit;

    public MessageriePage()
    {
        InitializeComponent();
        minuterie.Tick += async (_, _) => await LireFilAsync(false);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        sessionPage = new CancellationTokenSource();
        var jeton = sessionPage.Token;
        app.Messages.ConversationsChangees += SurConversations;
        if (app.Fenetre is not null) app.Fenetre.VisibilityChanged += SurVisibilite;
        fenetreVisible = app.Fenetre?.AppWindow.IsVisible ?? true;
        try { moiUid = (await app.ChargerMoiAsync()).Uid; } catch (ErreurLandenia) { }
        // The page may have been left while `ChargerMoiAsync` was pending. Its cancelled token
        // ends navigation here.
        if (jeton.IsCancellationRequested) return;
        _ = RafraichirIdentitesAsync();
        if (app.Messages.DerniereListe is { } liste)
            Afficher([.. liste]);
        // The list is only refetched when nothing is cached or the cached list is older than
        // `ActualisationMessages.Intervalle`. Otherwise the cached list shown just above is used.
        await ActualiserAsync(app.Messages.DerniereListe is null || DateTimeOffset.UtcNow - (app.Messages.DerniereListeA ?? DateTimeOffset.MinValue) > ActualisationMessages.Intervalle);
        if (jeton.IsCancellationRequested) return;
        if (e.Parameter is OuvrirConversation cible)
            await OuvrirAvecAsync(cible.Uid, null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        sessionPage?.Cancel();
        sessionPage?.Dispose();
        sessionPage = null;
        brouillons.Clear();
        app.Messages.ConversationsChangees -= SurConversations;
        if (app.Fenetre is not null) app.Fenetre.VisibilityChanged -= SurVisibilite;
        ArreterFil();
    }

    private void SurConversations(List<Conversation> liste)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // The update runs later on the UI thread. Whether the page is still shown is checked
            // at that point, since `OnNavigatedFrom` sets `sessionPage` to null.
            if (sessionPage is not null) Afficher(liste);
        });
    }

    private void Afficher(List<Conversation> liste)
    {
        conversations = liste;
        var choisie = convOuverte;
        // Setting `SelectedItem` raises `SelectionChanged`. The flag stops
        // `Liste_SelectionChanged` from reopening the same thread, which would reset it through
        // `ArreterFil`.
        selectionProgrammee = true;
        // Nicknames go only into the displayed copies. `conversations` keeps the records as
        // received, so `Afficher(conversations)` can reapply changed nicknames later.
        var affichage = liste.Select(c => c with { Surnom = surnoms.GetValueOrDefault(c.Avec.Uid) }).ToList();
        Liste.ItemsSource = affichage;
        Liste.SelectedItem = affichage.FirstOrDefault(c => c.Conv == choisie);
        selectionProgrammee = false;
        Vide.Visibility = liste.Count == 0 && uidOuvert is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ActualiserAsync(bool lireTour = true)
    {
        if (!lireTour) return;
        Chargement.IsActive = true;
        Message.IsOpen = false;
        try
        {
            await app.Messages.RafraichirConversationsAsync();
        }
        catch (ErreurLandenia ex)
        {
            MontrerMessage(ex.Message);
        }
        finally
        {
            Chargement.IsActive = false;
        }
    }

    private async void Actualiser_Click(object sender, RoutedEventArgs e)
    {
        await ActualiserAsync();
        await RafraichirIdentitesAsync();
        // Runs in order: the conversation list, then names and statuses, then the open thread.
        if (uidOuvert is not null) await LireFilAsync(false);
    }

    private async void Nouveau_Click(object sender, RoutedEventArgs e)
    {
        Nouveau.IsEnabled = false;
        try
        {
            var contacts = await Messagerie.ContactsAsync(app.Api);
            if (sessionPage is null) return;
            AppliquerContacts(contacts);
            var disponibles = contactsLandenia.Values
                .OrderBy(c => surnoms.GetValueOrDefault(c.Uid) ?? c.NomAffiche, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (disponibles.Count == 0)
            {
                MontrerMessage("Aucun autre compte Landenia pour l'instant.");
                return;
            }
            var liste = new ListView
            {
                ItemsSource = disponibles.Select(c => surnoms.GetValueOrDefault(c.Uid) ?? c.NomAffiche).ToList(),
                SelectionMode = ListViewSelectionMode.Single,
                MaxHeight = 360,
                MinWidth = 280
            };
            var dialogue = new ContentDialog
            {
                Title = "Nouvelle conversation",
                Content = liste,
                PrimaryButtonText = "Ouvrir",
                CloseButtonText = "Annuler",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
                IsPrimaryButtonEnabled = false
            };
            liste.SelectionChanged += (_, _) => dialogue.IsPrimaryButtonEnabled = liste.SelectedIndex >= 0;
            if (await AfficherDialogueAsync(dialogue) != ContentDialogResult.Primary
                || liste.SelectedIndex < 0
                || sessionPage is null) return;
            // The list shows `disponibles` in the same order, so the selected index maps straight
            // to a contact.
            var contact = disponibles[liste.SelectedIndex];
            await OuvrirAvecAsync(contact.Uid, contact.NomAffiche);
        }
        catch (ErreurLandenia ex)
        {
            MontrerMessage(ex.Message);
        }
        finally
        {
            Nouveau.IsEnabled = true;
        }
    }

    private async void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!selectionProgrammee && Liste.SelectedItem is Conversation conv)
            await OuvrirAvecAsync(conv.Avec.Uid, conv.Avec.Nom, conv.Conv);
    }

    // ---------------- Conversation ----------------
    private async Task OuvrirAvecAsync(string uid, string? nom, string? conv = null)
    {
        ArreterFil();
        uidOuvert = uid;
        // `conv` may stay null for a contact with no conversation yet. The first read fills it in
        // from `reponse.Conv`.
        convOuverte = conv ?? conversations.FirstOrDefault(c => c.Avec.Uid == uid)?.Conv;
        nomOuvert = nom ?? conversations.FirstOrDefault(c => c.Avec.Uid == uid)?.NomAffiche ?? uid;
        sessionFil = new CancellationTokenSource();
        var session = sessionFil;
        chargeFil = autreEcrit = false;
        surnomDuFilMoi = null;
        // The restored draft must not count as typing. The flag keeps `Brouillon_TextChanged` from
        // storing it again or sending a typing signal.
        restaureBrouillon = true;
        Brouillon.Text = brouillons.GetValueOrDefault(uid) ?? "";
        restaureBrouillon = false;
        messages = [];
        curseur = null;
        Fil.Children.Clear();
        MessageFil.IsOpen = false;
        Detail.Visibility = Visibility.Visible;
        Vide.Visibility = Visibility.Collapsed;

        AfficherEntete();
        MarquerOuvert();
        if (convOuverte is not null)
        {
            selectionProgrammee = true;
            Liste.SelectedItem = Liste.Items.OfType<Conversation>().FirstOrDefault(c => c.Conv == convOuverte);
            selectionProgrammee = false;
        }
        lectureFil = new CancellationTokenSource();
        _ = RafraichirMonSurnomAsync(uid, session.Token);
        await LireFilAsync(premiere: true);
        // Another thread may have been opened during the first read. The timer is started and
        // focus taken only if this one is still current and the window is visible.
        if (sessionFil == session && fenetreVisible)
        {
            minuterie.Start();
            Brouillon.Focus(FocusState.Programmatic);
        }
    }

    private void ArreterFil()
    {
        minuterie.Stop();
        ArreterLectureVocale();
        // Hiding the open dialog makes its handler resume. The `session != sessionFil` checks then
        // fail, so nothing is sent to the thread being closed.
        dialogueOuvert?.Hide();
        sessionFil?.Cancel();
        sessionFil?.Dispose();
        sessionFil = null;
        lectureFil?.Cancel();
        lectureFil?.Dispose();
        lectureFil = null;
        uidOuvert = null;
        convOuverte = null;
        app.Messages.ConversationVisible = null;
        app.Messages.FilVisibleActif = false;
    }

    private void ArreterLectureVocale()
    {
        lectureAudio?.Cancel();
        lectureAudio?.Dispose();
        lectureAudio = null;
        lecteurVocal?.Dispose();
        lecteurVocal = null;
        sourceVocale?.Dispose();
        sourceVocale = null;
        fluxLecture?.Dispose();
        fluxLecture = null;
        if (boutonLecture is not null) boutonLecture.Content = texteLecture;
        boutonLecture = null;
        cleLecture = null;
    }

    private Button LecteurVocal(string conv, PieceJointe fichier)
    {
        var cle = conv + "/" + fichier.Id;
        var titre = fichier.Duree is { } duree && double.IsFinite(duree) && duree > 0
            ? "Écouter · " + DureeAffichee(duree)
            : "Écouter le vocal";
        var bouton = new Button { Content = titre };
        // Every poll rebuilds the bubbles. The new button for the note being played takes over, so
        // its label and stop action keep working. The label reads "Annuler" while downloading (no
        // player yet) and "Arrêter" while playing.
        if (cleLecture == cle)
        {
            boutonLecture = bouton;
            bouton.Content = lecteurVocal is null ? "Annuler l’écoute" : "Arrêter l’écoute";
        }
        bouton.Click += async (_, _) =>
        {
            if (cleLecture == cle)
                ArreterLectureVocale();
            else
                await JouerVocalAsync(conv, fichier, cle, bouton, titre);
        };
        return bouton;
    }

    private async Task JouerVocalAsync(string conv, PieceJointe fichier, string cle, Button bouton, string titre)
    {
        ArreterLectureVocale();
        if (sessionFil is null || convOuverte != conv || !fenetreVisible) return;
        var extension = Messagerie.Extension(fichier.Nom);
        if (extension is not "m4a" and not "mp3")
        {
            MontrerMessageFil(InfoBarSeverity.Warning, "Ce format de vocal ne peut pas être joué ici.");
            return;
        }
        // The token is linked to the thread, so closing the thread also cancels the download.
        var jetonLecture = CancellationTokenSource.CreateLinkedTokenSource(sessionFil.Token);
        lectureAudio = jetonLecture;
        var jeton = jetonLecture.Token;
        cleLecture = cle;
        boutonLecture = bouton;
        texteLecture = titre;
        bouton.Content = "Annuler l’écoute";
        try
        {
            var (octets, _, type) = await Messagerie.TelechargerAsync(app.Api, conv, fichier.Id, Messagerie.PieceJointeMax, jeton: jeton);
            if (jeton.IsCancellationRequested) return;
            // The content type returned with the download is checked too, not only the file name's
            // extension.
            if (type is not ("audio/mp4" or "audio/mpeg"))
                throw new ErreurLandenia("Ce vocal ne peut pas être joué ici.");
            using var flux = new InMemoryRandomAccessStream();
            await flux.WriteAsync(octets.AsBuffer());
            if (jeton.IsCancellationRequested) return;
            // `flux` is disposed when this method returns. The clone outlives it for the player
            // and is disposed in `ArreterLectureVocale`.
            fluxLecture = flux.CloneStream();
            fluxLecture.Seek(0);
            sourceVocale = MediaSource.CreateFromStream(fluxLecture, type);
            lecteurVocal = new MediaPlayer { Source = sourceVocale };
            // The handlers capture this playback's token. An end or failure event from a player
            // that was already stopped is then ignored in `TerminerLecture`.
            lecteurVocal.MediaEnded += (_, _) => TerminerLecture(jeton);
            lecteurVocal.MediaFailed += (_, _) => TerminerLecture(jeton, "Impossible de lire ce vocal.");
            if (boutonLecture is not null) boutonLecture.Content = "Arrêter l’écoute";
            lecteurVocal.Play();
        }
        catch (OperationCanceledException) { }
        catch (ErreurLandenia ex)
        {
            TerminerLecture(jeton, ex.Message);
        }
        catch (Exception)
        {
            TerminerLecture(jeton, "Impossible de lire ce vocal.");
        }
    }

    private void TerminerLecture(CancellationToken jeton, string? erreur = null)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // `ArreterLectureVocale` cancels this token. If another playback has started since,
            // this callback must not stop it.
            if (jeton.IsCancellationRequested) return;
            ArreterLectureVocale();
            if (erreur is not null)
                MontrerMessageFil(InfoBarSeverity.Error, erreur);
        });
    }

    private void ArreterVocalRetire()
    {
        var cle = cleLecture;
        if (cle is null) return;
        // The key format `conv/id` matches the one built in `LecteurVocal`. Playback stops when
        // its message was retracted or is no longer in the merged list.
        var encoreLa = messages.Any(m
            => m is { EstRetire: false, Fichier.Id: { } id }
            && cle == convOuverte + "/" + id);
        if (!encoreLa)
            ArreterLectureVocale();
    }

    private void MarquerOuvert()
    {
        app.Messages.ConversationVisible = convOuverte;
        app.Messages.FilVisibleActif = fenetreVisible;
    }

    private void SurVisibilite(object sender, WindowVisibilityChangedEventArgs args)
    {
        fenetreVisible = args.Visible;
        if (uidOuvert is null) return;
        if (args.Visible)
        {
            minuterie.Start();
            app.Messages.FilVisibleActif = true;
            // Les images annulées quand la fenêtre s'est cachée sont redemandées par un nouveau dessin.
            Reconstruire(defilerEnBas: ProcheDuBas());
            _ = LireFilAsync(premiere: false);
        }
        else
        {
            minuterie.Stop();
            lectureFil?.Cancel();
            lectureFil?.Dispose();
            // The read token is replaced rather than nulled. The thread stays open while hidden,
            // and reads after the window reappears need a live token.
            lectureFil = new CancellationTokenSource();
            dialogueOuvert?.Hide();
            ArreterLectureVocale();
            app.Messages.FilVisibleActif = false;
        }
    }

    private async Task LireFilAsync(bool premiere)
    {
        // Only one thread read runs at a time. Timer ticks that arrive during a slow read are
        // dropped rather than queued, and nothing is read while the window is hidden.
        if (enLecture || uidOuvert is not { } uid || !fenetreVisible) return;
        var jeton = lectureFil?.Token ?? CancellationToken.None;
        var session = sessionFil;
        // Until one read has succeeded for this thread, every read starts from the beginning with
        // a null cursor instead of `curseur`.
        premiere |= !chargeFil;
        enLecture = true;
        try
        {
            var reponse = await Messagerie.LireFilAsync(app.Api, uid, premiere ? null : curseur, jeton);
            // A different thread may have been opened, or the read cancelled, while waiting. In
            // that case the response belongs to another thread and is discarded.
            if (uid != uidOuvert || jeton.IsCancellationRequested) return;
            if (!string.IsNullOrEmpty(reponse.Conv))
            {
                convOuverte = reponse.Conv;
                MarquerOuvert();
            }
            var moiConnu = moiUid is not null || reponse.Moi is null;
            if (moiUid is null) moiUid = reponse.Moi;
            nomOuvert = reponse.Avec?.Nom ?? nomOuvert;
            var nouveaux = reponse.Messages ?? [];
            var fusion = Messagerie.Fusionner(messages, nouveaux);
            // `moiConnu` is false when `moiUid` was only just learned from this response. Bubbles
            // drawn before that could not tell my messages apart, so the thread is redrawn even if
            // the merged list is unchanged.
            var majFil = premiere || !moiConnu || !fusion.SequenceEqual(messages);
            messages = fusion;
            ArreterVocalRetire();
            chargeFil = true;
            // If `CurseurSuivant` returns null, the previous cursor is kept so the next poll does
            // not restart from the beginning.
            curseur = Messagerie.CurseurSuivant(messages) ?? curseur;
            autreEcrit = reponse.Ecrit == true;
            AfficherEntete();
            if (majFil) Reconstruire(defilerEnBas: premiere || ProcheDuBas());
            _ = RafraichirIdentitesAuBesoinAsync();
        }
        catch (OperationCanceledException) { }
        catch (ErreurLandenia ex)
        {
            if (session == sessionFil)
                MontrerMessageFil(InfoBarSeverity.Warning, ex.Message);
        }
        finally
        {
            enLecture = false;
            // A thread opened while an earlier read was still running had its first read dropped
            // by the `enLecture` guard. When `sessionFil` has changed, the first read is run again
            // for the new thread so it does not stay empty until the next tick.
            if (session != sessionFil && sessionFil is not null && fenetreVisible)
                _ = LireFilAsync(premiere: true);
        }
    }

    /// <summary>
    /// Within 120 px of the bottom counts as at the bottom, so a redraw after polling keeps
    /// following new messages.
    /// </summary>
    private bool ProcheDuBas() => DefilementFil.ScrollableHeight - DefilementFil.VerticalOffset < 120;

    private void Reconstruire(bool defilerEnBas)
    {
        Fil.Children.Clear();
        foreach (var m in messages)
            Fil.Children.Add(Bulle(m));
        if (defilerEnBas)
            DispatcherQueue.TryEnqueue(() =>
                DefilementFil.ChangeView(null, DefilementFil.ScrollableHeight, null));
    }

    private UIElement Bulle(Services.Message m)
    {
        var moi = m.De == moiUid;
        var pile = new StackPanel { Spacing = 4 };
        if (m.EstRetire)
            pile.Children.Add(new TextBlock
            {
                Text = "Message retiré", Opacity = 0.7,
                FontStyle = Windows.UI.Text.FontStyle.Italic
            });
        else
        {
            if (m.Fichier is { } f)
                pile.Children.Add(PieceJointeVue(f));
            if (m.Sondage is { } sondage)
                pile.Children.Add(SondageVue(m, sondage));
            else if (!string.IsNullOrWhiteSpace(m.Texte))
                pile.Children.Add(new TextBlock
                {
                    Text = m.Texte, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true
                });
            if (m.Reactions?.Count > 0)
                pile.Children.Add(ReactionsVue(m));
        }
        var heure = Dates.Courte(m.Envoye) + (m.Modifie is null ? "" : " · modifié");
        var nom = moi ? surnomDuFilMoi : NomAvec;
        var pied = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        pied.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(nom) ? heure : nom + " · " + heure,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        if (!m.EstRetire)
            pied.Children.Add(ActionsVue(m));
        pile.Children.Add(pied);
        return new Border
        {
            Child = pile,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            MaxWidth = 520,
            HorizontalAlignment = moi ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources[
                moi ? "AccentFillColorSecondaryBrush" : "LayerFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    private FrameworkElement ActionsVue(Services.Message message)
    {
        var bouton = new DropDownButton { Content = "⋯", Padding = new Thickness(7, 2, 7, 2) };
        AutomationProperties.SetName(bouton, "Actions du message");
        var menu = new MenuFlyout();
        var reactions = new MenuFlyoutSubItem { Text = "Réagir" };
        foreach (var emoji in Messagerie.Emojis)
            reactions.Items.Add(ActionMenu(emoji,
                uid => EnvoyerAsync(uid, ct => Messagerie.ReagirAsync(app.Api, uid, message.Id, emoji, ct), defiler: false)));
        var moi = moiUid;
        if (moi is not null && message.Reactions?.Values.Any(uids => uids?.Contains(moi) == true) == true)
            reactions.Items.Add(ActionMenu("Enlever ma réaction",
                uid => EnvoyerAsync(uid, ct => Messagerie.ReagirAsync(app.Api, uid, message.Id, "", ct), defiler: false)));
        menu.Items.Add(reactions);
        var modifier = ActionMenu("Modifier", uid => ModifierMessageAsync(uid, message));
        var retirer = ActionMenu("Retirer pour tout le monde", uid => RetirerMessageAsync(uid, message));
        menu.Items.Add(modifier);
        menu.Items.Add(retirer);
        // Edit and retract rights are recomputed each time the menu opens, because `ActionsAuteur`
        // depends on the current time.
        menu.Opening += (_, _) =>
        {
            var (peutModifier, peutRetirer) = Messagerie.ActionsAuteur(message, moiUid, DateTimeOffset.UtcNow);
            modifier.Visibility = peutModifier ? Visibility.Visible : Visibility.Collapsed;
            retirer.Visibility = peutRetirer ? Visibility.Visible : Visibility.Collapsed;
        };
        bouton.Flyout = menu;
        return bouton;
    }

    private MenuFlyoutItem ActionMenu(string nom, Func<string, Task> action)
    {
        var item = new MenuFlyoutItem { Text = nom };
        item.Click += async (_, _) =>
        {
            // The open thread is read at click time, so a menu built for an earlier thread acts on
            // the current one or does nothing. `enEnvoi` allows only one send at a time.
            if (uidOuvert is { } uid && !enEnvoi)
                await action(uid);
        };
        return item;
    }

    private TextBlock ReactionsVue(Services.Message message)
    {
        var resume = message.Reactions!
            .Where(r => r.Value?.Count > 0)
            .Select(r =>
            {
                var texte = $"{r.Key} {r.Value!.Count}";
                var moi = moiUid;
                return texte + (moi is not null && r.Value.Contains(moi) ? " (vous)" : "");
            });
        return new TextBlock { Text = string.Join("   ", resume), TextWrapping = TextWrapping.Wrap };
    }

    private FrameworkElement SondageVue(Services.Message message, Sondage sondage)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = sondage.Question ?? "Sondage",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
        });
        var options = sondage.Options ?? [];
        var monUid = moiUid;
        var choix = monUid is not null && sondage.Votes?.TryGetValue(monUid, out var moi) == true
            ? moi : (int?)null;
        // At most six options are shown, matching the six fields in the poll dialog. `Votes` maps
        // a user id to an option index.
        for (var index = 0; index < options.Count && index < 6; index++)
        {
            // Each button needs its own copy of the index. The `for` variable is shared by all the
            // closures.
            var position = index;
            var votes = sondage.Votes?.Values.Count(vote => vote == position) ?? 0;
            var bouton = new Button
            {
                Content = new TextBlock
                {
                    Text = $"{options[index]} · {votes} vote{(votes == 1 ? "" : "s")}"
                        + (choix == position ? " · votre choix" : ""),
                    TextWrapping = TextWrapping.Wrap
                },
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            bouton.Click += async (_, _) =>
            {
                if (uidOuvert is { } uid)
                    await EnvoyerAsync(uid, ct => Messagerie.VoterAsync(app.Api, uid, message.Id, position, ct), defiler: false);
            };
            panel.Children.Add(bouton);
        }
        return panel;
    }

    private async Task ModifierMessageAsync(string uid, Services.Message message)
    {
        // The thread may change while the dialog is open. The send is skipped if `sessionFil` is
        // no longer the one captured here.
        var session = sessionFil;
        var texte = Champ("Message", Messagerie.TexteMax, message.Texte);
        texte.AcceptsReturn = true;
        texte.TextWrapping = TextWrapping.Wrap;
        texte.MaxHeight = 260;
        var dialogue = Dialogue("Modifier le message", texte, "Enregistrer");
        dialogue.IsPrimaryButtonEnabled = Messagerie.VerifierTexte(texte.Text) is null;
        texte.TextChanged += (_, _) =>
            dialogue.IsPrimaryButtonEnabled = Messagerie.VerifierTexte(texte.Text) is null;
        if (await AfficherDialogueAsync(dialogue) != ContentDialogResult.Primary
            || session != sessionFil) return;
        await EnvoyerAsync(uid, ct => Messagerie.ModifierTexteAsync(app.Api, uid, message.Id, texte.Text, ct), defiler: false);
    }

    private async Task RetirerMessageAsync(string uid, Services.Message message)
    {
        var session = sessionFil;
        var contenu = new TextBlock
        {
            Text = "Le message apparaîtra comme retiré dans la conversation.",
            TextWrapping = TextWrapping.Wrap
        };
        if (await AfficherDialogueAsync(Dialogue("Retirer ce message?", contenu, "Retirer pour tout le monde"))
            != ContentDialogResult.Primary || session != sessionFil) return;
        await EnvoyerAsync(uid, ct => Messagerie.RetirerAsync(app.Api, uid, message.Id, ct), defiler: false);
    }

    private async Task<ContentDialogResult> AfficherDialogueAsync(ContentDialog dialogue)
    {
        // Only one `ContentDialog` can be open at a time in a XAML root. Returning `None` makes
        // callers treat a blocked dialog as a cancel.
        if (dialogueOuvert is not null || sessionPage is null || !fenetreVisible)
            return ContentDialogResult.None;
        dialogue.XamlRoot = XamlRoot;
        dialogueOuvert = dialogue;
        try
        {
            return await dialogue.ShowAsync();
        }
        finally
        {
            dialogueOuvert = null;
        }
    }

    private static ContentDialog Dialogue(string titre, object contenu, string action) => new()
    {
        Title = titre,
        Content = contenu,
        PrimaryButtonText = action,
        CloseButtonText = "Annuler"
    };

    private static TextBox Champ(string etiquette, int limite, string? texte = null) => new()
    {
        Header = etiquette,
        MaxLength = limite,
        Text = texte ?? ""
    };

    private async void Sondage_Click(object sender, RoutedEventArgs e)
    {
        if (uidOuvert is not { } uid || enEnvoi) return;
        var session = sessionFil;
        var question = Champ("Question", 200);
        var options = Enumerable.Range(1, 6)
            .Select(i => Champ(i <= 2 ? $"Choix {i}" : $"Choix {i} (facultatif)", 80))
            .ToArray();
        var panel = new StackPanel { Spacing = 8, MinWidth = 280 };
        panel.Children.Add(question);
        foreach (var option in options) panel.Children.Add(option);
        var dialogue = Dialogue("Créer un sondage", new ScrollViewer { Content = panel, MaxHeight = 400 }, "Envoyer");
        dialogue.IsPrimaryButtonEnabled = false;
        // Send is enabled only with a question and at least two non-blank choices.
        void verifier(object s, TextChangedEventArgs args) =>
            dialogue.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(question.Text)
                && options.Count(o => !string.IsNullOrWhiteSpace(o.Text)) >= 2;
        question.TextChanged += verifier;
        foreach (var option in options) option.TextChanged += verifier;
        if (await AfficherDialogueAsync(dialogue) != ContentDialogResult.Primary || session != sessionFil)
            return;
        await EnvoyerAsync(uid, ct => Messagerie.CreerSondageAsync(
            app.Api, uid, question.Text, options.Select(o => o.Text), ct));
    }

    private async void Gif_Click(object sender, RoutedEventArgs e)
    {
        if (uidOuvert is not { } uid || enEnvoi || sessionFil is null) return;
        var session = sessionFil;
        // `vie` is cancelled once the dialog closes, so a search or preview still in flight stops
        // touching a closed dialog.
        using var vie = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        var recherche = Champ("Mots-clés", 60);
        var lancer = new Button { Content = "Rechercher", IsEnabled = false };
        var resultats = new ListView { MaxHeight = 120, DisplayMemberPath = "NomAffiche" };
        var apercu = new Image { MaxHeight = 100, MaxWidth = 220 };
        AutomationProperties.SetName(apercu, "Aperçu du GIF choisi");
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var pile = new StackPanel { Spacing = 8, MinWidth = 280 };
        foreach (UIElement element in (UIElement[])[recherche, lancer, info, resultats, apercu])
            pile.Children.Add(element);
        var dialogue = Dialogue("Choisir un GIF", pile, "Envoyer");
        dialogue.IsPrimaryButtonEnabled = false;
        CancellationTokenSource? chargementApercu = null;
        string? fournisseur = null;
        var enRecherche = false;

        recherche.TextChanged += (_, _) =>
            lancer.IsEnabled = !enRecherche && recherche.Text.Trim().Length >= 2;
        lancer.Click += async (_, _) =>
        {
            if (enRecherche) return;
            enRecherche = true;
            lancer.IsEnabled = false;
            // Clearing the results raises `SelectionChanged` with no item, which disables Send
            // until a new choice is made.
            resultats.ItemsSource = null;
            info.Text = "Recherche…";
            try
            {
                var reponse = await Messagerie.ChercherGifsAsync(app.Api, recherche.Text, vie.Token);
                if (vie.IsCancellationRequested) return;
                var liste = (reponse.Resultats ?? []).Where(g => !string.IsNullOrEmpty(g.Id)).ToList();
                fournisseur = reponse.Fournisseur;
                info.Text = liste.Count == 0 ? "Aucun GIF trouvé." : fournisseur ?? "";
                resultats.ItemsSource = liste;
            }
            catch (ErreurLandenia ex)
            {
                if (!vie.IsCancellationRequested) info.Text = ex.Message;
            }
            catch (OperationCanceledException) { }
            finally
            {
                enRecherche = false;
                lancer.IsEnabled = recherche.Text.Trim().Length >= 2;
            }
        };
        resultats.SelectionChanged += async (_, _) =>
        {
            // A newer selection cancels the previous preview so a slow older download cannot
            // replace the newer image.
            chargementApercu?.Cancel();
            chargementApercu?.Dispose();
            chargementApercu = null;
            apercu.Source = null;
            var choix = resultats.SelectedItem as GifCatalogue;
            dialogue.IsPrimaryButtonEnabled = choix is not null && !enRecherche;
            if (choix is null) return;
            info.Text = choix.Attribution.Length > 0 ? choix.Attribution : fournisseur ?? "";
            if (vie.IsCancellationRequested) return;
            chargementApercu = CancellationTokenSource.CreateLinkedTokenSource(vie.Token);
            var jeton = chargementApercu.Token;
            try
            {
                var (octets, _, type) = await Messagerie.ApercuGifAsync(app.Api, choix.Id, jeton);
                var image = await DecoderImageAsync(octets, type, 360);
                if (!jeton.IsCancellationRequested) apercu.Source = image;
            }
            catch (Exception)
            {
                if (!jeton.IsCancellationRequested) info.Text += " · Aperçu indisponible";
            }
        };

        var choixDialogue = await AfficherDialogueAsync(dialogue);
        vie.Cancel();
        // Disposed only after `vie.Cancel()` has cancelled the linked preview source.
        chargementApercu?.Dispose();
        if (choixDialogue != ContentDialogResult.Primary || session != sessionFil) return;
        // The chosen GIF is read after the dialog has closed, from the last selection.
        if (resultats.SelectedItem is GifCatalogue gif)
            await EnvoyerAsync(uid, ct => Messagerie.EnvoyerGifAsync(app.Api, uid, gif.Id, ct));
    }

    private static async Task<BitmapImage> DecoderImageAsync(byte[] octets, string type, int largeur)
    {
        // Only these image types are decoded. Anything else becomes an `ErreurLandenia` for the
        // caller.
        if (type is not ("image/gif" or "image/jpeg" or "image/png" or "image/webp"))
            throw new ErreurLandenia("Aperçu indisponible pour ce type de fichier.");
        using var flux = new InMemoryRandomAccessStream();
        await flux.WriteAsync(octets.AsBuffer());
        // `WriteAsync` leaves the position at the end, and the decoder reads from the current
        // position.
        flux.Seek(0);
        // `DecodePixelWidth` decodes at that width rather than full size. Only GIFs animate.
        var image = new BitmapImage { DecodePixelWidth = largeur, AutoPlay = type == "image/gif" };
        await image.SetSourceAsync(flux);
        return image;
    }

    private UIElement PieceJointeVue(PieceJointe f)
    {
        var conteneur = new StackPanel { Spacing = 4 };
        // Inline previews are limited to these extensions and to 8 MiB. A missing size counts as 0
        // and is allowed, and the download uses the same 8 MiB cap.
        if (f.EstImage && Messagerie.Extension(f.Nom) is "jpg" or "jpeg" or "png" or "webp" or "gif"
            && (f.Taille ?? 0) <= 8 * 1024 * 1024
            && convOuverte is { } conv)
        {
            var image = new Image
            {
                MaxHeight = 260, MaxWidth = 340,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            AutomationProperties.SetName(image, f.Gif?.Titre ?? f.NomAffiche);
            conteneur.Children.Add(image);
            _ = ChargerImageAsync(image, conv, f);
        }
        var ligne = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        ligne.Children.Add(new FontIcon { Glyph = f.Vocal == true ? "\uE720" : "\uE8A5", FontSize = 16 });
        if (f.Vocal == true && convOuverte is { } conversation)
            ligne.Children.Add(LecteurVocal(conversation, f));
        else
            ligne.Children.Add(new TextBlock
            {
                Text = (f.Gif?.Titre ?? f.NomAffiche) + " · " + f.TailleTexte,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 180,
                VerticalAlignment = VerticalAlignment.Center
            });
        var enregistrer = new HyperlinkButton { Content = "Enregistrer", Padding = new Thickness(4, 0, 4, 0) };
        enregistrer.Click += async (_, _) => await EnregistrerAsync(f);
        ligne.Children.Add(enregistrer);
        conteneur.Children.Add(ligne);
        if (f.Gif is { } giphy)
        {
            // A `GifCatalogue` is built only to reuse its `Attribution` text for stored GIF
            // details.
            var avertissement = new GifCatalogue(f.Id, giphy.Titre, giphy.Auteur, giphy.Licence).Attribution;
            if (avertissement.Length > 0)
                conteneur.Children.Add(new TextBlock
                {
                    Text = avertissement,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                });
        }
        return conteneur;
    }

    private async Task ChargerImageAsync(Image cible, string conv, PieceJointe f)
    {
        var cle = conv + "/" + f.Id;
        // The cache key `conv/id` is shared with voice playback keys. Cached images are reused
        // across redraws.
        if (images.TryGetValue(cle, out var image)) { cible.Source = image; return; }
        var jeton = lectureFil?.Token ?? CancellationToken.None;
        try
        {
            // At most two images download at once. A cancelled wait throws before the inner `try`,
            // so `Release` runs only after a successful wait.
            await limiteImages.WaitAsync(jeton);
            try
            {
                // Another waiter may have loaded the same image while this one waited, so the
                // cache is checked again.
                if (!images.TryGetValue(cle, out image))
                {
                    var (octets, _, type) = await Messagerie.TelechargerAsync(app.Api, conv, f.Id,
                        8 * 1024 * 1024, jeton: jeton);
                    image = await DecoderImageAsync(octets, type, 680);
                    if (jeton.IsCancellationRequested) return;
                    // The cache is emptied all at once when it reaches 48 entries, instead of
                    // evicting single images.
                    if (images.Count >= 48) images.Clear();
                    images[cle] = image;
                }
                cible.Source = image;
            }
            finally { limiteImages.Release(); }
        }
        catch (Exception) { } // une image illisible n'empêche pas la lecture
    }

    // ---------------- Envoi ----------------
    private async void Brouillon_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            return; // Maj + Entrée insère un retour à la ligne.
        // The box accepts returns, so the key is marked handled to stop Enter from also inserting
        // a newline.
        e.Handled = true;
        await EnvoyerTexteAsync();
    }

    private async void Envoyer_Click(object sender, RoutedEventArgs e) => await EnvoyerTexteAsync();

    private async Task EnvoyerTexteAsync()
    {
        if (enEnvoi || uidOuvert is not { } uid) return;
        var texte = Brouillon.Text;
        if (Messagerie.VerifierTexte(texte) is { } erreur)
        {
            MontrerMessageFil(InfoBarSeverity.Warning, erreur);
            return;
        }
        await EnvoyerAsync(uid, ct => Messagerie.EnvoyerTexteAsync(app.Api, uid, texte, ct),
            brouillonEnvoye: texte);
    }

    private async void Photo_Click(object sender, RoutedEventArgs e) =>
        await ChoisirEtEnvoyerAsync([".jpg", ".jpeg", ".png", ".webp", ".gif", ".heic"]);

    private async void Fichier_Click(object sender, RoutedEventArgs e) =>
        await ChoisirEtEnvoyerAsync(["*"]);

    private async Task ChoisirEtEnvoyerAsync(string[] filtres)
    {
        if (enEnvoi || uidOuvert is not { } uid || app.Fenetre is null) return;
        var session = sessionFil;
        var selecteur = new FileOpenPicker();
        // In a desktop WinUI app the picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(selecteur, WindowNative.GetWindowHandle(app.Fenetre));
        foreach (var filtre in filtres) selecteur.FileTypeFilter.Add(filtre);
        var fichier = await selecteur.PickSingleFileAsync();
        if (fichier is null || session != sessionFil) return;
        long taille;
        try { taille = new FileInfo(fichier.Path).Length; }
        catch (Exception)
        {
            MontrerMessageFil(InfoBarSeverity.Error, "Impossible de lire ce fichier.");
            return;
        }
        // Size and name are checked before the whole file is read into memory.
        var erreur = Messagerie.VerifierPieceJointe(fichier.Name, taille);
        if (erreur is not null)
        {
            MontrerMessageFil(InfoBarSeverity.Warning, erreur);
            return;
        }
        var legende = Brouillon.Text;
        // The same limit as the edit field.
        if (legende.Length > Messagerie.TexteMax)
        {
            MontrerMessageFil(InfoBarSeverity.Warning, "Le texte est trop long pour accompagner le fichier.");
            return;
        }
        byte[] octets;
        try { octets = await File.ReadAllBytesAsync(fichier.Path); }
        catch (Exception)
        {
            MontrerMessageFil(InfoBarSeverity.Error, "Impossible de lire ce fichier.");
            return;
        }
        // Reading a large file can take a while, so the thread is checked again before sending.
        if (session != sessionFil) return;
        await EnvoyerAsync(uid,
            ct => Messagerie.EnvoyerFichierAsync(app.Api, uid, fichier.Name, octets, legende, ct),
            brouillonEnvoye: legende);
    }

    private async Task EnvoyerAsync(string uid, Func<CancellationToken, Task<Services.Message>> envoi,
        bool defiler = true, string? brouillonEnvoye = null)
    {
        if (enEnvoi || uid != uidOuvert || sessionFil is null) return;
        var jeton = sessionFil.Token;
        enEnvoi = true;
        BoutonEnvoyer.IsEnabled = BoutonAjouter.IsEnabled = false;
        MessageFil.IsOpen = false;
        try
        {
            var recu = await envoi(jeton);
            if (jeton.IsCancellationRequested) return;
            // The draft is cleared only if it is still the text that was sent. Anything typed
            // while sending is kept.
            if (brouillonEnvoye is not null && Brouillon.Text == brouillonEnvoye)
                Brouillon.Text = "";
            // The returned message is merged right away instead of waiting for the next poll.
            messages = Messagerie.Fusionner(messages, [recu]);
            ArreterVocalRetire();
            Reconstruire(defiler);
            // A first message to a contact creates a conversation that is not yet listed, so the
            // list is refreshed.
            if (!conversations.Any(c => c.Avec.Uid == uid))
                _ = ActualiserAsync();
        }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested) { }
        catch (EnvoiIncertain ex)
        {
            if (jeton.IsCancellationRequested) return;
            MontrerMessageFil(InfoBarSeverity.Warning, ex.Message);
            await LireFilAsync(premiere: false);
        }
        catch (ErreurLandenia ex)
        {
            if (!jeton.IsCancellationRequested)
                MontrerMessageFil(InfoBarSeverity.Error, ex.Message);
        }
        finally
        {
            enEnvoi = false;
            BoutonEnvoyer.IsEnabled = BoutonAjouter.IsEnabled = true;
        }
    }

    private async Task EnregistrerAsync(PieceJointe f)
    {
        if (convOuverte is not { } conv) return;
        try
        {
            var (octets, nom, _) = await Messagerie.TelechargerAsync(app.Api, conv, f.Id,
                Messagerie.PieceJointeMax, true, lectureFil?.Token ?? CancellationToken.None);
            var dossier = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "Landenia");
            Directory.CreateDirectory(dossier);
            var nomFinal = Messagerie.NomLocalSur(nom ?? f.Nom);
            var chemin = Path.Combine(dossier, nomFinal);
            var n = 2;
            // Existing files are never overwritten. For example, "photo.jpg" becomes "photo
            // (2).jpg", then "photo (3).jpg".
            while (File.Exists(chemin))
            {
                chemin = Path.Combine(dossier,
                    $"{Path.GetFileNameWithoutExtension(nomFinal)} ({n}){Path.GetExtension(nomFinal)}");
                n++;
            }
            await File.WriteAllBytesAsync(chemin, octets);
            MontrerMessageFil(InfoBarSeverity.Success, "Enregistré dans Téléchargements\\Landenia : " + Path.GetFileName(chemin));
        }
        catch (ErreurLandenia ex)
        {
            MontrerMessageFil(InfoBarSeverity.Error, ex.Message);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            MontrerMessageFil(InfoBarSeverity.Error, "Le fichier n'a pas pu être enregistré.");
        }
    }

    private async void Vocal_Click(object sender, RoutedEventArgs e)
    {
        if (uidOuvert is not { } uid || enEnvoi || sessionFil is null || dialogueOuvert is not null) return;
        var session = sessionFil;
        ArreterLectureVocale();
        MediaCapture? capture = null;
        using var flux = new InMemoryRandomAccessStream();
        var demarrer = new Button { Content = "Démarrer le micro" };
        var arreter = new Button { Content = "Arrêter", IsEnabled = false };
        var pile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pile.Children.Add(demarrer);
        pile.Children.Add(arreter);
        var etat = new TextBlock { Text = "La voix reste sur cet appareil jusqu’à l’envoi.", TextWrapping = TextWrapping.Wrap };
        var contenu = new StackPanel { Spacing = 12, MinWidth = 280 };
        contenu.Children.Add(pile);
        contenu.Children.Add(etat);
        var dialogue = Dialogue("Enregistrer un vocal", contenu, "Envoyer");
        dialogue.IsPrimaryButtonEnabled = false;
        var temps = new Stopwatch();
        var minuterieVocale = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        var transition = Task.CompletedTask;
        var enCours = false;
        var duree = 0d;
        // `transition` keeps the last start or stop task, so the code after the dialog can wait
        // for it before reading the stream.
        demarrer.Click += (_, _) => transition = DemarrerVocalAsync();
        arreter.Click += (_, _) => transition = ArreterVocalAsync();
        minuterieVocale.Tick += (_, _) =>
        {
            etat.Text = "Enregistrement en cours · " + DureeAffichee(temps.Elapsed.TotalSeconds);
            // Recording stops itself at 599 seconds. `DureeAffichee` clamps to 600, so the timer
            // never shows more than "10:00".
            if (temps.Elapsed.TotalSeconds >= 599)
                transition = ArreterVocalAsync();
        };

        void LibererCapture()
        {
            capture?.Dispose();
            capture = null;
        }

        async Task DemarrerVocalAsync()
        {
            demarrer.IsEnabled = false;
            etat.Text = "Ouverture du micro…";
            try
            {
                capture = new MediaCapture();
                await capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Audio,
                    MediaCategory = MediaCategory.Other
                });
                // The thread may have changed or the window been hidden during microphone setup.
                // Recording then does not start, and the `finally` below disposes the capture
                // because `enCours` is still false.
                if (session != sessionFil || !fenetreVisible) return;
                await capture.StartRecordToStreamAsync(MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Low), flux);
                enCours = true;
                temps.Start();
                arreter.IsEnabled = true;
                etat.Text = "Enregistrement en cours · 0:00";
                minuterieVocale.Start();
            }
            catch (Exception)
            {
                etat.Text = "Micro indisponible. Vérifiez le micro et son autorisation dans les paramètres Windows.";
            }
            finally
            {
                if (!enCours) LibererCapture();
            }
        }

        async Task ArreterVocalAsync()
        {
            // The button and the timer can both ask to stop. Clearing `enCours` first makes the
            // second request return.
            if (!enCours) return;
            enCours = false;
            minuterieVocale.Stop();
            temps.Stop();
            arreter.IsEnabled = false;
            try
            {
                await capture!.StopRecordAsync();
                duree = Messagerie.DureeVocale(temps.Elapsed.TotalSeconds);
                // The recording is checked like any attachment before Send is enabled.
                var erreur = Messagerie.VerifierPieceJointe("Vocal.m4a", (long)flux.Size);
                if (erreur is not null) throw new ErreurLandenia(erreur);
                etat.Text = "Vocal prêt · " + DureeAffichee(duree);
                dialogue.IsPrimaryButtonEnabled = true;
            }
            catch (ErreurLandenia ex)
            {
                etat.Text = ex.Message;
            }
            catch (Exception)
            {
                etat.Text = "L’enregistrement du vocal a échoué.";
            }
            finally
            {
                LibererCapture();
            }
        }

        var resultat = await AfficherDialogueAsync(dialogue);
        minuterieVocale.Stop();
        await transition;
        // The dialog may close while recording. Recording is stopped so the microphone is released
        // before anything else happens.
        if (enCours)
            await ArreterVocalAsync();
        if (resultat != ContentDialogResult.Primary || session != sessionFil)
            return;
        try
        {
            using var lecture = flux.GetInputStreamAt(0);
            using var reader = new DataReader(lecture);
            var taille = (uint)flux.Size;
            // The whole in-memory recording is loaded in one call. A short read is treated as a
            // failure.
            if (await reader.LoadAsync(taille) != taille)
                throw new InvalidDataException();
            var octets = new byte[(int)taille];
            reader.ReadBytes(octets);
            if (session != sessionFil) return;
            await EnvoyerAsync(uid, ct => Messagerie.EnvoyerVocalAsync(app.Api, uid, "Vocal.m4a", octets, duree, ct));
        }
        catch (Exception)
        {
            if (session == sessionFil)
                MontrerMessageFil(InfoBarSeverity.Error, "Impossible de lire l’enregistrement.");
        }
    }

    private void AfficherEntete()
    {
        if (uidOuvert is null) return;
        DetailTitre.Text = NomAvec;
        var statut = Messagerie.StatutAffiche(
            contactsLandenia.GetValueOrDefault(uidOuvert)?.Statut, DateTimeOffset.UtcNow);
        // Status and the typing notice are joined with " · " when present. The line is hidden when
        // both are missing.
        var details = new[] { statut, autreEcrit ? "En train d’écrire…" : null }.OfType<string>();
        DetailInfo.Text = string.Join(" · ", details);
        DetailInfo.Visibility = DetailInfo.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AppliquerContacts(ContactsReponse reponse)
    {
        // Entries without a uid are dropped. For duplicate uids the first entry is kept.
        contactsLandenia = (reponse.Contacts ?? [])
            .Where(c => !string.IsNullOrEmpty(c.Uid))
            .GroupBy(c => c.Uid!)
            .ToDictionary(g => g.Key, g => g.First());
        monStatut = reponse.Moi?.Statut;
        // A `moiUid` already known is never replaced.
        moiUid ??= reponse.Moi?.Uid;
        AfficherMonStatut();
        AfficherEntete();
    }

    private void AfficherMonStatut()
    {
        BoutonStatut.Content = Messagerie.StatutAffiche(monStatut, DateTimeOffset.UtcNow) ?? "Mon statut";
        AutomationProperties.SetName(BoutonStatut, $"Mon statut, {BoutonStatut.Content}");
    }

    private Task RafraichirIdentitesAuBesoinAsync()
        => DateTimeOffset.UtcNow >= prochainChargementIdentites
            ? RafraichirIdentitesAsync() : Task.CompletedTask;

    private async Task RafraichirIdentitesAsync()
    {
        // Calls come after every poll, so overlapping loads are skipped. Another load is allowed
        // one minute after this one starts.
        if (sessionPage is null || chargeIdentites) return;
        chargeIdentites = true;
        prochainChargementIdentites = DateTimeOffset.UtcNow.AddMinutes(1);
        if (uidOuvert is { } conversation && sessionFil is { } fil && chargeFil)
            _ = RafraichirMonSurnomAsync(conversation, fil.Token);
        var jeton = sessionPage.Token;
        // A local nickname or status change made while loading increments `revisionIdentites`. The
        // older server data is then discarded here.
        var revision = revisionIdentites;
        // Both requests start before awaiting, so they run together.
        Task<ContactsReponse> lireContacts = Messagerie.ContactsAsync(app.Api, jeton);
        Task<Dictionary<string, string>> lireSurnoms = Messagerie.SurnomsAsync(app.Api, jeton: jeton);
        try
        {
            try
            {
                // `WhenAll` rethrows only the first failure. Each task is checked below, so one
                // successful request is still applied.
                await Task.WhenAll(lireContacts, lireSurnoms);
            }
            catch (ErreurLandenia) { }
            catch (OperationCanceledException) { }
            if (jeton.IsCancellationRequested || revision != revisionIdentites)
                return;
            if (lireContacts.IsCompletedSuccessfully)
                AppliquerContacts(lireContacts.Result);
            if (lireSurnoms.IsCompletedSuccessfully)
            {
                // The name is captured before nicknames change, to tell whether the bubbles need
                // redrawing.
                var ancienNom = NomAvec;
                surnoms = lireSurnoms.Result;
                Afficher(conversations);
                AfficherEntete();
                // Bubbles are redrawn only when the other person's displayed name changed.
                if (ancienNom != NomAvec) Reconstruire(defilerEnBas: false);
            }
        }
        finally
        {
            chargeIdentites = false;
        }
    }

    private async Task RafraichirMonSurnomAsync(string uid, CancellationToken jeton)
    {
        var revision = revisionIdentites;
        try
        {
            var affiches = await Messagerie.SurnomsAsync(app.Api, uid, jeton);
            if (jeton.IsCancellationRequested || revision != revisionIdentites || moiUid is null) return;
            var surnom = affiches.GetValueOrDefault(moiUid);
            // Bubbles are redrawn only when my nickname in this thread changed.
            if (surnomDuFilMoi == surnom) return;
            surnomDuFilMoi = surnom;
            Reconstruire(defilerEnBas: false);
        }
        catch (ErreurLandenia) { }
        catch (OperationCanceledException) { }
    }

    private async void Surnoms_Click(object sender, RoutedEventArgs e)
    {
        if (uidOuvert is not { } uid || moiUid is not { } moi || sessionFil is null || dialogueOuvert is not null)
            return;
        var jeton = sessionFil.Token;
        try
        {
            var existants = await Messagerie.SurnomsAsync(app.Api, uid, jeton);
            if (jeton.IsCancellationRequested) return;
            // Index 0 is the other person and index 1 is me, the same mapping used when saving.
            var pour = new ComboBox { Header = "Personne", ItemsSource = new[] { nomOuvert ?? uid, "Moi" }, SelectedIndex = 0 };
            var champ = Champ("Surnom (laisser vide pour l’enlever)", 40, existants.GetValueOrDefault(uid));
            pour.SelectionChanged += (_, _) =>
                champ.Text = existants.GetValueOrDefault(pour.SelectedIndex == 1 ? moi : uid) ?? "";
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(pour);
            panel.Children.Add(champ);
            panel.Children.Add(new TextBlock
            {
                Text = "Vous verrez tous les deux ce surnom.",
                TextWrapping = TextWrapping.Wrap
            });
            if (await AfficherDialogueAsync(Dialogue("Surnoms de la conversation", panel, "Enregistrer"))
                != ContentDialogResult.Primary || jeton.IsCancellationRequested) return;
            var resultat = await Messagerie.ChangerSurnomAsync(
                app.Api, uid, pour.SelectedIndex == 1 ? moi : uid, champ.Text, jeton);
            if (jeton.IsCancellationRequested) return;
            // Invalidates identity loads still running, so they cannot overwrite this result.
            revisionIdentites++;
            surnomDuFilMoi = resultat.GetValueOrDefault(moi);
            // The returned map is authoritative: a uid absent from it means that nickname was
            // removed.
            if (resultat.TryGetValue(uid, out var nouveau))
                surnoms[uid] = nouveau;
            else
                surnoms.Remove(uid);
            Afficher(conversations);
            AfficherEntete();
            Reconstruire(defilerEnBas: false);
        }
        catch (ErreurLandenia ex)
        {
            if (!jeton.IsCancellationRequested) MontrerMessageFil(InfoBarSeverity.Error, ex.Message);
        }
        catch (OperationCanceledException) { }
    }

    private async void Statut_Click(object sender, RoutedEventArgs e)
    {
        if (sessionPage is null || dialogueOuvert is not null) return;
        BoutonStatut.IsEnabled = false;
        var jeton = sessionPage.Token;
        try
        {
            var contacts = await Messagerie.ContactsAsync(app.Api, jeton);
            if (jeton.IsCancellationRequested) return;
            AppliquerContacts(contacts);
            // `null` at index 0 lines up with "Aucun statut". An unknown current code gives -1,
            // which `Math.Max` turns into 0.
            string?[] codes = [null, .. Messagerie.Statuts.Keys];
            var choix = new ComboBox
            {
                Header = "Statut",
                ItemsSource = new[] { "Aucun statut" }.Concat(Messagerie.Statuts.Values).ToArray(),
                SelectedIndex = Math.Max(0, Array.IndexOf(codes, monStatut?.Code))
            };
            var duree = new NumberBox
            {
                Header = "Durée en heures (facultative)",
                Minimum = 1, Maximum = 24, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                IsEnabled = choix.SelectedIndex > 0
            };
            if (DateTimeOffset.TryParse(monStatut?.Jusqua, out var fin) && fin > DateTimeOffset.UtcNow)
                duree.Value = Math.Clamp(Math.Ceiling((fin - DateTimeOffset.UtcNow).TotalHours), 1, 24);
            choix.SelectionChanged += (_, _) => duree.IsEnabled = choix.SelectedIndex > 0;
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(choix);
            panel.Children.Add(duree);
            if (await AfficherDialogueAsync(Dialogue("Mon statut", panel, "Enregistrer"))
                != ContentDialogResult.Primary || jeton.IsCancellationRequested) return;
            var code = codes[Math.Max(0, choix.SelectedIndex)];
            // An empty `NumberBox` holds NaN, which sends no duration. "No status" never sends one
            // either.
            int? heures = code is not null && !double.IsNaN(duree.Value)
                ? (int)Math.Round(duree.Value) : null;
            var statut = await Messagerie.ChangerStatutAsync(app.Api, code, heures, jeton);
            if (jeton.IsCancellationRequested) return;
            monStatut = statut;
            revisionIdentites++;
            AfficherMonStatut();
        }
        catch (ErreurLandenia ex)
        {
            if (!jeton.IsCancellationRequested) MontrerMessage(ex.Message);
        }
        catch (OperationCanceledException) { }
        finally { BoutonStatut.IsEnabled = true; }
    }

    /// <summary>
    /// The nickname takes precedence over the server name, which takes precedence over the uid.
    /// </summary>
    private string NomAvec => uidOuvert is null ? ""
        : surnoms.GetValueOrDefault(uidOuvert) ?? nomOuvert ?? uidOuvert;

    /// <summary>
    /// For example, 75 seconds shows "1:15". Values are clamped to 0–600 seconds.
    /// </summary>
    private static string DureeAffichee(double secondes)
        => TimeSpan.FromSeconds(Math.Clamp(secondes, 0, Messagerie.VocalMax)).ToString(@"m\:ss");

    private async void Brouillon_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (restaureBrouillon || uidOuvert is not { } uid || sessionFil is null) return;
        var texte = Brouillon.Text;
        // Drafts are kept per contact for as long as the page is shown. An empty draft is removed.
        if (brouillons.GetValueOrDefault(uid) == texte) return;
        if (texte.Length == 0) brouillons.Remove(uid);
        else brouillons[uid] = texte;
        // Only one typing signal is in flight at a time, none is sent while hidden, and
        // `cadenceEcriture` decides how often one goes out.
        if (signaleEcriture || !fenetreVisible || !cadenceEcriture.Autoriser(texte)) return;
        signaleEcriture = true;
        // The read token is preferred, so hiding the window cancels a pending signal.
        try { await Messagerie.SignalerEcritAsync(app.Api, uid, lectureFil?.Token ?? sessionFil!.Token); }
        catch (ErreurLandenia) { }
        catch (OperationCanceledException) { }
        finally { signaleEcriture = false; }
    }

    /// <summary>Affiche un message d'état, même sans conversation ouverte.</summary>
    private void MontrerMessage(string texte)
    {
        Message.Severity = InfoBarSeverity.Error;
        Message.Message = texte;
        Message.IsOpen = true;
    }

    private void MontrerMessageFil(InfoBarSeverity gravite, string texte)
    {
        MessageFil.Severity = gravite;
        MessageFil.Message = texte;
        MessageFil.IsOpen = true;
    }
}
