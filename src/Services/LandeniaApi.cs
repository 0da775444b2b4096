using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Landenia.Services;

/// <summary>
/// Client HTTP de la tour Landenia : chaque requête porte le jeton Bearer fourni par Connexion.
/// </summary>
public sealed class LandeniaApi
{
    /// <summary>
    /// Shared by all instances so connections are reused. A timeout surfaces as a cancellation
    /// without the caller's token being cancelled.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // Transfert de fichiers : délai plus long que celui des envois JSON.
    private static readonly HttpClient httpFichiers = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Web defaults: camelCase names and case-insensitive matching.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient transport, transportFichiers;

    /// <summary>Fourniture du jeton Bearer ; null si aucun compte branché.</summary>
    private readonly Func<Task<string?>> lireJeton;

    /// <summary>La tour a refusé le jeton fourni (401) : on le signale à la connexion.</summary>
    private readonly Action signalerJetonRefuse;

    public LandeniaApi(Connexion connexion) : this(http, connexion.JetonValideAsync, connexion.JetonRefuse, httpFichiers)
    {
    }

    internal LandeniaApi(HttpClient transport, Func<Task<string?>> lireJeton, Action signalerJetonRefuse, HttpClient? transportFichiers = null)
    {
        this.transport = transport;
        // Without a file transport, transfers use the normal transport and its 30 s limit.
        this.transportFichiers = transportFichiers ?? transport;
        this.lireJeton = lireJeton;
        this.signalerJetonRefuse = signalerJetonRefuse;
    }

