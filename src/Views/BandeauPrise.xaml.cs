using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
namespace Landenia.Views;
public sealed partial class BandeauPrise : Window
{
    private const int LargeurDip = 560, HauteurDip = 72, MargeDip = 8;
    private readonly IntPtr poignee; private readonly string aidant;
    private bool fermetureAutorisee, perduSignale, arretEnCours; private int echecsVisibilite;
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr fenetre);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr fenetre);
    public event Action? ArretDemande;
    public event Action? Perdu;
    public event Action? SignalVisible;
    readonly DispatcherTimer minuterie=new(){Interval=TimeSpan.FromSeconds(1)};
    DateTimeOffset fin=DateTimeOffset.MaxValue;
    public BandeauPrise(string aidant)
    {
        this.aidant=aidant; InitializeComponent();
        poignee=WinRT.Interop.WindowNative.GetWindowHandle(this); Title="Prise en main à distance";
        ExtendsContentIntoTitleBar=false;
        if(AppWindow.Presenter is OverlappedPresenter p){p.IsResizable=false;p.IsMinimizable=false;p.IsMaximizable=false;p.IsAlwaysOnTop=true;p.SetBorderAndTitleBar(true,false);}
        PlacerEnHaut();
        // Only Fermer sets the flag, so any other close request is cancelled.
        AppWindow.Closing+=(_,e)=>{if(!fermetureAutorisee)e.Cancel=true;};
        Closed+=(_,_)=>
        {
            minuterie.Stop();
            if(!fermetureAutorisee)SignalerPerdu();
        };
        MajTitre(); minuterie.Tick+=(_,_)=>Verifier(); minuterie.Start(); AppWindow.Show();
    }
    void PlacerEnHaut()
    {
        // The DPI is clamped to at least 96, so a zero result still gives scale 1. At 144 DPI the
        // scale is 1.5: 840×108 pixels, 12 from the top.
        var zone=DisplayArea.Primary.WorkArea; double echelle=Math.Max(96,GetDpiForWindow(poignee))/96.0;
        int largeur=(int)(LargeurDip*echelle), hauteur=(int)(HauteurDip*echelle);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(zone.X+(zone.Width-largeur)/2,zone.Y+(int)(MargeDip*echelle),largeur,hauteur));
    }
    public void Demarrer(DateTimeOffset finPrise){fin=finPrise;MajTitre();}
    public void MettreAction(string texte){ if(!arretEnCours)LigneAction.Text=texte; }
    public void MontrerArretEnCours(){arretEnCours=true;Arreter.IsEnabled=false;Titre.Text="Prise en main à distance : arrêt en cours…";LigneAction.Text="La commande en cours est arrêtée.";}
    public bool EstVisible()
    { try{return IsWindow(poignee)&&AppWindow.IsVisible&&!(AppWindow.Presenter is OverlappedPresenter p&&p.State==OverlappedPresenterState.Minimized);}catch{return false;} }
    public void Fermer(){fermetureAutorisee=true;minuterie.Stop();try{Close();}catch{}}
    private void Verifier()
    {
        MajTitre(); if(fermetureAutorisee)return;
        if(!IsWindow(poignee)){SignalerPerdu();return;}
        try
        {
            if(AppWindow.Presenter is OverlappedPresenter presenter&&presenter.State==OverlappedPresenterState.Minimized)presenter.Restore();
            if(!AppWindow.IsVisible)AppWindow.Show();
            if(AppWindow.Presenter is OverlappedPresenter premier&&!premier.IsAlwaysOnTop)premier.IsAlwaysOnTop=true;
        }catch{}
        if(EstVisible()){echecsVisibilite=0;SignalVisible?.Invoke();}
        else if(++echecsVisibilite>=2)SignalerPerdu();
    }
    /// <summary>
    /// Perdu is raised at most once, whether from a tick or from Closed.
    /// </summary>
    void SignalerPerdu(){ if(!perduSignale){perduSignale=true;Perdu?.Invoke();} }
    void MajTitre()
    { if(arretEnCours)return; if(fin==DateTimeOffset.MaxValue){Titre.Text="Prise en main à distance active · "+aidant;return;} var reste=fin-DateTimeOffset.UtcNow; if(reste<TimeSpan.Zero)reste=TimeSpan.Zero; Titre.Text=$"Prise en main à distance active · {aidant} · il reste {(int)reste.TotalMinutes:00}:{reste.Seconds:00}"; }
    /// <summary>
    /// Disabling the button keeps repeated clicks from raising ArretDemande again.
    /// </summary>
    private void Arreter_Click(object sender, RoutedEventArgs e){Arreter.IsEnabled=false;ArretDemande?.Invoke();}
}
