using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>
/// Page de demande d'aide : un problème décrit en quelques mots, une capture
/// d'écran et des photos optionnelles, et la fiche technique jointe en un clic
/// pour aller à l'essentiel.
/// </summary>
public sealed partial class AidePage : Page
{
    private const int PhotosMax = 10;

    private readonly App app = App.Courant;
    private readonly Reglages reglages = Reglages.Lire();
    private readonly List<byte[]> photos = [];
    private readonly ObservableCollection<string> nomsPhotos = [];
    private byte[]? capture;
    private FicheTechnique? fiche;
    private string? diagnostic;

    public AidePage()
    {
        InitializeComponent();
        ListePhotos.ItemsSource = nomsPhotos;
        Telephone.Text = reglages.Telephone;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        if (e.Parameter is byte[] image)
        {
            try
            {
                await MontrerCaptureAsync(image);
                AvecCapture.IsChecked = true;
            }
            catch (Exception)
            {
                MontrerMessage(InfoBarSeverity.Warning,
                    "La capture n'a pas pu être affichée. Reprenez-la.");
            }
        }

        if (e.Parameter is DiagnosticAJoindre proposition && !string.IsNullOrWhiteSpace(proposition.Texte))
        {
            diagnostic = proposition.Texte;
            DiagnosticTexte.Text = proposition.Texte;
            CarteDiagnostic.Visibility = Visibility.Visible;
            // Left unchecked so the diagnostic is attached only if the user opts in.
            AvecDiagnostic.IsChecked = false; // laissé au choix de l'utilisatrice
        }

        try
        {
            fiche = await FicheTechnique.LireAsync();
        }
        catch (Exception)
        {
            FicheResume.Text = "La fiche technique n'a pas pu être lue.";
            // On failure the sheet stays null, and sending then leaves it out even when its box is
            // checked.
            return;
        }
        // Filled only when empty, so a device name the user already typed is not overwritten.
        if (string.IsNullOrWhiteSpace(Appareil.Text))
        {
            Appareil.Text = fiche.Appareil;
        }
        // Keeps only the text before the first comma of the memory value, or the whole value if it
        // has no comma.
        FicheResume.Text =
            $"{fiche.Appareil} · {fiche.Windows} · {fiche.Memoire.Split(',')[0]} de mémoire · " +
            $"{fiche.NombreErreurs} erreur(s) de Windows dans les dernières 24 h (souvent sans gravité : " +
            "elles aident Bastien à trouver la cause).";
        // Uses the same 1800 limit as the sent text, so the preview matches what gets attached.
        FicheTexte.Text = fiche.EnTexte(1800);
    }

    private void AvecCapture_Change(object sender, RoutedEventArgs e)
    {
        bool actif = AvecCapture.IsChecked == true;
        ZoneCapture.Visibility = actif ? Visibility.Visible : Visibility.Collapsed;
        if (actif && capture == null)
        {
            CaptureTexte.Text = "Landenia va se cacher une seconde pour prendre ce qui est à l'écran derrière lui.";
        }
    }

    private async void PrendreCapture_Click(object sender, RoutedEventArgs e)
    {
        BoutonCapture.IsEnabled = false;
        try
        {
            var image = await app.PrendreCaptureAsync();
            await MontrerCaptureAsync(image);
        }
        catch (Exception)
        {
            CaptureTexte.Text = "La capture n'a pas fonctionné. Réessayez.";
        }
        finally
        {
            BoutonCapture.IsEnabled = true;
        }
    }

    private async Task MontrerCaptureAsync(byte[] octets)
    {
        capture = octets;
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        using var flux = new MemoryStream(octets);
        await image.SetSourceAsync(flux.AsRandomAccessStream());
        Apercu.Source = image;
        // Integer division: 1,536,000 bytes shows as 1500 Ko, and anything under 1024 bytes shows
        // 0.
        CaptureTexte.Text = $"Capture prête ({octets.Length / 1024} Ko). Vérifiez qu'il n'y a rien de privé à l'écran.";
        BoutonCapture.Content = "Reprendre la capture";
    }

