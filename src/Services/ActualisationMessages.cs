namespace Landenia.Services;

/// <summary>Un avis pour la banderole : <paramref name="Cle"/> identifie le dernier message connu et change
/// quand un nouveau message arrive.</summary>
public sealed record AvisMessage(string Conv, string Uid, string Nom, string Texte, string Cle);

/// <summary>
/// Actualisation périodique des messages. Les non lus sont relus toutes les 15 s, la liste des conversations
/// au plus toutes les 60 s. Après un échec, l'attente passe à 30 s, 1 min puis 2 min, avec une variation aléatoire.
/// </summary>
public sealed partial class ActualisationMessages
{
    private readonly Func<CancellationToken, Task<int>> lireNonlus;
    private readonly Func<CancellationToken, Task<List<Conversation>>> lireConversations;
    private readonly Func<TimeSpan, CancellationToken, Task> attendre;
    private readonly Func<DateTimeOffset> maintenant;
    private readonly Func<TimeSpan> variation;

    public static readonly TimeSpan Intervalle = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan IntervalleConversations = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan[] Attentes = [TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120)];

    private readonly object verrou = new();
    private readonly Dictionary<string, string> annonces = new();
    private CancellationTokenSource? arret;
    private Task? boucle;
    private DateTimeOffset? dernierDebut;
    private DateTimeOffset? dernieresConversations;
    private int? dernierTotal;
    private int echecs;
    private TimeSpan? retryApres;
    private bool referencePrise;
    private int epoque;
    private int? totalPublie;

    // Contexte fourni par l'UI : conversations ignorées (envoyées par moi) et fil courant.
    public string? MonUid { get; set; }
    public string? ConversationVisible { get; set; }

    public bool FilVisibleActif { get; set; }

    public event Action<List<Conversation>>? ConversationsChangees;
    /// <summary>Un nouveau message dans une conversation (le plus récent, hors soi et hors fil affiché).</summary>
    public event Action<AvisMessage>? Avis;
    public event Action<int>? TotalChange;

    public bool EnMarche { get { lock (verrou) return arret is not null && boucle is not null && !boucle.IsCompleted; } }
    public int Echecs => echecs;
    public int? DernierTotal => dernierTotal;
    /// <summary>Dernière liste de conversations connue.</summary>
    public IReadOnlyList<Conversation>? DerniereListe { get; private set; }
    public DateTimeOffset? DerniereListeA => dernieresConversations;

    public ActualisationMessages(
        Func<CancellationToken, Task<int>> lireNonlus,
        Func<CancellationToken, Task<List<Conversation>>> lireConversations,
        Func<TimeSpan, CancellationToken, Task>? attendre = null,
        Func<DateTimeOffset>? maintenant = null,
        Func<TimeSpan>? variation = null)
    {
        this.lireNonlus = lireNonlus;
        this.lireConversations = lireConversations;
        this.attendre = attendre ?? ((d, t) => Task.Delay(d, t));
        this.maintenant = maintenant ?? (() => DateTimeOffset.UtcNow);
        this.variation = variation ?? (() => TimeSpan.FromMilliseconds(Random.Shared.Next(0, 3000)));
    }

    public void Demarrer()
    {
        Task? ancienne;
        CancellationToken jeton;
        lock (verrou)
        {
            if (arret is not null && boucle is not null && !boucle.IsCompleted) return;
            ancienne = boucle;
            arret = new CancellationTokenSource();
            jeton = arret.Token;
            // Le nouveau cycle ne peut pas avancer avant la fin de l'ancienne boucle.
            boucle = Task.Run(async () =>
            {
                if (ancienne is not null) { try { await ancienne.ConfigureAwait(false); } catch { /* annulation ou erreur déjà traitée */ } }
                await BoucleAsync(jeton).ConfigureAwait(false);
            });
        }
    }

    public void Pause() { lock (verrou) { arret?.Cancel(); arret = null; } }
    public void Reprendre() => Demarrer();

    /// <summary>Ferme totalement la session de messages : un cycle déjà en vol ne pourra plus publier dans la nouvelle UI.</summary>
    public void Reinitialiser()
    {
        Pause();
        lock (verrou)
        {
            epoque++;
            DerniereListe = null;
            dernierDebut = null;
            dernieresConversations = null;
            dernierTotal = null;
            totalPublie = null;
            echecs = 0;
            retryApres = null;
            referencePrise = false;
            annonces.Clear();
            MonUid = null;
            ConversationVisible = null;
            FilVisibleActif = false;
        }
    }

    private async Task BoucleAsync(CancellationToken t)
    {
        try
        {
            while (!t.IsCancellationRequested)
            {
                var requis = AttenteAvantProchain();
                if (requis > TimeSpan.Zero) await attendre(requis, t).ConfigureAwait(false);
                t.ThrowIfCancellationRequested();
                await CycleAsync(t).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { } // arrêt normal : timer annulé ou Pause
    }

    /// <summary>La grâce 30 s/1 min/2 min est une base minimale : le nouveau départ retenu peut être plus tardif.</summary>
    private TimeSpan AttenteAvantProchain() {
        if (dernierDebut is not { } debut) return TimeSpan.Zero;
        var requise = echecs == 0 ? Intervalle : Attentes[Math.Min(echecs, Attentes.Length) - 1] + variation();
        if (retryApres is { } retry && retry > requise) requise = retry;
        if (requise < Intervalle) requise = Intervalle;
        var restante = debut + requise - maintenant();
        return restante > TimeSpan.Zero ? restante : TimeSpan.Zero;
    }

    /// <summary>
    /// Un cycle : les non lus, puis la liste des conversations quand le total a changé, qu'aucune
    /// liste n'est connue ou que la dernière a vieilli ; sinon le total seul est publié.
    /// </summary>
    private async Task CycleAsync(CancellationToken t)
    {
        int epoqueCycle;
        lock (verrou)
        {
            epoqueCycle = epoque;
            dernierDebut = maintenant();
        }
        try
        {
            var total = await lireNonlus(t).ConfigureAwait(false);
            // Un Reinitialiser pendant la lecture : ce cycle appartient à l'ancienne session.
            if (epoqueCycle != epoque) return;
            var vieille = dernieresConversations is not { } lue || maintenant() - lue >= IntervalleConversations;
            if (total != dernierTotal || DerniereListe is null || vieille)
                await RafraichirConversationsAsync(t).ConfigureAwait(false);
            else
                PublierTotal(total);
            if (epoqueCycle != epoque) return;
            echecs = 0;
            retryApres = null;
        }
        catch (ErreurLandenia e)
        {
            if (epoqueCycle != epoque) return;
            echecs++;
            retryApres = e.RetryApres;
        }
    }

    public async Task RafraichirConversationsAsync(CancellationToken t = default)
    {
        var epoqueLecture = epoque;
        var conversations = await lireConversations.Invoke(t).ConfigureAwait(false);
        int nonlus;
        var avis = new List<AvisMessage>();
        // Vérifiée sous le verrou : un Reinitialiser ne peut pas passer entre l'époque et les écritures.
        lock (verrou)
        {
            if (epoqueLecture != epoque) return;
            dernieresConversations = maintenant();
            DerniereListe = conversations;
            nonlus = conversations.Sum(c => c.Nonlus);
            var premierePrise = !referencePrise;
            referencePrise = true;
            dernierTotal = nonlus;
            foreach (var c in conversations)
            {
                var cle = CleAvis(c);
                // Au premier relevé, les messages déjà présents servent seulement de référence.
                if (premierePrise) { annonces[c.Conv] = cle; continue; }
                // Sans annonce, une conversation sans non lus perd sa référence.
                if (!DoitAnnoncer(c)) { if (c.Nonlus == 0) annonces.Remove(c.Conv); continue; }
                annonces[c.Conv] = cle;
                avis.Add(new(c.Conv, c.Avec.Uid, c.NomAffiche, TexteAvis(c), cle));
            }
        }
        // Les événements sont publiés hors du verrou.
        PublierTotal(nonlus);
        foreach (var a in avis) Avis?.Invoke(a);
        ConversationsChangees?.Invoke(conversations);
    }

    private void PublierTotal(int total)
    {
        lock (verrou)
        {
            if (totalPublie == total) return;
            totalPublie = total;
        }
        TotalChange?.Invoke(total);
    }

    /// <summary>Clé d'annonce : conversation, envoi du dernier message et non lus.</summary>
    private static string CleAvis(Conversation c) =>
        $"{c.Conv}|{c.Dernier?.Envoye}|{c.Nonlus}";

    private bool DoitAnnoncer(Conversation c)
    {
        if (c.Nonlus <= 0 || c.Dernier is null) return false;
        if (c.Dernier.De is not null && c.Dernier.De == MonUid) return false;
        // Le fil ouvert n'est vu que si la fenêtre est visible : caché, il s'annonce comme un autre.
        if (FilVisibleActif && c.Conv == ConversationVisible) return false;
        if (annonces.TryGetValue(c.Conv, out var annonce))
        {
            var parties = annonce.Split('|');
            var envoye = parties[1];
            var nonlusAnnonces = int.Parse(parties[2]);
            if (envoye == (c.Dernier.Envoye ?? "") && nonlusAnnonces >= c.Nonlus) return false;
        }
        return true;
    }

    public static string TexteAvis(Conversation c)
    {
        var texte = c.ApercuTexte;
        if (texte.Length == 0) texte = "Nouveau message";
        return texte.Length <= 140 ? texte : texte[..140] + "…";
    }
}
