/*
 * Drives ActualisationMessages through scripted readers and a fake clock, checking when the
 * conversation list is read again, how the waits between cycles grow after failures, that a reset
 * throws away a cycle already under way, and which new messages raise a notice. The Banc harness
 * turns the background loop into a step-by-step one. Its wait delegate records the delay, advances
 * the clock, then blocks until the test releases the next cycle. Each assertion therefore sees
 * exactly the effects of the cycles run so far.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class ActualisationMessagesTests
{
    static readonly DateTimeOffset Debut = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a message from an id, a sender uid, a send time and a text, leaving every other field
    /// null or empty.
    /// </summary>
    static Message Msg(string id, string de, string envoye, string texte = "Bonjour") =>
        new(id, de, texte, envoye, null, null, null, null, [], null);

    static Conversation Conv(string conv, string avec, int nonlus, Message? dernier) =>
        new(conv, new PersonneMessagerie(avec, "Nom " + avec), nonlus, dernier);

    /// <summary>
    /// Fait tourner la boucle cycle par cycle : chaque attente est notée, avance l'horloge et rend
    /// la main au test, qui relance le cycle suivant.
    /// </summary>
    sealed class Banc
    {
        public DateTimeOffset Heure = Debut;
        public readonly List<TimeSpan> Attentes = [];
        /// <summary>
        /// Scripted answers for the unread-total reader, one dequeued per cycle; each test enqueues
        /// exactly as many as the cycles it runs, since Dequeue on an empty queue throws.
        /// </summary>
        public readonly Queue<Func<Task<int>>> Nonlus = new();
        public List<Conversation> Liste = [];
        public int LecturesListe;
        /// <summary>
        /// arrivee is released each time the loop reaches its wait, and suite lets that wait
        /// return; both start at zero, so the loop and the test take turns strictly.
        /// </summary>
        readonly SemaphoreSlim arrivee = new(0), suite = new(0);
        public readonly ActualisationMessages Actualisation;

        public Banc()
        {
            // Arguments in order: the total reader, the list reader (which counts its calls), the
            // wait, the clock, and a last delegate that always gives zero. The wait passes the
            // loop's cancellation token to suite.WaitAsync, so a cancelled loop is not left
            // blocked there.
            Actualisation = new(
                _ => Nonlus.Dequeue()(),
                _ => { LecturesListe++; return Task.FromResult(Liste); },
                async (d, t) => { Attentes.Add(d); Heure += d; arrivee.Release(); await suite.WaitAsync(t); },
                () => Heure,
                () => TimeSpan.Zero);
        }

        public void Total(int n) => Nonlus.Enqueue(() => Task.FromResult(n));
        /// <summary>
        /// Queues a failure with status 503 and an optional retry delay; it is thrown when the loop
        /// asks for the total.
        /// </summary>
        public void Echec(TimeSpan? retry = null) => Nonlus.Enqueue(() => throw new ErreurLandenia("coupé", 503, retry));

        /// <summary>
        /// Starts the loop and returns once it reaches its first wait, failing the test if that
        /// takes more than five seconds.
        /// </summary>
        public async Task PremierCycleAsync()
        {
            Actualisation.Demarrer();
            Assert.True(await arrivee.WaitAsync(5000));
        }

        /// <summary>
        /// Lets the blocked wait return, then waits at most five seconds for the loop to finish one
        /// more cycle and reach its next wait.
        /// </summary>
        public async Task CycleSuivantAsync()
        {
            suite.Release();
            Assert.True(await arrivee.WaitAsync(5000));
        }
    }

    [Fact]
    public async Task La_liste_n_est_relue_que_quand_le_total_change_et_les_totaux_sont_publies_une_fois()
    {
        var banc = new Banc { Liste = [Conv("c1", "bob", 1, Msg("m1", "bob", "2026-12-01T09:00:00Z"))] };
        var totaux = new List<int>();
        banc.Actualisation.TotalChange += totaux.Add;
        // Totals 1, 1, 2 for three cycles: the list should be read on the first, skipped on the
        // second because the total is unchanged, and read again on the third.
        banc.Total(1); banc.Total(1); banc.Total(2);

        await banc.PremierCycleAsync();
        Assert.Equal(1, banc.LecturesListe);
        await banc.CycleSuivantAsync();
        Assert.Equal(1, banc.LecturesListe);
        banc.Liste = [Conv("c1", "bob", 2, Msg("m2", "bob", "2026-12-01T10:00:10Z"))];
        await banc.CycleSuivantAsync();
        Assert.Equal(2, banc.LecturesListe);
        // TotalChange fires only on a change, so the repeated 1 is published once, giving [1, 2].
        Assert.Equal([1, 2], totaux);
        banc.Actualisation.Pause();
    }

    [Fact]
    public async Task Les_attentes_s_allongent_apres_chaque_echec_et_respectent_un_retry_plus_long()
    {
        var banc = new Banc();
        banc.Total(0);
        // Script: one success, three plain failures, a failure asking for a retry after five
        // minutes, then a success; the first cycle plus five more use up all six.
        banc.Echec(); banc.Echec(); banc.Echec(); banc.Echec(TimeSpan.FromMinutes(5));
        banc.Total(0);

        await banc.PremierCycleAsync();
        for (int i = 0; i < 5; i++) await banc.CycleSuivantAsync();

        // Trace: 15 s after the success; each failure doubles it to 30, 60 and 120; the fourth
        // failure would give 240, but its 300 s retry is longer and wins; the final success brings
        // the wait back to 15 and Echecs back to 0.
        Assert.Equal(new[] { 15, 30, 60, 120, 300, 15 }.Select(s => TimeSpan.FromSeconds(s)), banc.Attentes);
        Assert.Equal(0, banc.Actualisation.Echecs);
        banc.Actualisation.Pause();
    }

    [Fact]
    public async Task Un_cycle_commence_avant_Reinitialiser_ne_publie_rien()
    {
        // The total read is left pending on this source, and entree tells the test that the loop
        // has entered it, so Reinitialiser can be called mid-cycle.
        var lecture = new TaskCompletionSource<int>();
        var entree = new TaskCompletionSource();
        var publie = false;
        // Only the clock is supplied; the other constructor parameters keep their defaults.
        var actualisation = new ActualisationMessages(
            _ => { entree.TrySetResult(); return lecture.Task; },
            _ => Task.FromResult(new List<Conversation> { Conv("c1", "bob", 3, null) }),
            maintenant: () => Debut);
        actualisation.TotalChange += _ => publie = true;
        actualisation.ConversationsChangees += _ => publie = true;

        actualisation.Demarrer();
        await entree.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Reset while the total read is still pending. Completing it afterwards with 3, and with a
        // list that also holds three unread, must neither raise an event nor keep a list.
        actualisation.Reinitialiser();
        lecture.SetResult(3);
        await Task.Delay(200);

        Assert.False(publie);
        Assert.Null(actualisation.DerniereListe);
    }

    [Fact]
    public async Task Un_nouveau_message_d_un_autre_est_annonce_une_fois_et_jamais_le_mien_ni_le_fil_visible()
    {
        var liste = new List<Conversation>
        {
            Conv("c1", "bob", 1, Msg("m1", "bob", "2026-12-01T09:00:00Z")),
            Conv("c2", "eve", 0, null),
        };
        // Refreshes are driven by hand rather than by the loop; MonUid marks which sender is the
        // current account.
        var actualisation = new ActualisationMessages(_ => Task.FromResult(0), _ => Task.FromResult(liste)) { MonUid = "moi" };
        var avis = new List<AvisMessage>();
        actualisation.Avis += avis.Add;

        // Le premier relevé ne sert que de référence.
        await actualisation.RafraichirConversationsAsync();
        Assert.Empty(avis);

        // A new message from another sender in c1 gives one notice; the identical third refresh
        // adds none, because that message was already seen.
        liste = [Conv("c1", "bob", 2, Msg("m2", "bob", "2026-12-01T09:05:00Z", "Tu es là ?")), Conv("c2", "eve", 0, null)];
        await actualisation.RafraichirConversationsAsync();
        await actualisation.RafraichirConversationsAsync();
        var seul = Assert.Single(avis);
        Assert.Equal(("c1", "bob", "Nom bob", "Tu es là ?"), (seul.Conv, seul.Uid, seul.Nom, seul.Texte));

        // Mon propre message, puis un message dans le fil affiché : rien.
        liste = [Conv("c1", "bob", 2, Msg("m3", "moi", "2026-12-01T09:06:00Z")), Conv("c2", "eve", 0, null)];
        await actualisation.RafraichirConversationsAsync();
        actualisation.ConversationVisible = "c2";
        actualisation.FilVisibleActif = true;
        // A new message arrives in c2 while c2 is shown and its window is active, so the count of
        // notices stays at one.
        liste = [Conv("c1", "bob", 2, Msg("m3", "moi", "2026-12-01T09:06:00Z")), Conv("c2", "eve", 1, Msg("m4", "eve", "2026-12-01T09:07:00Z"))];
        await actualisation.RafraichirConversationsAsync();
        Assert.Single(avis);

        // Fenêtre cachée : le fil ouvert n'est plus sous les yeux, son nouveau message s'annonce.
        actualisation.FilVisibleActif = false;
        liste = [Conv("c1", "bob", 2, Msg("m3", "moi", "2026-12-01T09:06:00Z")), Conv("c2", "eve", 2, Msg("m5", "eve", "2026-12-01T09:08:00Z"))];
        await actualisation.RafraichirConversationsAsync();
        Assert.Equal("c2", avis[^1].Conv);
    }
}
