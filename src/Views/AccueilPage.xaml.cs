using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

/// <summary>L'accueil, où arrive la première connexion.</summary>
public sealed partial class AccueilPage : Page
{
    private readonly App app = App.Courant;

    public AccueilPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        try
        {
            Salut.Text = $"Bonjour {(await app.ChargerMoiAsync()).Prenom} !";
        }
        catch (ErreurLandenia erreur)
        {
            // Le message prend la place du salut : la page dit pourquoi le compte n'a pas été lu.
            Salut.Text = erreur.Message;
        }
    }
}
