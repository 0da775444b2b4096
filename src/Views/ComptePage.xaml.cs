using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>Le compte Landenia : qui est connecté, et la déconnexion.</summary>
public sealed partial class ComptePage : Page
{
    private readonly App app = App.Courant;

    public ComptePage()
    {
        InitializeComponent();
        Version.Text = "Landenia pour Windows, version " +
                       typeof(App).Assembly.GetName().Version?.ToString(3);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        try
        {
            Moi moi = await app.ChargerMoiAsync();
            Nom.Text = moi.NomAffiche;
            Utilisateur.Text = "Identifiant : " + moi.Utilisateur;
            Role.Text = moi.Admin ? "Administrateur Landenia" : "Compte Landenia";
        }
        catch (ErreurLandenia erreur)
        {
            // Only ErreurLandenia is caught here. Its message takes the name's place, so the page
            // still says why the account did not load.
            Nom.Text = erreur.Message;
        }
    }

    private async void SeDeconnecter_Click(object sender, RoutedEventArgs e)
    {
        var choix = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Se déconnecter ?",
            Content = "Landenia oubliera votre connexion sur cet ordinateur.",
            PrimaryButtonText = "Se déconnecter",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        // Cancel is the default button, so Enter, Escape or closing the dialog all keep the
        // session.
        if (await choix.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        await app.Connexion.SeDeconnecterAsync();
    }
}
