/*
 * Checks how LandeniaApi turns HTTP failures into ErreurLandenia. The cases are a rejected token,
 * a reason sent by the server, fixed messages for statuses without a body, the Retry-After header
 * and a size cap on downloaded bodies. Most tests build the client around a Transport whose
 * function answers every request, with a fixed token and a callback that does nothing. Two tests
 * talk to the test server obtained from TourDeTest.ApiAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class LandeniaApiTests
{
    /// <summary>
    /// Every request gets the response built by repondre. The token is fixed and the expiry
    /// callback does nothing.
    /// </summary>
    static LandeniaApi Api(Func<HttpRequestMessage, HttpResponseMessage> repondre) =>
        new(new HttpClient(new Transport(repondre)), () => Task.FromResult<string?>("jeton"), () => { });

    [Fact]
    public async Task Un_jeton_refuse_par_la_tour_est_signale_et_donne_le_message_d_expiration()
    {
        // Its result is discarded. The client below is a default HttpClient with a token the
        // server does not know.
        await TourDeTest.ApiAsync();
        var signale = 0;
        var api = new LandeniaApi(new HttpClient(), () => Task.FromResult<string?>("jeton-inconnu"), () => signale++);
        var erreur = await Assert.ThrowsAsync<ErreurLandenia>(() => api.GetAsync<Moi>("moi"));
        Assert.Equal((401, "Votre connexion a expiré. Reconnectez-vous."), (erreur.Statut, erreur.Message));
        // The callback counts its calls. Exactly one call shows that the refused token is reported
        // once for the failed request.
        Assert.Equal(1, signale);
    }

    [Fact]
    public async Task Le_motif_de_la_tour_est_montre_tel_quel()
    {
        var api = await TourDeTest.ApiAsync();
        // A 404 that carries a reason from the server keeps that text instead of a generic
        // message.
        var erreur = await Assert.ThrowsAsync<ErreurLandenia>(() => Billets.RepondreAsync(api, "inconnu", "Allô"));
        Assert.Equal((404, "Ce billet n'existe pas."), (erreur.Statut, erreur.Message));
    }

    [Theory]
    [InlineData(403, "Vous n'avez pas la permission de faire cela.")]
    [InlineData(429, "La tour Landenia est très sollicitée. Réessayez dans un instant.")]
    [InlineData(503, "La tour Landenia redémarre ou est occupée. Réessayez dans une minute.")]
    [InlineData(500, "Le serveur Landenia a répondu une erreur (500).")]
    public async Task Un_refus_sans_corps_a_son_message(int statut, string message)
    {
        // No body is sent, so each message comes from the status alone. A 500 falls back to a
        // generic text that includes the code.
        var erreur = await Assert.ThrowsAsync<ErreurLandenia>(() => Api(_ => new((HttpStatusCode)statut)).GetAsync<Moi>("moi"));
        Assert.Equal((statut, message), (erreur.Statut, erreur.Message));
    }

    [Fact]
    public async Task Retry_After_se_lit_en_secondes_et_en_date()
    {
        var enSecondes = await Assert.ThrowsAsync<ErreurLandenia>(() => Api(_ =>
            new(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(90)) } }).GetAsync<Moi>("moi"));
        Assert.Equal(TimeSpan.FromSeconds(90), enSecondes.RetryApres);

        var enDate = await Assert.ThrowsAsync<ErreurLandenia>(() => Api(_ =>
            new(HttpStatusCode.ServiceUnavailable) { Headers = { RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(2)) } }).GetAsync<Moi>("moi"));
        // A date two minutes ahead becomes a remaining delay. The range allows for time passing
        // during the call.
        Assert.InRange(enDate.RetryApres!.Value, TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(120));

        var passee = await Assert.ThrowsAsync<ErreurLandenia>(() => Api(_ =>
            new(HttpStatusCode.ServiceUnavailable) { Headers = { RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(-2)) } }).GetAsync<Moi>("moi"));
        // A date already past is clamped to zero, never a negative delay.
        Assert.Equal(TimeSpan.Zero, passee.RetryApres);
    }

    [Fact]
    public async Task GetOctets_refuse_un_corps_trop_gros_annonce_ou_en_flux()
    {
        // A 2000-byte body against a 1000-byte limit is refused on its announced Content-Length.
        var annonce = Api(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[2000]) });
        Assert.Equal("Ce fichier est trop gros pour être ouvert ici.",
            (await Assert.ThrowsAsync<ErreurLandenia>(() => annonce.GetOctetsAsync("f", 1000))).Message);

        // Sans Content-Length, la taille se contrôle pendant la lecture.
        var enFlux = Api(_ => new(HttpStatusCode.OK) { Content = new StreamContent(new FluxSansLongueur(new byte[2000])) });
        Assert.Equal("Ce fichier est trop gros pour être ouvert ici.",
            (await Assert.ThrowsAsync<ErreurLandenia>(() => enFlux.GetOctetsAsync("f", 1000))).Message);

        var juste = Api(_ => new(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(new byte[1000])
            {
                Headers = { ContentType = new("image/png"), ContentDisposition = new("attachment") { FileName = "\"a.png\"" } },
            },
        });
        // A body of exactly the limit is accepted, and the quotes around the file name are
        // stripped.
        var (octets, nom, type) = await juste.GetOctetsAsync("f", 1000);
        Assert.Equal((1000, "a.png", "image/png"), (octets.Length, nom, type));
    }

    /// <summary>
    /// This stream cannot seek and throws on Length, so no size is announced and the limit has to
    /// be enforced while reading.
    /// </summary>
    sealed class FluxSansLongueur(byte[] octets) : MemoryStream(octets)
    {
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
    }
}
