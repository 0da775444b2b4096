using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace Landenia.Services;

/// Assistance à distance. Le poste s'identifie par un identifiant aléatoire
/// conservé localement.
public sealed class Assistance
{
    private readonly LandeniaApi _api;

    public Assistance(LandeniaApi api) => _api = api;

    public static string PosteLocal()
    {
        var path = Path.Combine(Config.Dossier, "poste-assistance.txt");
        // Content that is not a GUID in hyphenated "D" form counts as missing, so a fresh
        // identifier replaces it.
        if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path), "D", out var existing))
            return existing.ToString("D");
        var id = Guid.NewGuid().ToString("D");
        // FileMode.Create truncates any existing file before the new identifier is written.
        using var f = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var s = new StreamWriter(f);
        s.Write(id);
        return id;
    }

    public Task<VueAssistance> LireAsync(string installation, CancellationToken annuler)
        => _api.GetAsync<VueAssistance>("assistance/demandes?installation=" + Uri.EscapeDataString(installation), annuler);

    public async Task<DemandeAssistance> DemanderAsync(string installation, CancellationToken annuler)
    {
        // Only the Demande part of the server's answer reaches the caller.
        var r = await _api.EnvoyerJsonAsync<Resultat>(HttpMethod.Post, "assistance/demandes",
            new { installation }, annuler);
        return r.Demande;
    }

    public async Task<DemandeAssistance> RepondreAsync(DemandeAssistance demande, string action, string installation, CancellationToken annuler)
    {
        // Each segment is escaped on its own, so a "/" inside Uid, Id or action cannot add a path
        // level.
        var r = await _api.EnvoyerJsonAsync<Resultat>(HttpMethod.Post,
            $"assistance/demandes/{Uri.EscapeDataString(demande.Uid)}/{Uri.EscapeDataString(demande.Id)}/{Uri.EscapeDataString(action)}",
            new { installation }, annuler);
        return r.Demande;
    }

    private sealed record Resultat(DemandeAssistance Demande);
}
