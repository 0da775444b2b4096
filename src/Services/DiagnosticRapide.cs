using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace Landenia.Services;

/// <summary>
/// Diagnostic simple, lancé uniquement si le client le veut : 4 contrôles en
/// lecture seule (aucune écriture, aucun processus, aucune connexion réseau
/// sortante). Chaque contrôle est protégé par un délai : un WMI qui traîne ou
/// un espace disque en réseau qui répond mal ne bloque pas le diagnostic
/// entier.
/// </summary>
public static class DiagnosticRapide
{
    // Garde anti-réentrance : interdit de lancer deux diagnostics en même
    // temps.
    private static int enCours;

    // Un contrôle qui dépasse ce délai est abandonné et noté "incomplet" : WMI
    // sur une machine malmenée peut mettre plus d'une minute à répondre.
    private static readonly TimeSpan DelaiControle = TimeSpan.FromSeconds(15);
    /// <summary>
    /// This is shorter than DelaiControle, so a WMI call that honours it should give up before its
    /// whole control is abandoned.
    /// </summary>
    private static readonly TimeSpan DelaiWmi = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Lance les 4 contrôles dans un ordre fixe, chacun toujours à sa place
    /// dans le résultat, même si l'un échoue ou traîne. Exclusif : un seul
    /// diagnostic à la fois, les suivants lèvent
    /// <see cref="DiagnosticDejaEnCoursException"/>.
    /// <paramref name="ct"/> est le signal d'arrêt du point d'exécution : s'il
    /// est annulé, l'exception d'annulation se propage au lieu d'être
    /// maquillée en contrôle « incomplet », et aucun contrôle suivant ne
    /// démarre.
    /// </summary>
    public static async Task<DiagnosticResultat> ExecuterAsync(CancellationToken ct = default)
    {
        // Exchange returns the previous value, so only the caller that moves it from 0 to 1 runs.
        // The throw sits before the try, so a refused caller never resets the flag that the
        // running diagnostic owns.
        if (Interlocked.Exchange(ref enCours, 1) == 1)
        {
            throw new DiagnosticDejaEnCoursException();
        }
        try
        {
            (string Cle, string Titre, Func<CancellationToken, DiagnosticElement> Faire)[] controles = {
                ("disques", "Disques", ControlerDisques),
                ("mises-a-jour", "Mises à jour de Windows", ControlerMisesAJour),
                ("antivirus", "Antivirus", ControlerAntivirus),
                ("demarrage", "Programmes au démarrage", ControlerDemarrage)
            };
            var elements = new List<DiagnosticElement>();
            foreach (var (cle, titre, faire) in controles)
            {
                ct.ThrowIfCancellationRequested();
                // Controls are awaited one after another, so they never overlap and the elements
                // keep the fixed order of the array.
                elements.Add(await Enrober(cle, titre, faire, ct).ConfigureAwait(false));
            }
            // Si la déconnexion est arrivée pendant le dernier contrôle, on ne
            // publie pas un diagnostic maquillé en global final.
            ct.ThrowIfCancellationRequested();
            return new DiagnosticResultat
            {
                Elements = elements,
                Global = CalculerGlobal(elements.Select(e => e.Niveau)),
                Date = DateTime.Now
            };
        }
        finally
        {
            // This releases the guard on every exit path, including cancellation and exceptions.
            Volatile.Write(ref enCours, 0);
        }
    }

