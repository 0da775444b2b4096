using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Velopack;
using WinRT;
using Landenia.Services;

namespace Landenia;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack intercepte ici les lancements d'installation et de mise à jour.
        VelopackApp.Build().Run();

        // `landenia --fiche chemin` écrit la fiche technique du poste dans
        // un fichier, sans interface.
        if (args.Length == 2 && args[0] == "--fiche")
        {
            // No synchronization context is installed yet, so blocking on the task here does not
            // deadlock.
            File.WriteAllText(args[1], FicheTechnique.LireAsync().GetAwaiter().GetResult().EnTexte(4000));
            // These modes return before instance registration, so they run even while a window is
            // open.
            return 0;
        }

        // `landenia --capture chemin` enregistre une capture de l'écran
        // dans un fichier.
        if (args.Length == 2 && args[0] == "--capture")
        {
            File.WriteAllBytes(args[1], Capture.Ecran());
            return 0;
        }

        // Must come before the first WinRT call, AppInstance included.
        ComWrappersSupport.InitializeComWrappers();

        // Une seule instance : sans enregistrement, deux lancements se
        // superposent sans se parler et chacun pose sa fenêtre.
        // Separate keys let a development build run next to the installed one.
        var key = Config.Developpement ? "landenia-principal-dev" : "landenia-principal";

        var instance = AppInstance.FindOrRegisterForKey(key);

        if (!instance.IsCurrent)
        {
            // Le second lancement passe son activation à la copie en cours
            // puis disparaît.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Blocks until the redirect completes, so the process does not exit before the running
            // instance receives the activation.
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        // Null-safe because an activation may arrive before App exists.
        instance.Activated += (_, _) => App.Courant?.MontrerFenetre();

        Application.Start(p =>
        {
            // Awaits in the app then resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