    private async void AjouterPhotos_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selecteur = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            foreach (var extension in new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" })
            {
                selecteur.FileTypeFilter.Add(extension);
            }
            // The picker needs the window handle in a desktop WinUI app.
            InitializeWithWindow.Initialize(selecteur, WindowNative.GetWindowHandle(app.Fenetre!));

            var choisis = await selecteur.PickMultipleFilesAsync();
            if (choisis == null)
            {
                return;
            }
            // This counts files from the current selection only, including ones that fail. The
            // warning therefore names the position within this pick, not within the stored list.
            int numero = 0;
            foreach (var fichier in choisis)
            {
                // Checked before each file, so the cap of 10 holds across several selections. The
                // screen capture is not counted.
                if (photos.Count >= PhotosMax)
                {
                    MontrerMessage(InfoBarSeverity.Informational,
                        $"{PhotosMax} photos au maximum (en plus de la capture d'écran).");
                    break;
                }
                numero++;
                try
                {
                    string chemin = fichier.Path;
                    // WaitAsync only stops waiting after 30 seconds; it does not cancel the read.
                    // The resulting TimeoutException is caught below, and the photo is skipped.
                    byte[] octets = await Task.Run(() => Capture.Photo(chemin))
                        .WaitAsync(TimeSpan.FromSeconds(30)); // photo d'un disque réseau : jamais d'attente infinie
                    photos.Add(octets);
                    nomsPhotos.Add($"📷 {Confidentialite.LibellePhoto(photos.Count, octets.Length)}");
                }
                catch (Exception)
                {
                    MontrerMessage(InfoBarSeverity.Warning,
                        $"Impossible de lire la photo {numero} de cette sélection.");
                }
            }
        }
        catch (Exception)
        {
            MontrerMessage(InfoBarSeverity.Warning, "Le choix des photos n'a pas fonctionné. Réessayez.");
        }
        finally
        {
            // Runs even after an error, so the remove button always matches whether photos are
            // held.
            BoutonRetirer.Visibility =
                photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void RetirerPhotos_Click(object sender, RoutedEventArgs e)
    {
        photos.Clear();
        nomsPhotos.Clear();
        BoutonRetirer.Visibility = Visibility.Collapsed;
    }

    private async void Envoyer_Click(object sender, RoutedEventArgs e)
    {
        // Clears any earlier message so that no stale warning stays visible.
        Message.IsOpen = false;
        string sujet = Sujet.Text.Trim();
        string description = Description.Text.Trim();
        if (sujet.Length == 0)
        {
            MontrerMessage(InfoBarSeverity.Warning, "Écrivez en quelques mots votre problème.");
            Sujet.Focus(FocusState.Programmatic);
            return;
        }
        if (description.Length < 10)
        {
            MontrerMessage(InfoBarSeverity.Warning, "Décrivez un peu plus ce qui se passe (au moins quelques mots).");
            Description.Focus(FocusState.Programmatic);
            return;
        }
        if (AvecCapture.IsChecked == true && capture == null)
        {
            MontrerMessage(InfoBarSeverity.Warning, "Prenez la capture d'écran, ou décochez la case.");
            return;
        }

        string texte = description;
        if (AvecFiche.IsChecked == true && fiche != null)
        {
            texte += "\n\n" + fiche.EnTexte(1800);
        }
        texte = Billets.AvecDiagnostic(texte, AvecDiagnostic.IsChecked == true ? diagnostic : null);

        var images = new List<byte[]>();
        // A capture that was taken is dropped if its box was unchecked afterwards. When kept, it
        // always comes before the photos.
        if (AvecCapture.IsChecked == true && capture != null)
        {
            images.Add(capture);
        }
        images.AddRange(photos);

        // The limit counts the whole text after the technical sheet, its two newlines and any
        // diagnostic are appended, not just the description.
        if (texte.Length > Billets.DescriptionMax)
        {
            MontrerMessage(InfoBarSeverity.Warning,
                $"Le texte complet fait {texte.Length} caractères (4000 au maximum). " +
                "Raccourcissez votre description ou décochez la fiche technique ou le diagnostic.");
            return;
        }
        // The limit applies to the raw bytes of all images together. For example, a 1.2 MB capture
        // plus two 1.2 MB photos is 3.6 MB, so the send is refused.
        if (images.Sum(i => i.Length) > Capture.TotalMax)
        {
            MontrerMessage(InfoBarSeverity.Warning,
                "Les images sont trop lourdes pour un seul envoi. Retirez une ou deux photos.");
            return;
        }

        // The phone number is saved before sending, so it is kept even if ticket creation fails.
        reglages.Telephone = Telephone.Text.Trim();
        reglages.Ecrire();
        // Disabling the send button during the request prevents a second ticket from a double
        // click.
        EnAttente(true);
        try
        {
            var billet = await Billets.CreerAsync(
                app.Api, sujet, Appareil.Text.Trim(), texte, Telephone.Text.Trim(), images);
            // Le billet a bien été ouvert : on y va tout de suite.
            app.Fenetre?.Naviguer("billets", billet?.Id);
        }
        catch (ErreurLandenia ex)
        {
            MontrerMessage(InfoBarSeverity.Error, ex.Message);
        }
        finally
        {
            EnAttente(false);
        }
    }

    private void EnAttente(bool oui)
    {
        BoutonEnvoyer.IsEnabled = !oui;
        Attente.IsActive = oui;
        Attente.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MontrerMessage(InfoBarSeverity gravite, string texte)
    {
        Message.Severity = gravite;
        Message.Message = texte;
        Message.IsOpen = true;
    }
}