    private static async Task<DiagnosticElement> Enrober(string cle, string titre,
        Func<CancellationToken, DiagnosticElement> faire, CancellationToken ct)
    {
        // The linked source fires on either the 15 s limit or the caller's token, so one token
        // covers both.
        CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Le délai est lié au point d'exécution : un arrêt demandé coupe
            // aussi l'attente du contrôle.
            delai.CancelAfter(DelaiControle);
            CancellationToken jeton = delai.Token;
            // Task.Run keeps a blocking WMI or registry call off the caller, so the race below can
            // end without it.
            Task<DiagnosticElement> tache = Task.Run(() => faire(jeton));
            // This task never completes on its own. It ends, cancelled, only when the token fires,
            // and WhenAny does not throw for it.
            Task fin = Task.Delay(Timeout.Infinite, jeton);
            Task premiere = await Task.WhenAny(tache, fin).ConfigureAwait(false);
            // The losing control task is not stopped, only abandoned, so it may still be running
            // when the next control starts. Reading its Exception keeps a later fault from going
            // unobserved.
            if (!ReferenceEquals(premiere, tache))
            {
                // Si l'arrêt d'exécution est demandé, il l'emporte sur le
                // délai : le contrôle suivant ne doit pas démarrer.
                _ = tache.ContinueWith(
                    static t => _ = t.Exception,
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                ct.ThrowIfCancellationRequested();
                return Element("Cette vérification a pris trop de temps. Vous pouvez relancer le diagnostic.");
            }
            // Awaiting rethrows whatever the control threw, and the catch blocks below sort it.
            DiagnosticElement r = await tache.ConfigureAwait(false);
            // Controls return elements without their key and title, so every slot is labelled
            // here.
            r.Cle = cle;
            r.Titre = titre;
            return r;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Le délai interne (15 s) a coupé ce contrôle : il reste
            // « incomplet », pas « vérifié ».
            return Element("Cette vérification a pris trop de temps. Vous pouvez relancer le diagnostic.");
        }
        catch
        {
            // Any other failure, such as a WMI exception the control does not catch, becomes one
            // unverified element instead of failing the whole diagnostic.
            return Element("Cette vérification n'a pas pu être faite sur cet ordinateur.");
        }
        finally
        {
            // Le délai interne est libéré dès la fin du contrôle.
            delai.Dispose();
        }

        // The level is Inconnu, so this element is left out of the global result.
        DiagnosticElement Element(string detail)
            => new() { Cle = cle, Titre = titre, Niveau = NiveauDiagnostic.Inconnu, Detail = detail };
    }

    // ----- Mots affichés au client (jamais de couleur seule) -----

    internal static string MotNiveau(NiveauDiagnostic n) => n switch
    {
        NiveauDiagnostic.Vert => "OK",
        NiveauDiagnostic.Orange => "À surveiller",
        NiveauDiagnostic.Rouge => "Problème",
        _ => "Non vérifié"
    };

    /// <summary>Le pire des contrôles vérifiés ; « non vérifié » s'il n'y en a pas.</summary>
    internal static NiveauDiagnostic CalculerGlobal(IEnumerable<NiveauDiagnostic> niveaux)
    {
        // Max relies on the enum order Vert < Orange < Rouge. Inconnu is declared last and would
        // win, so it is filtered out first.
        List<NiveauDiagnostic> vus = niveaux.Where(n => n != NiveauDiagnostic.Inconnu).ToList();
        return vus.Count == 0 ? NiveauDiagnostic.Inconnu : vus.Max();
    }

    /// <summary>
    /// Examples: 4.9 % gives Rouge, exactly 5 gives Orange, 14.99 gives Orange and 15 gives Vert.
    /// </summary>
    internal static NiveauDiagnostic ClasserEspaceLibre(double pourcentLibre) =>
        pourcentLibre < 5 ? NiveauDiagnostic.Rouge
        : pourcentLibre < 15 ? NiveauDiagnostic.Orange
        : NiveauDiagnostic.Vert;

    /// <summary>
    /// Examples: 45 days gives Vert, 45.5 gives Orange, 120 gives Orange and 120.1 gives Rouge.
    /// </summary>
    internal static NiveauDiagnostic ClasserAnciennete(double jours) =>
        jours > 120 ? NiveauDiagnostic.Rouge
        : jours > 45 ? NiveauDiagnostic.Orange
        : NiveauDiagnostic.Vert;

    /// <summary>
    /// Examples: 10 entries give Vert, 11 give Orange, 20 give Orange and 21 give Rouge.
    /// </summary>
    internal static NiveauDiagnostic ClasserDemarrage(int nombre) =>
        nombre > 20 ? NiveauDiagnostic.Rouge
        : nombre > 10 ? NiveauDiagnostic.Orange
        : NiveauDiagnostic.Vert;