    public async Task<T> GetAsync<T>(string chemin, CancellationToken annuler = default)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Get, chemin, null, transport, annuler);
        return await LireAsync<T>(reponse);
    }

    public async Task<T> EnvoyerJsonAsync<T>(HttpMethod methode, string chemin, object? corps, CancellationToken annuler = default)
    {
        using var contenu = JsonContent.Create(corps, options: Json);
        using var reponse = await EnvoyerAsync(methode, chemin, contenu, transport, annuler);
        return await LireAsync<T>(reponse);
    }

    /// <summary>
    /// Dépôt d'octets bruts (corps non JSON, du type de contenu donné), par le transport des fichiers.
    /// </summary>
    public async Task<T> EnvoyerOctetsAsync<T>(string chemin, byte[] contenu, string typeContenu, CancellationToken annuler = default)
    {
        using var corps = new ByteArrayContent(contenu);
        corps.Headers.ContentType = MediaTypeHeaderValue.Parse(typeContenu);
        using var reponse = await EnvoyerAsync(HttpMethod.Post, chemin, corps, transportFichiers, annuler);
        return await LireAsync<T>(reponse);
    }

    /// <summary>
    /// Récupère des octets, le nom de fichier et le type de média renvoyés par la tour.
    /// Contrôle la taille annoncée avant lecture, puis pendant le flux.
    /// </summary>
    public async Task<(byte[] Octets, string? NomFichier, string? MediaType)> GetOctetsAsync(string chemin, long maxOctets, CancellationToken annuler = default)
    {
        // Headers only, so the size can be checked before the body is buffered.
        using var reponse = await EnvoyerAsync(HttpMethod.Get, chemin, null, transportFichiers, annuler, HttpCompletionOption.ResponseHeadersRead);
        // When Content-Length is missing the comparison is false, and only the streamed check
        // below applies.
        if (reponse.Content.Headers.ContentLength > maxOctets)
        {
            throw new ErreurLandenia("Ce fichier est trop gros pour être ouvert ici.");
        }
        try
        {
            await using var flux = await reponse.Content.ReadAsStreamAsync(annuler);
            using var sortie = new MemoryStream();
            var tampon = new byte[81_920];
            int lu;
            while ((lu = await flux.ReadAsync(tampon, annuler)) > 0)
            {
                // Checked before writing, so the buffer never exceeds maxOctets.
                if (sortie.Length + lu > maxOctets)
                {
                    throw new ErreurLandenia("Ce fichier est trop gros pour être ouvert ici.");
                }
                sortie.Write(tampon, 0, lu);
            }
            var disposition = reponse.Content.Headers.ContentDisposition;
            // The encoded filename* wins. The plain filename may arrive quoted, hence the Trim.
            return (sortie.ToArray(), disposition?.FileNameStar ?? disposition?.FileName?.Trim('"'), reponse.Content.Headers.ContentType?.MediaType);
        }
        catch (Exception ex) when (ex is not ErreurLandenia and not OperationCanceledException)
        {
            throw new ErreurLandenia("Le téléchargement a été coupé. Réessayez.");
        }
    }

    /// <summary>
    /// Délai de reprise indiqué par la tour (en-tête Retry-After), sous ses deux
    /// formes (secondes ou date HTTP). Null s'il ne l'a pas fourni.
    /// </summary>
    internal static TimeSpan? LireRetryApres(HttpResponseMessage reponse)
    {
        var retry = reponse.Headers.RetryAfter;
        if (retry?.Delta is { } delta)
        {
            return delta;
        }
        if (retry?.Date is { } date)
        {
            var attente = date - DateTimeOffset.UtcNow;
            // A date already past gives zero, never a negative delay.
            return attente > TimeSpan.Zero ? attente : TimeSpan.Zero;
        }
        return null;
    }

    private async Task<HttpResponseMessage> EnvoyerAsync(
        HttpMethod methode, string chemin, HttpContent? corps, HttpClient client,
        CancellationToken annuler, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        // chemin is resolved relative to Config.Api. If that base has no trailing slash, its last
        // segment is replaced.
        using var demande = new HttpRequestMessage(methode, new Uri(Config.Api, chemin)) { Content = corps };
        demande.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        demande.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await lireJeton());
        // On demande une réponse fraîche à chaque envoi, sans cache.
        demande.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        HttpResponseMessage reponse;
        try
        {
            reponse = await client.SendAsync(demande, option, annuler);
        }
        catch (OperationCanceledException) when (annuler.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            throw new ErreurLandenia("La tour Landenia ne répond pas. Vérifiez Internet et réessayez.");
        }

        if (reponse.IsSuccessStatusCode)
        {
            // On success the caller owns the response and must dispose it.
            return reponse;
        }

        if (reponse.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Jeton refusé : on le signale avant de relayer l'échec.
            reponse.Dispose();
            // Notified after the response is released, and before the throw, so the connection
            // learns of the refusal even if the caller ignores the error.
            signalerJetonRefuse();
            throw new ErreurLandenia("Votre connexion a expiré. Reconnectez-vous.", 401);
        }

        // Refus de la tour : son corps peut porter un motif lisible (`erreur`), sinon message générique.
        string? message = null;
        try
        {
            var erreur = await reponse.Content.ReadFromJsonAsync<ErreurServeur>(Json);
            message = erreur?.Erreur;
        }
        catch
        {
            // Corps absent ou non conforme : le message générique ci-dessous fait foi.
        }

        var statut = (int)reponse.StatusCode;
        // Read before Dispose, while the headers are still available.
        var retry = LireRetryApres(reponse);
        reponse.Dispose();
        throw new ErreurLandenia(
            message ?? (statut switch
            {
                403 => "Vous n'avez pas la permission de faire cela.",
                429 => "La tour Landenia est très sollicitée. Réessayez dans un instant.",
                502 or 503 or 504 => "La tour Landenia redémarre ou est occupée. Réessayez dans une minute.",
                _ => $"Le serveur Landenia a répondu une erreur ({statut})."
            }),
            statut,
            retry);
    }

    private static async Task<T> LireAsync<T>(HttpResponseMessage reponse)
    {
        try
        {
            // A literal JSON null body is reported as an empty reply.
            return await reponse.Content.ReadFromJsonAsync<T>(Json) ?? throw new ErreurLandenia("Réponse vide de la tour Landenia.");
        }
        catch (JsonException)
        {
            // Only JSON parse errors are translated; the ErreurLandenia thrown just above
            // propagates as is.
            throw new ErreurLandenia("La réponse de la tour Landenia est illisible.");
        }
    }

    /// <summary>Seule clé du corps JSON d'une erreur (ex. { "erreur": "IP non autorisée" }).</summary>
    private sealed record ErreurServeur(string? Erreur);
}
