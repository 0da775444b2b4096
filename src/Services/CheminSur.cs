using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Landenia.Services;

/// <summary>
/// Reparse points (liens) : un nom de fichier seul dit où on écrit, pas ce qu'il y a dessous :
/// junction ou lien symbolique → l'opération désigne une autre cible. On contrôle chaque composant
/// du chemin puis le chemin réel du handle ouvert.
/// </summary>
internal static class CheminSur
{
    // ------- chemins réels -------

    public static string NomLong(string chemin)
    {
        try
        {
            var tampon = new StringBuilder(1024);
            // A result at or above the capacity is the required size, not a success, so the input
            // path is kept.
            uint n = GetLongPathName(chemin, tampon, (uint)tampon.Capacity);
            return n > 0 && n < tampon.Capacity ? tampon.ToString() : chemin;
        }
        catch (Exception) { return chemin; }
    }

    /// <summary>
    /// Vrai si le chemin est un point de réanalyse qui redirige ailleurs (junction, lien symbolique…),
    /// hors placeholders nuage et déduplication.
    /// </summary>
    public static bool EstLien(string chemin)
    {
        // FindFirstFileW reports the entry itself without following it. A missing path counts as
        // not a link.
        nint r = FindFirstFileW(chemin, out DonneesRecherche d);
        if (r == new IntPtr(-1)) return false;
        FindClose(r);
        if ((d.Attributs & ReparseAttribut) == 0) return false;
        // When the reparse attribute is set, this field holds the reparse tag.
        uint etiquette = d.Reserve0;
        // The mask clears bits 12 to 15, so every variant of the cloud placeholder tag matches.
        if ((etiquette & ~MasqueNuage) == TagNuage) return false;    // placeholder nuage : normal
        if (etiquette == TagDedup) return false;                    // déduplication Windows : normal
        return true;
    }

    /// <summary>
    /// Premier lien du chemin, ancêtre par ancêtre, ou null s'il n'y en a aucun.
    /// </summary>
    public static string PremierLien(string complet)
    {
        // Tests each ancestor from the root down, then the full path; the root itself is never
        // tested. For C:\a\b it tests C:\a, then C:\a\b.
        string racine = Path.GetPathRoot(complet) ?? "";
        string accum = racine.TrimEnd('\\');
        foreach (string composant in complet[racine.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            accum = accum + "\\" + composant;
            if (EstLien(accum)) return accum;
        }
        return null;
    }

    public static bool PasseParUnLien(string complet)
        => PremierLien(complet) is not null;

    public static string CheminFinal(SafeFileHandle handle)
    {
        try
        {
            var tampon = new StringBuilder(1024);
            // Flag 0 asks for the normalized path with a drive letter. Returns null on failure or
            // when 1024 characters are not enough.
            uint n = GetFinalPathNameByHandleW(handle.DangerousGetHandle(), tampon, (uint)tampon.Capacity, 0);
            if (n == 0 || n >= tampon.Capacity) return null;
            string s = tampon.ToString();
            // Drops the \\?\ and \\?\UNC\ prefixes so the result compares with ordinary paths.
            if (s.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + s[8..];
            return s.StartsWith(@"\\?\", StringComparison.Ordinal) ? s[4..] : s;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only the requested path is expanded from short 8.3 names. Case and trailing separators are
    /// ignored.
    /// </summary>
    public static bool MemeChemin(string reel, string demande)
        => string.Equals(reel.TrimEnd('\\'), NomLong(demande).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    // ------- handle ouvert -------

    /// <summary>Problème rencontré sur le handle déjà ouvert (raison affichable), null si le fichier est sûr.</summary>
    public static string ProblemeDeHandle(SafeFileHandle handle, bool refuserLiensPhysiques)
    {
        nint h = handle.DangerousGetHandle();
        if (GetFileType(h) != TypeDisque)
            return "Ce n'est pas un fichier sur le disque (périphérique ou tube).";
        if (!GetFileInformationByHandle(h, out InfoHandle info))
            return "Le type de ce fichier n'a pas pu être vérifié.";
        if ((info.Attributs & DossierAttribut) != 0)
            return "C'est un dossier, pas un fichier.";
        // A link count above 1 means the same data is also reachable under another name.
        if (refuserLiensPhysiques && info.NombreLiens > 1)
            return "Ce fichier a plusieurs noms (lien physique) : refusé.";
        return null;
    }

    // ------- Win32 -------

    private const uint ReparseAttribut = 0x400, DossierAttribut = 0x10, TypeDisque = 1;
    private const uint TagNuage = 0x9000001A, MasqueNuage = 0xF000u;   // tags des placeholders nuage
    private const uint TagDedup = 0x80000013;                           // déduplication Windows : un simple duplicat, PAS un lien

    /// <summary>
    /// Pack = 4 keeps the longs on 4-byte offsets, matching the layout of the native FILETIME
    /// pairs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct DonneesRecherche
    {
        public uint Attributs;
        public long Creation, Acces, Ecriture;
        public uint TailleHaute, TailleBasse, Reserve0, Reserve1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Nom;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string NomCourt;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct InfoHandle
    {
        public uint Attributs;
        public long Creation, Acces, Ecriture;
        public uint SerieVolume, TailleHaute, TailleBasse, NombreLiens, IndexHaut, IndexBas;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindFirstFileW(string chemin, out DonneesRecherche donnees);

    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint recherche);

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(nint handle, out InfoHandle info);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(nint handle, StringBuilder tampon, uint taille, uint drapeaux);

    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathName(string court, StringBuilder long_, uint taille);
}