    /// <summary>
    /// Any value outside 0 to 2 gives Inconnu, including the 5 used below when a status is missing.
    /// </summary>
    internal static NiveauDiagnostic ClasserSanteDisque(int sante) => sante switch
    {
        0 => NiveauDiagnostic.Vert,
        1 => NiveauDiagnostic.Orange,
        2 => NiveauDiagnostic.Rouge,
        _ => NiveauDiagnostic.Inconnu
    };

    /// <summary>Actif et à jour, selon le « productState » d'un antivirus.</summary>
    internal static (bool Actif, bool AJour) DecoderProductState(uint etat)
    {
        // Example: 0x1010 shifted right by 8 is 0x10, so it is active. Its low byte ANDed with
        // 0xF0 is 0x10, so it is not up to date.
        bool actif = ((etat >> 8) & 0x10) != 0;
        bool aJour = (etat & 0xF0) == 0;
        return (actif, aJour);
    }

    /// <summary>
    /// Vert seulement si l'antivirus est actif et à jour, sinon rouge.
    /// </summary>
    internal static NiveauDiagnostic ClasserAntivirus(bool actif, bool aJour) =>
        actif && aJour ? NiveauDiagnostic.Vert : NiveauDiagnostic.Rouge;

    /// <summary>
    /// Résumé des antivirus trouvés : un seul niveau pour tous les produits,
    /// le meilleur emportant.
    /// </summary>
    internal static DiagnosticElement ResumerAntivirus(
        IReadOnlyList<(bool Actif, bool AJour)> produits, int illisibles)
    {
        // An empty answer is only reported as "no antivirus" (Orange) when nothing was unreadable.
        // Otherwise the state is unknown.
        if (produits.Count == 0)
        {
            if (illisibles <= 0)
            {
                return new DiagnosticElement
                {
                    Niveau = NiveauDiagnostic.Orange,
                    Detail = "Windows ne signale aucun antivirus. Vérifiez qu'une protection est bien installée et active."
                };
            }
            return new DiagnosticElement
            {
                Niveau = NiveauDiagnostic.Inconnu,
                Detail = "L'état de l'antivirus n'a pas pu être lu sur cet ordinateur."
            };
        }
        (bool Actif, bool AJour) meilleur = produits
            .OrderByDescending(p => p.Actif && p.AJour)
            .ThenByDescending(p => p.Actif)
            .First();
        // The ordering above puts active and up to date first, then active only. One good product
        // makes the element green even when others are off.
        NiveauDiagnostic niveau = ClasserAntivirus(meilleur.Actif, meilleur.AJour);
        string detail = niveau == NiveauDiagnostic.Vert
            ? "Un antivirus est actif et à jour."
            : !meilleur.Actif
                ? "Aucun antivirus actif : l'ordinateur n'est pas protégé."
                : "Un antivirus est actif mais sa base de protection n'est pas à jour.";
        // The level reflects only the readable products. Partiel flags that some could not be
        // read.
        return new DiagnosticElement { Niveau = niveau, Detail = detail, Partiel = illisibles > 0 };
    }

    /// <summary>
    /// Programme désactivé : bit de poids faible de l'octet d'en-tête à 1
    /// (3 pour une entrée désactivée, 2 pour une entrée activée).
    /// </summary>
    internal static bool EstDesactive(byte[]? valeur) =>
        valeur is { Length: > 0 } && ((valeur[0] & 0x01) == 0x01);

