/*
 * Tests JournalTour, which fetches a session's event journal through LandeniaApi and turns JSON
 * events into display lines. The first test drives it with a transport that always answers 404 and
 * an injected millisecond clock, to show the fallback route and the pause that follows. The second
 * test feeds a hand-written JSON document straight to the static Lire.
 */
using System.Net;
using System.Text.Json;
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class JournalTourTests
{
    [Fact]
    public async Task Apres_un_404_la_seconde_route_est_essayee_puis_une_pause_suit_quand_les_deux_manquent()
    {
        var transport = new Transport(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        var api = new LandeniaApi(new HttpClient(transport), () => Task.FromResult<string?>("j"), () => { });
        // The clock is a local that the lambda captures, so advancing it moves time for the
        // journal without any waiting.
        long horloge = 5000;
        var journal = new JournalTour(api, () => horloge);

        Assert.Empty(await journal.RattraperAsync("a 1", "poste", default));
        // The id is URL-escaped (a space becomes %20). When the first route returns 404, the
        // second route shape is tried, and the result is an empty list rather than an exception.
        Assert.Equal(["/assistance/prise/a%201/journal?installation=poste&depuis=0", "/assistance/a%201/prise/journal?installation=poste&depuis=0"],
            transport.Chemins.Select(c => c[c.IndexOf("/assistance")..]));

        // At 59 s after the failure (clock 64000) no request goes out. At 60 s (clock 65000) both
        // routes are tried again, so the pause lasts one minute.
        horloge += 59_000;
        await journal.RattraperAsync("a 1", "poste", default);
        Assert.Equal(2, transport.Chemins.Count);
        horloge += 1_000;
        await journal.RattraperAsync("a 1", "poste", default);
        Assert.Equal(4, transport.Chemins.Count);
    }

    [Fact]
    public void Lire_garde_les_evenements_apres_depuis_tries_et_les_decrit()
    {
        var racine = JsonDocument.Parse("""
            { "evenements": [
              { "n": 4, "quand": "2026-12-01T10:04:00Z", "type": "resultat", "statut": "refuse", "erreur": "Chemin\ninterdit" },
              { "n": 2, "quand": "2026-12-01T10:02:00", "type": "commande", "par": "Bastien", "commande": { "type": "fiche", "resume": "" } },
              { "n": 1, "type": "prise-ouverte" },
              { "type": "fin" },
              { "n": 3, "type": "arret", "motif": "Fini." }
            ] }
            """).RootElement;
        // Only events with n above 1 are kept, so n 1 and the event without n are dropped, and the
        // rest come back sorted by n. A time without an offset is read as UTC. A stop without par
        // is attributed to L'équipe. The newline in the error becomes a space, and the status
        // refuse sets Refus.
        var liste = JournalTour.Lire(racine, 1);
        Assert.Equal([2L, 3L, 4L], liste.Select(e => e.N));
        Assert.Equal("Tour · Bastien demande : fiche", liste[0].Texte);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 2, 0, TimeSpan.Zero), liste[0].Quand);
        Assert.Equal("Tour · Arrêt demandé par L'équipe : Fini.", liste[1].Texte);
        Assert.Equal(("Tour · Résultat (refuse) : Chemin interdit", true), (liste[2].Texte, liste[2].Refus));
    }
}
