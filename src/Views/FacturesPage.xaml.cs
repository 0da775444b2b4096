using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Landenia.Services;

namespace Landenia.Views;

public sealed partial class FacturesPage : Page
{
    private readonly LandeniaApi api = App.Courant.Api;
    private bool enCours;

    public FacturesPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        await ActualiserAsync();
    }

    private async void Actualiser_Click(object sender, RoutedEventArgs e)
    {
        await ActualiserAsync();
    }

    private async Task ActualiserAsync()
    {
        // Skips a call made while a load is still running, such as a click during the navigation
        // load, so two results never race into Liste.
        if (enCours)
        {
            return;
        }

        enCours = true;
        Chargement.IsActive = true;
        Actualiser.IsEnabled = false;
        // Hides the previous error. On failure, Liste and Vide keep what the last successful load
        // set.
        Message.IsOpen = false;
        try
        {
            List<Facture> factures = await Factures.MesFacturesAsync(api);
            Liste.ItemsSource = factures;
            Vide.Visibility = factures.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ErreurLandenia ex)
        {
            Message.Message = ex.Message;
            Message.IsOpen = true;
        }
        finally
        {
            Chargement.IsActive = false;
            Actualiser.IsEnabled = true;
            enCours = false;
        }
    }
}