    /// <summary>
    /// Example: "App", " app ", "" and null count as 1. Names found in several Run keys or folders
    /// are counted once, ignoring case.
    /// </summary>
    internal static int CompterDemarrage(IEnumerable<string> noms) =>
        noms.Select(n => (n ?? "").Trim())
            .Where(n => n != "")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    /// <summary>
    /// Résumé du démarrage. Liste illisible ne veut pas dire liste vide :
    /// « rien au démarrage, tout va bien » serait faux, donc l'élément est
    /// alors noté « non vérifié » (et partiel s'il reste d'autres éléments).
    /// </summary>
    internal static DiagnosticElement ResumerDemarrage(int total, bool incomplet)
    {
        if (incomplet && total == 0)
        {
            return new DiagnosticElement
            {
                Niveau = NiveauDiagnostic.Inconnu,
                Detail = "La liste des programmes de démarrage n'a pas pu être lue."
            };
        }
        NiveauDiagnostic niveau = ClasserDemarrage(total);
        string precision = niveau == NiveauDiagnostic.Rouge ? " C'est beaucoup, le démarrage peut être lent."
            : niveau == NiveauDiagnostic.Orange ? " C'est un peu élevé." : "";
        string lecture = incomplet ? " Une partie de la liste n'a pas pu être lue." : "";
        // An incomplete list with zero entries has already returned, so a total of 0 here means a
        // complete, empty list.
        string detail = total == 0
            ? "Aucun programme ne se lance au démarrage de Windows."
            : $"{total} programme(s) se lancent au démarrage de Windows." + precision + lecture;
        return new DiagnosticElement { Niveau = niveau, Detail = detail, Partiel = incomplet };
    }

    // ----- Contrôles (lecture seule) -----

    private static ManagementObjectSearcher Chercheur(string portee, string requete)
    {
        var ms = new ManagementScope(portee);
        // The timeout is set on both the connection scope and the query.
        ms.Options.Timeout = DelaiWmi;
        var s = new ManagementObjectSearcher(ms, new ObjectQuery(requete));
        s.Options.Timeout = DelaiWmi;
        return s;
    }

