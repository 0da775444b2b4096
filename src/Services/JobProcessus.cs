namespace Landenia.Services;

using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Un job Windows dont l'unique loi est : quand on le détruit, tout ce qui a été confié au job meurt.
///
/// C'est la parade aux processus orphelins : si Landenia est tué sans prévenir, les processus confiés au job
/// ne peuvent pas survivre à leur parent.
/// </summary>
internal sealed class JobProcessus : IDisposable
{
    const int ClasseLimitesEtendues = 9;       // JobObjectExtendedLimitInformation
    const int ClasseComptabilite = 1;          // JobObjectBasicAccountingInformation
    /// <summary>
    /// Kill-on-job-close: when the last handle to the job closes, including when the system closes
    /// it as this process dies, every process in the job is terminated.
    /// </summary>
    const uint LimiteTuerALaFermeture = 0x2000;

    nint poignee;
    readonly object verrou = new();

    JobProcessus(nint poignee) { this.poignee = poignee; }

    /// <summary>Crée un job et arme la loi ci-dessus.</summary>
    public static JobProcessus Creer()
    {
        // Unnamed job with default security.
        var poignee = CreateJobObjectW(nint.Zero, null);
        if (poignee == nint.Zero)
            throw new InvalidOperationException("Le job de contrôle des processus n'a pas pu être créé (erreur " + Marshal.GetLastWin32Error() + ").");
        var infos = new LimitesEtendues { DeBase = new() { Drapeaux = LimiteTuerALaFermeture } };
        // The struct mirrors the native layout; nuint fields keep the size right on both 32- and
        // 64-bit.
        if (!SetInformationJobObject(poignee, ClasseLimitesEtendues, ref infos, Marshal.SizeOf<LimitesEtendues>()))
        {
            // Read before CloseHandle, which may overwrite the last error.
            var erreur = Marshal.GetLastWin32Error();
            CloseHandle(poignee);
            throw new InvalidOperationException("Le job de contrôle des processus n'a pas pu être réglé (erreur " + erreur + ").");
        }
        return new JobProcessus(poignee);
    }

    /// <summary>Confie un processus à la surveillance. Faux si Windows refuse.</summary>
    public bool Ajouter(Process processus)
    {
        // The lock keeps Dispose from closing the handle mid-call.
        lock (verrou)
        {
            if (poignee == nint.Zero) return false;
            // Handle throws for a process never started or already exited; that counts as a
            // refusal.
            try { return AssignProcessToJobObject(poignee, processus.Handle); }
            catch { return false; }
        }
    }

    /// <summary>Tue tout ce que le job contient, sans finasser.</summary>
    public void Terminer()
    {
        lock (verrou)
            if (poignee != nint.Zero) TerminateJobObject(poignee, 1);
    }

    /// <summary>Nombre de processus encore vivants dans le job ; -1 si Windows refuse de répondre.</summary>
    public int Actifs()
    {
        lock (verrou)
        {
            // After Dispose the job reports empty.
            if (poignee == nint.Zero) return 0;
            return QueryInformationJobObject(poignee, ClasseComptabilite, out var c, Marshal.SizeOf<Comptabilite>(), nint.Zero)
                ? (int)c.ProcessusActifs
                : -1;
        }
    }

    /// <summary>Attend jusqu'à <paramref name="delai"/> que le job soit vide ; vrai s'il l'est devenu à temps.</summary>
    public bool AttendreVide(TimeSpan delai)
    {
        var horloge = Stopwatch.StartNew();
        while (true)
        {
            // -1 is not empty, so a failing query waits out the full delay. Polls every 15 ms
            // outside the lock.
            if (Actifs() == 0) return true;
            if (horloge.Elapsed >= delai) return false;
            Thread.Sleep(15);
        }
    }

    public void Dispose()
    {
        lock (verrou)
        {
            if (poignee == nint.Zero) return;
            // If this is the last handle, closing it kills whatever the job still holds. Dispose
            // may be called more than once.
            CloseHandle(poignee);
            poignee = nint.Zero;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateJobObjectW(nint attributs, string? nom);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(nint job, int classe, ref LimitesEtendues info, int taille);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool QueryInformationJobObject(nint job, int classe, out Comptabilite info, int taille, nint retour);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(nint job, nint processus);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool TerminateJobObject(nint job, uint code);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint poignee);

    // Mise en page identique aux structures de Windows.
    [StructLayout(LayoutKind.Sequential)]
    struct LimitesDeBase
    {
        public long TempsParProcessus;
        public long TempsParJob;
        public uint Drapeaux;
        public nuint MemoireMin;
        public nuint MemoireMax;
        public uint LimiteProcessusActifs;
        public nuint Affinite;
        public uint Priorite;
        public uint Ordonnancement;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CompteursEs
    {
        public ulong Lectures, Ecritures, Autres, OctetsLus, OctetsEcrits, OctetsAutres;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LimitesEtendues
    {
        public LimitesDeBase DeBase;
        public CompteursEs Es;
        public nuint MemoireProcessus;
        public nuint MemoireJob;
        public nuint PicProcessus;
        public nuint PicJob;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Comptabilite
    {
        public long TempsUtilisateur;
        public long TempsNoyau;
        public long PeriodeUtilisateur;
        public long PeriodeNoyau;
        public uint DefautsDePage;
        public uint TotalProcessus;
        public uint ProcessusActifs;
        public uint ProcessusTermines;
    }
}
