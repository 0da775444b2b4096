namespace Landenia.Services;

using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>Un coup d'œil rapide à la machine et à ses tourments récents ; pour un agent qui ne comprend pas ce que fait Windows.</summary>
public sealed class FicheTechnique
{
    /// <summary>
    /// This budget covers the whole read, not each query.
    /// </summary>
    static readonly TimeSpan DelaiLecture = TimeSpan.FromSeconds(25);
    public string Ordinateur { get; private set; } = Environment.MachineName;
    public string Modele { get; private set; } = "";
    public string Windows { get; private set; } = "";
    public string Processeur { get; private set; } = "";
    public string Memoire { get; private set; } = "";
    public List<string> Disques { get; } = new();
    public string Graphique { get; private set; } = "";
    public string DepuisDemarrage { get; private set; } = "";
    public int NombreErreurs { get; private set; }
    public List<string> Erreurs { get; } = new();

    public string Appareil => string.IsNullOrWhiteSpace(Modele) ? Ordinateur : Modele + " (" + Ordinateur + ")";

    /// <summary>Lit la fiche d'un seul tenant ; chaque information est essayée à part pour qu'un trou de lecture ne bloque pas le reste.</summary>
    public static async Task<FicheTechnique> LireAsync()
    {
        var t = Task.Run(Lire);
        // On timeout, a fiche holding only the machine name is returned. The read keeps running in
        // the background and its result is dropped.
        if (await Task.WhenAny(t, Task.Delay(DelaiLecture)) == t) return await t;
        // Observes a later failure so it does not surface as an unobserved task exception.
        _ = t.ContinueWith(tr => tr.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return new FicheTechnique();
    }

    static FicheTechnique Lire()
    {
        var f = new FicheTechnique();
        // Must run before the Win32_OperatingSystem block, which appends free memory to Memoire.
        Essayer(() =>
        {
            foreach (var o in Requete("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                f.Modele = (Texte(o["Manufacturer"]) + " " + Texte(o["Model"])).Trim();
                f.Memoire = $"{Go(o["TotalPhysicalMemory"]):0} Go";
            }
        });
        Essayer(() =>
        {
            foreach (var o in Requete("SELECT Caption, BuildNumber, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem"))
            {
                var version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "") as string;
                // The double-space replace covers an empty DisplayVersion.
                f.Windows = $"{Texte(o["Caption"]).Replace("Microsoft ", "")} {version} (build {Texte(o["BuildNumber"])})".Replace("  ", " ");
                // FreePhysicalMemory is in KB: 8388608 KB gives 8.0 Go.
                var libre = Convert.ToDouble(o["FreePhysicalMemory"]) / 1024.0 / 1024.0;
                f.Memoire += $", {libre:0.0} Go libres";
                var depuis = ManagementDateTimeConverter.ToDateTime(Texte(o["LastBootUpTime"]));
                var ecart = DateTime.Now - depuis;
                // For example "3 jour(s) 5 h" past a day, and "5 h 12 min" under one.
                f.DepuisDemarrage = ecart.TotalDays >= 1 ? $"{(int)ecart.TotalDays} jour(s) {ecart.Hours} h" : $"{ecart.Hours} h {ecart.Minutes} min";
            }
        });
        Essayer(() =>
        {
            // With several processors, the last one is kept.
            foreach (var o in Requete("SELECT Name, NumberOfCores FROM Win32_Processor"))
                f.Processeur = Texte(o["Name"]).Trim() + " (" + Texte(o["NumberOfCores"]) + " cœurs)";
        });
        Essayer(() =>
        {
            // DriveType 3 is local fixed disks. A zero size is skipped so the percentage never
            // divides by zero: 100 free of 500 gives 20 %.
            foreach (var o in Requete("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3"))
            {
                var taille = Go(o["Size"]); var libre = Go(o["FreeSpace"]);
                if (taille > 0) f.Disques.Add($"{Texte(o["DeviceID"])} {libre:0} Go libres sur {taille:0} Go ({libre / taille * 100:0} %)");
            }
        });
        Essayer(() => { f.Graphique = string.Join(", ", Requete("SELECT Name FROM Win32_VideoController").Select(o => Texte(o["Name"])).Where(n => n != "")); });
        Essayer(() => { LireErreurs(f); });
        return f;
    }

    static void LireErreurs(FicheTechnique f)
    {
        var groupes = new Dictionary<string, (int Nombre, DateTime Plus, string Fournisseur, int Code)>();
        foreach (var journal in new[] { "System", "Application" })
        {
            // Critical and error events (levels 1 and 2) from the last 86400000 ms, i.e. 24 h,
            // newest first.
            var requete = new EventLogQuery(journal, PathType.LogName, "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]")
            {
                ReverseDirection = true
            };
            using var lecteur = new EventLogReader(requete);
            // At most 200 events per log, so NombreErreurs tops out at 400.
            for (var i = 0; i < 200; i++)
            {
                var evenement = lecteur.ReadEvent();
                if (evenement is null) break;
                using (evenement)
                {
                    f.NombreErreurs++;
                    var cle = $"{evenement.ProviderName}/{evenement.Id}";
                    // Newest first means the first event seen for a provider/id key carries that
                    // key's latest time.
                    if (groupes.TryGetValue(cle, out var g))
                        groupes[cle] = (g.Nombre + 1, g.Plus, g.Fournisseur, g.Code);
                    else
                        groupes[cle] = (1, evenement.TimeCreated ?? DateTime.MinValue, evenement.ProviderName ?? "", evenement.Id);
                }
            }
        }
        // Keeps the eight groups seen most recently.
        foreach (var g in groupes.Values.OrderByDescending(v => v.Plus).Take(8))
            f.Erreurs.Add(LigneErreur(g.Fournisseur, g.Code, g.Plus, g.Nombre));
    }

    internal static string LigneErreur(string fournisseur, int id, DateTime heure, int nombre)
    {
        // Le fournisseur part directement dans la réponse à l'agent : on le nettoie et on ne
        // garde que les noms aux formes normales.
        var nom = Confidentialite.NettoyerTexte(fournisseur);
        // Only names of 1 to 60 ASCII letters, digits, spaces, dots, underscores or hyphens pass.
        // A line then reads like "14:03 Disk (code 7) [×3]".
        var source = nom.Length > 0 && nom.Length <= 60 && !nom.Contains('[') && Regex.IsMatch(nom, @"^[A-Za-z0-9 ._\-]+$")
            ? nom
            : "Source inconnue";
        return $"{heure:HH:mm} {source} (code {id}){(nombre > 1 ? $" [×{nombre}]" : "")}";
    }

    public string EnTexte(int max = 1800)
    {
        var sb = new StringBuilder();
        sb.AppendLine("── Fiche technique (programme Landenia) ──");
        sb.AppendLine($"Ordinateur : {Appareil}");
        if (Windows != "") sb.AppendLine($"Windows : {Windows}");
        if (Processeur != "") sb.AppendLine($"Processeur : {Processeur}");
        if (Memoire != "") sb.AppendLine($"Mémoire : {Memoire}");
        foreach (var d in Disques) sb.AppendLine($"Disque {d}");
        if (Graphique != "") sb.AppendLine($"Graphique : {Graphique}");
        if (DepuisDemarrage != "") sb.AppendLine($"Allumé depuis : {DepuisDemarrage}");
        sb.AppendLine($"Erreurs de Windows (24 h) : {NombreErreurs}");
        foreach (var e in Erreurs) sb.AppendLine("• " + e);
        var s = sb.ToString().TrimEnd();
        // Cut to max-1 chars plus an ellipsis, so the result is exactly max long; max must be at
        // least 1.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    static IEnumerable<ManagementBaseObject> Requete(string wql)
    {
        using var s = new ManagementObjectSearcher(wql);
        // Materialized before the searcher is disposed.
        return s.Get().Cast<ManagementBaseObject>().ToList();
    }

    static void Essayer(Action a) { try { a(); } catch { } }
    static string Texte(object? o) => o?.ToString() ?? "";
    /// <summary>
    /// Bytes to GiB (divided by 1024³).
    /// </summary>
    static double Go(object? o) => o is null ? 0 : Convert.ToDouble(o) / 1024.0 / 1024.0 / 1024.0;
}