    private static DiagnosticElement ControlerDisques(CancellationToken ct)
    {
        NiveauDiagnostic niveau = NiveauDiagnostic.Vert;
        var morceaux = new List<string>();
        bool santeLue = false, partiel = false;

        // Santé des disques physiques (Windows) puis espace libre : un seul
        // élément.
        try
        {
            using var sante = Chercheur(@"\\.\root\Microsoft\Windows\Storage",
                "SELECT HealthStatus FROM MSFT_PhysicalDisk");
            int total = 0, mauvais = 0, fatigue = 0, illisibles = 0;
            foreach (ManagementBaseObject d in sante.Get())
            {
                ct.ThrowIfCancellationRequested();
                total++;
                int etat;
                // A missing or non-numeric status becomes 5, which counts as unreadable instead of
                // aborting the loop.
                try { etat = Convert.ToInt32(d["HealthStatus"] ?? 5); } catch { etat = 5; }
                NiveauDiagnostic n = ClasserSanteDisque(etat);
                if (n == NiveauDiagnostic.Rouge) mauvais++;
                else if (n == NiveauDiagnostic.Orange) fatigue++;
                else if (n == NiveauDiagnostic.Inconnu) illisibles++;
            }
            // Health counts as read only if at least one disk had a usable status. Two disks that
            // are both unreadable leave santeLue false.
            if (total > 0 && illisibles < total)
            {
                santeLue = true;
                if (mauvais > 0)
                {
                    niveau = NiveauDiagnostic.Rouge;
                    morceaux.Add("Un disque signale une défaillance : sauvegardez vos fichiers sans attendre.");
                }
                else if (fatigue > 0)
                {
                    niveau = NiveauDiagnostic.Orange;
                    morceaux.Add("Un disque signale des signes de fatigue : pensez à sauvegarder vos fichiers.");
                }
                else
                {
                    // Example: 3 disks with 1 unreadable gives "2 disque(s) en bonne santé".
                    morceaux.Add(total == 1 ? "Le disque est en bonne santé." : $"{total - illisibles} disque(s) en bonne santé.");
                }
                if (illisibles > 0)
                {
                    partiel = true;
                    morceaux.Add($"L'état de {illisibles} disque(s) n'a pas pu être lu.");
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* WMI Storage indisponible */ }

        // This stops before the free-space read when cancellation arrived during the health query.
        ct.ThrowIfCancellationRequested();

        // Espace libre du disque Windows.
        bool lecteurLu = false;
        try
        {
            var racine = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            var lecteur = new DriveInfo(racine);
            // The TotalSize check keeps the percentage below from dividing by zero.
            if (lecteur.IsReady && lecteur.TotalSize > 0)
            {
                lecteurLu = true;
                // Example: 50 GB free of 500 GB gives 10 %, which is Orange.
                double pourcent = (double)lecteur.AvailableFreeSpace / lecteur.TotalSize * 100.0;
                NiveauDiagnostic nEspace = ClasserEspaceLibre(pourcent);
                // Both levels are within Vert to Rouge, so the integer Max picks the worse one.
                // Without a health reading, the Vert starting value is replaced, not combined.
                niveau = santeLue ? (NiveauDiagnostic)Math.Max((int)niveau, (int)nEspace) : nEspace;
                double libreGo = lecteur.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                morceaux.Add($"Il reste {libreGo:0} Go libres sur le disque de Windows ({pourcent:0} %)."
                    + (nEspace == NiveauDiagnostic.Rouge ? " C'est presque plein."
                        : nEspace == NiveauDiagnostic.Orange ? " Il commence à manquer de place." : ""));
            }
        }
        catch { /* lecteur lisible seulement si prêt */ }

        if (!santeLue && !lecteurLu)
        {
            return new DiagnosticElement
            {
                Niveau = NiveauDiagnostic.Inconnu,
                Detail = "Impossible de lire l'état des disques sur cet ordinateur."
            };
        }
        if (!santeLue)
        {
            partiel = true;
            // Inserted first so the health note precedes the space note, as when both are read.
            morceaux.Insert(0, "L'état de santé du disque n'a pas pu être lu.");
        }
        if (!lecteurLu)
        {
            partiel = true;
            morceaux.Add("L'espace libre n'a pas pu être lu.");
        }
        return new DiagnosticElement
        {
            Niveau = niveau,
            Detail = string.Join(" ", morceaux),
            Partiel = partiel
        };
    }

    private static DiagnosticElement ControlerMisesAJour(CancellationToken ct)
    {
        DateTime? derniere = null;

        try
        {
            using var hotfix = Chercheur(@"\\.\root\cimv2",
                "SELECT InstalledOn FROM Win32_QuickFixEngineering");
            foreach (ManagementBaseObject h in hotfix.Get())
            {
                ct.ThrowIfCancellationRequested();
                DateTime? d = AnalyserDate(h["InstalledOn"]?.ToString());
                if (d.HasValue && (!derniere.HasValue || d > derniere)) derniere = d;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* WMI indisponible : repli ci-dessous */ }

        ct.ThrowIfCancellationRequested();

        // Repli : date du dernier succès de l'agent Windows Update.
        try
        {
            using var cle = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            // The registry value is parsed as UTC and converted to local time before it is
            // compared with the WMI dates.
            if (DateTime.TryParse(cle?.GetValue("LastSuccessTime") as string,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            {
                DateTime local = dt.ToLocalTime();
                if (!derniere.HasValue || local > derniere) derniere = local;
            }
        }
        catch { /* repli optionnel */ }

        if (!derniere.HasValue)
        {
            return new DiagnosticElement
            {
                Niveau = NiveauDiagnostic.Inconnu,
                Detail = "La date de la dernière mise à jour de Windows n'a pas pu être lue."
            };
        }
        // This clamps a date slightly in the future, which AnalyserDate allows up to tomorrow, to
        // 0 days.
        double jours = Math.Max(0, (DateTime.Now - derniere.Value).TotalDays);
        NiveauDiagnostic niveau = ClasserAnciennete(jours);
        string consequence = niveau switch
        {
            NiveauDiagnostic.Orange => " Pensez à lancer les mises à jour de Windows.",
            NiveauDiagnostic.Rouge => " Windows semble très en retard : c'est un risque pour la sécurité.",
            _ => " Cette date ne prouve pas qu'aucune mise à jour n'est en attente."
        };
        // The cast truncates. 45.9 days shows "45 jour(s)" but is already classified Orange.
        string detail = $"Dernier correctif détecté le {derniere.Value.ToString("d MMMM yyyy", new CultureInfo("fr-CA"))} (il y a {(int)jours} jour(s))." + consequence;
        return new DiagnosticElement { Niveau = niveau, Detail = detail };
    }

    /// <summary>
    /// Date texte (forme localisée ou invariante), acceptée seulement si elle
    /// est crédible (après 2000, pas au-delà de demain).
    /// </summary>
    internal static DateTime? AnalyserDate(string? texte)
    {
        // Cultures are tried in order, and the first one giving a date in year 2001 or later and
        // no later than tomorrow wins. A parse outside that range falls through to the next
        // culture. The invariant one comes first: the hotfix log writes the month first whatever
        // the machine's culture, and a French culture would read 3/12 as the 3rd of December.
        if (string.IsNullOrWhiteSpace(texte)) return null;
        CultureInfo[] cultures = {
            CultureInfo.InvariantCulture, CultureInfo.CurrentCulture,
            new CultureInfo("fr-FR"), new CultureInfo("en-US")
        };
        foreach (CultureInfo culture in cultures)
        {
            if (DateTime.TryParse(texte, culture, DateTimeStyles.None, out DateTime d))
            {
                if (d.Year > 2000 && d <= DateTime.Now.AddDays(1)) return d;
            }
        }
        return null;
    }

    private static DiagnosticElement ControlerAntivirus(CancellationToken ct)
    {
        var produits = new List<(bool Actif, bool AJour)>();
        int illisibles = 0;
        // There is no try around the query. A WMI failure propagates and Enrober reports it as a
        // check that could not be done.
        using (var av = Chercheur(@"\\.\root\SecurityCenter2",
            "SELECT productState FROM AntiVirusProduct"))
        {
            foreach (ManagementBaseObject p in av.Get())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    object? etat = p["productState"];
                    if (etat is null)
                    {
                        illisibles++;
                        continue;
                    }
                    // A state that cannot convert to uint counts as unreadable, like a null one.
                    produits.Add(DecoderProductState(Convert.ToUInt32(etat)));
                }
                catch { illisibles++; }
            }
        }
        return ResumerAntivirus(produits, illisibles);
    }

    private static DiagnosticElement ControlerDemarrage(CancellationToken ct)
    {
        // Noms bruts (pas de chemins ni lignes de commande).
        var noms = new List<string>();
        bool incomplet = false;

        // 1) Entrées « Run » du registre, hors celles désactivées via le
        // Gestionnaire des tâches.
        void LireRegistre(RegistryKey racine, string chemin, string approuve)
        {
            ct.ThrowIfCancellationRequested();
            // A failure marks the list incomplete but keeps the names already added.
            try
            {
                using var run = racine.OpenSubKey(chemin);
                if (run is null) return;
                using var appr = racine.OpenSubKey(approuve);
                // The empty value name is the key's default value, not a startup entry.
                foreach (string nom in run.GetValueNames().Where(n => n != ""))
                {
                    byte[]? valeur = null;
                    // An approval entry that cannot be read stays null and counts the program as
                    // enabled.
                    try { valeur = appr?.GetValue(nom) as byte[]; } catch { /* ignoré */ }
                    if (!EstDesactive(valeur)) noms.Add(nom);
                }
            }
            catch { incomplet = true; }
        }

        LireRegistre(Registry.CurrentUser,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
        LireRegistre(Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
        // Hive 32 bits sur Windows 64 bits ; absent ailleurs (lecture ignorée).
        LireRegistre(Registry.LocalMachine,
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32");

        // 2) Raccourcis des dossiers de démarrage + leur état.
        (string Dossier, RegistryKey Cle)[] dossiers = {
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), Registry.CurrentUser),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine)
        };
        foreach (var (dossier, cle) in dossiers)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A missing startup folder is skipped without marking the list incomplete.
                if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) continue;
                using var appr = cle.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder");
                foreach (string chemin in Directory.EnumerateFiles(dossier))
                {
                    string fichier = Path.GetFileName(chemin);
                    if (string.Equals(fichier, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    byte[]? valeur = null;
                    try { valeur = appr?.GetValue(fichier) as byte[]; } catch { /* ignoré */ }
                    // The extension is dropped so "App.lnk" and a Run entry "App" count once.
                    if (!EstDesactive(valeur)) noms.Add(Path.GetFileNameWithoutExtension(fichier));
                }
            }
            catch { incomplet = true; }
        }

        return ResumerDemarrage(CompterDemarrage(noms), incomplet);
    }
}
