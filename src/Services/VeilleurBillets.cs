namespace Landenia.Services;

/// <summary>
/// Veille les réponses de Selbemex sur les billets, toutes les 30 s, par consultation périodique
/// (PeriodicTimer).
/// </summary>
public sealed class VeilleurBillets
{
    public static readonly TimeSpan Intervalle = TimeSpan.FromSeconds(30);

    private readonly LandeniaApi api;
    private readonly Connexion connexion;

    // Relevé précédent, par billet : nombre de lignes de Selbemex et date de mise à jour.
    private Dictionary<string, (int reponses, string maj)>? connus;
    /// <summary>
    /// Non-null exactly while a loop is running; Demarrer uses it to refuse a second loop.
    /// </summary>
    private CancellationTokenSource? arret;
    // La dernière boucle lancée : une nouvelle attend qu'elle ait fini sa consultation.
    private Task? boucle;

    /// <summary>Une consultation a vu du nouveau (réponse, statut, ou billet apparu/disparu).</summary>
    public event Action? BilletsChanges;

    /// <summary>Une nouvelle réponse de Selbemex est arrivée sur le billet donné.</summary>
    public event Action<Billet, int>? NouvelleReponse;

    public VeilleurBillets(LandeniaApi api, Connexion connexion)
    {
        this.api = api;
        this.connexion = connexion;
    }

    public void Demarrer()
    {
        if (arret is not null)
        {
            return;
        }

        arret = new CancellationTokenSource();
        var jeton = arret.Token;
        var ancienne = boucle;
        // Not awaited: the loop runs on its own and stops when this token is cancelled. It starts
        // once the stopped loop has ended, so two checks never share the snapshot.
        boucle = Task.Run(async () =>
        {
            if (ancienne is not null) { try { await ancienne.ConfigureAwait(false); } catch { /* arrêt de l'ancienne boucle */ } }
            await BoucleAsync(jeton).ConfigureAwait(false);
        });
    }

    public void Arreter()
    {
        arret?.Cancel();
        arret = null;
    }

    private async Task BoucleAsync(CancellationToken jeton)
    {
        using var horloge = new PeriodicTimer(Intervalle);
        // do/while so the first check happens immediately rather than after 30 s.
        do
        {
            try
            {
                await VerifierAsync();
            }
            catch
            {
                // Échec d'une consultation : on retente au prochain cycle.
            }
        }
        while (await horloge.WaitForNextTickAsync(jeton).ConfigureAwait(false));
    }

    /// <summary>Une consultation des billets du sous-traitant connecté.</summary>
    public async Task VerifierAsync()
    {
        if (!connexion.EstConnecte)
        {
            // Forgetting the last snapshot means the next connected check only records a baseline
            // and announces nothing.
            connus = null;
            return;
        }

        List<Billet> actuels = await Billets.MesBilletsAsync(api).ConfigureAwait(false);

        var precedent = connus;
        // Replaced before comparing. Duplicate ticket ids make ToDictionary throw, which the loop
        // swallows until the next cycle.
        connus = actuels.ToDictionary(b => b.Id, b => (b.Fil.Count(l => l.DeSelbemex), b.Maj));

        if (precedent is null)
        {
            // Premier relevé après (re)connexion : rien n'est annoncé comme nouveau.
            return;
        }

        var changement = false;

        foreach (var billet in actuels)
        {
            var maintenant = connus[billet.Id];

            if (!precedent.TryGetValue(billet.Id, out var avant))
            {
                // Billet apparu entre deux relevés.
                changement = true;
                continue;
            }

            // Any change to Maj counts as a change, even with no new Selbemex line.
            if (avant.maj != maintenant.maj)
            {
                changement = true;
            }

            // Example: 2 lines before and 4 now raises NouvelleReponse with 2. A drop in count
            // raises nothing.
            if (maintenant.reponses > avant.reponses)
            {
                NouvelleReponse?.Invoke(billet, maintenant.reponses - avant.reponses);
            }
        }

        // A ticket that disappeared is only caught here: 3 before and 2 now differs even when no
        // other ticket changed.
        if (changement || precedent.Count != connus.Count)
        {
            BilletsChanges?.Invoke();
        }
    }
}
