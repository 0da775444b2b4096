using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Landenia.Services;

/// <summary>Connexion Landenia naturelle : ouvre l'identifiant Landenia dans le navigateur, reçoit le retour sur adresse locale.</summary>
public sealed class Connexion
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Protect and Unprotect must use these same bytes. Changing them makes an existing
    /// connexion.dat unreadable, and Lire then returns null, so the user appears signed out.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("landenia-windows/connexion/v1");

    public sealed record Jetons(string Acces, string? Renouvellement, string? Identite, DateTimeOffset Expire);

    private Jetons? jetons;

    public event Action? Change;

    public bool EstConnecte => jetons is not null;

    public Connexion()
    {
        jetons = Lire();
    }

    /// <summary>Ouvre l'identifiant Landenia dans le navigateur et attend le retour sur adresse locale.</summary>
    public async Task SeConnecterAsync(CancellationToken annuler = default)
    {
        string verificateur = Aleatoire();
        // The challenge is the unpadded base64url SHA-256 of the verifier's ASCII bytes. The
        // verifier is 32 random bytes, which gives 43 characters.
        string defi = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verificateur)));
        // The callback must echo this value (checked below), so a response not started by this
        // attempt is rejected.
        string etat = Aleatoire();

        // Port libre, choisi par le système.
        using var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        // The redirect_uri sent in the token request must match this one exactly, which is why the
        // same string is reused there.
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        string retour = $"http://127.0.0.1:{port}/connexion";

        var url = Config.Autoriser + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = "landenia-windows",
            ["redirect_uri"] = retour,
            ["scope"] = "openid profile email offline_access",
            ["state"] = etat,
            ["code_challenge"] = defi,
            ["code_challenge_method"] = "S256",
        }.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        using var delai = CancellationTokenSource.CreateLinkedTokenSource(annuler);
        // A single five-minute limit covers every accepted connection. When it expires, the wait
        // throws OperationCanceledException.
        delai.CancelAfter(TimeSpan.FromMinutes(5));
        Dictionary<string, string> recu;
        // On attend l'ouverture de /connexion : toute autre requête (favicon, balayage, autre programme) reçoit un 404
        // et n'interrompt pas la connexion.
        while (true)
        {
            using var client = await ecoute.AcceptTcpClientAsync(delai.Token);
            var requete = await LireRetourAsync(client, delai.Token);
            if (requete is null) continue;
            recu = requete;
            break;
        }

        if (recu.TryGetValue("error", out var refus))
            throw new ErreurLandenia(recu.GetValueOrDefault("error_description") ?? $"Connexion refusée ({refus}). Réessayez.");
        // A missing state gives null, which never equals etat.
        if (recu.GetValueOrDefault("state") != etat || !recu.TryGetValue("code", out var code))
            throw new ErreurLandenia("La connexion n'a pas abouti. Réessayez.");

        await DemanderJetonsAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = retour,
            ["code_verifier"] = verificateur,
        });
    }

    private static async Task<Dictionary<string, string>?> LireRetourAsync(TcpClient client, CancellationToken annuler)
    {
        var flux = client.GetStream();
        var tampon = new byte[8192];
        int lu = 0;
        // Reading stops at the end of the headers, when the client closes, or at 8192 bytes. Only
        // the request line is used, so a longer request that is cut short still works.
        while (lu < tampon.Length)
        {
            int n = await flux.ReadAsync(tampon.AsMemory(lu), annuler);
            if (n == 0) break;
            lu += n;
            if (Encoding.ASCII.GetString(tampon, 0, lu).Contains("\r\n\r\n")) break;
        }
        string tete = Encoding.ASCII.GetString(tampon, 0, lu);
        string[] premiere = tete.Split("\r\n")[0].Split(' ');
        // With no path on the request line, "/" is used, which gets a 404.
        string chemin = premiere.Length > 1 ? premiere[1] : "/";

        bool estRetour = chemin.StartsWith("/connexion", StringComparison.Ordinal);
        string page = estRetour
            ? "<!doctype html><meta charset=utf-8><title>Landenia</title><body style=\"font-family:Segoe UI,sans-serif;text-align:center;padding:60px\">"
              + "<h2>Connexion terminée</h2><p>Vous pouvez fermer cet onglet et revenir au programme Landenia.</p></body>"
            : "";
        byte[] corps = Encoding.UTF8.GetBytes(page);
        // Content-Length counts UTF-8 bytes, not characters, because the page contains accented
        // letters.
        byte[] reponse = Encoding.ASCII.GetBytes((estRetour ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
            "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + corps.Length + "\r\nConnection: close\r\n\r\n");
        await flux.WriteAsync(reponse, annuler);
        await flux.WriteAsync(corps, annuler);
        await flux.FlushAsync(annuler);

        // Les requêtes annexes (favicon, balayage) reçoivent 404 et ne déclenchent pas d'échec : la connexion reprend l'attente.
        if (!estRetour) return null;

        string query = chemin.Contains('?') ? chemin[(chemin.IndexOf('?') + 1)..] : "";
        return query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((g.First().ElementAtOrDefault(1) ?? "").Replace('+', ' ')));
    }

    /// <summary>Jeton d'accès valide. Renouvelle discrètement si besoin ; déconnecte si le renouvellement est refusé.</summary>
    public async Task<string> JetonValideAsync()
    {
        var actuels = jetons ?? throw new ErreurLandenia("Connectez-vous avec votre identifiant Landenia.");
        // The 60-second margin refreshes early, so a token does not expire while a request is in
        // flight.
        if (actuels.Expire > DateTimeOffset.UtcNow.AddSeconds(60)) return actuels.Acces;
        await unRenouvellement.WaitAsync();
        try
        {
            // Checked again after acquiring the semaphore. Another caller may already have
            // refreshed the token or signed out while this one waited.
            var encore = jetons ?? throw new ErreurLandenia("Votre connexion a expiré. Reconnectez-vous.");
            if (encore.Expire > DateTimeOffset.UtcNow.AddSeconds(60)) return encore.Acces;
            if (encore.Renouvellement is null)
            {
                SeDeconnecterIci();
                throw new ErreurLandenia("Votre connexion a expiré. Reconnectez-vous.");
            }
            await DemanderJetonsAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = encore.Renouvellement,
            });
            // DemanderJetonsAsync either sets jetons or throws, so the value is non-null here.
            return jetons!.Acces;
        }
        finally
        {
            unRenouvellement.Release();
        }
    }

    private readonly SemaphoreSlim unRenouvellement = new(1, 1);

    private async Task DemanderJetonsAsync(Dictionary<string, string> parametres)
    {
        parametres["client_id"] = "landenia-windows";
        HttpResponseMessage reponse;
        try
        {
            // Network failures and the 30-second timeout both become ErreurLandenia.
            reponse = await http.PostAsync(Config.Jeton, new FormUrlEncodedContent(parametres));
        }
        catch (Exception)
        {
            throw new ErreurLandenia("L'identifiant Landenia ne répond pas. Vérifiez Internet et réessayez.");
        }
        if (!reponse.IsSuccessStatusCode)
        {
            // 400 or 401 means the code or refresh token was rejected. This also signs out after a
            // failed first sign-in exchange.
            if (reponse.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                SeDeconnecterIci();
                throw new ErreurLandenia("Votre connexion a expiré. Reconnectez-vous.");
            }
            throw new ErreurLandenia($"L'identifiant Landenia ne répond pas pour l'instant ({(int)reponse.StatusCode}). Réessayez dans un moment.");
        }
        var brut = await reponse.Content.ReadFromJsonAsync<ReponseJeton>()
            ?? throw new ErreurLandenia("Réponse inattendue de l'identifiant Landenia.");
        jetons = new Jetons(brut.AccessToken,
            brut.RefreshToken ?? jetons?.Renouvellement,
            brut.IdToken ?? jetons?.Identite,
            DateTimeOffset.UtcNow.AddSeconds(brut.ExpiresIn));
        Ecrire(jetons);
        Change?.Invoke();
    }

    private void SeDeconnecterIci()
    {
        jetons = null;
        // A failed delete is ignored. The in-memory tokens are still cleared.
        try { if (File.Exists(Fichier)) File.Delete(Fichier); } catch { }
        Change?.Invoke();
    }

    public async Task SeDeconnecterAsync()
    {
        var a = jetons;
        // Local sign-out happens first, so the user is signed out whether or not revocation
        // succeeds.
        SeDeconnecterIci();
        if (a is null) return;
        // Révoque sur le serveur pour que le jeton ne traîne plus (best-effort).
        foreach (var (jeton, sorte) in new[] { (a.Renouvellement, "refresh_token"), (a.Acces, "access_token") })
        {
            if (jeton is null) continue;
            try
            {
                await http.PostAsync(Config.Revoquer, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = jeton,
                    ["token_type_hint"] = sorte,
                    ["client_id"] = "landenia-windows",
                }));
            }
            catch { }
        }
    }

    /// <summary>Jeton refusé : on se déconnecte.</summary>
    internal void JetonRefuse() => SeDeconnecterIci();

    private sealed class ReponseJeton
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("id_token")] public string? IdToken { get; set; }
        [JsonPropertyName("expires_in")] public double ExpiresIn { get; set; }
    }

    private static Jetons? Lire()
    {
        try
        {
            // Any failure, such as a corrupt file, another Windows account, or different entropy,
            // yields null, which means signed out.
            return File.Exists(Fichier)
                ? JsonSerializer.Deserialize<Jetons>(ProtectedData.Unprotect(File.ReadAllBytes(Fichier), Entropie, DataProtectionScope.CurrentUser))
                : null;
        }
        catch { return null; }
    }

    private static void Ecrire(Jetons j)
    {
        // Protection du profil Windows : seul ce compte Windows peut relire le fichier.
        byte[] chiffre = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(j), Entropie, DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then moving it means an interrupted write never leaves a
        // partial connexion.dat.
        string tmp = Fichier + ".tmp";
        File.WriteAllBytes(tmp, chiffre);
        File.Move(tmp, Fichier, overwrite: true);
    }

    private static string Fichier => Path.Combine(Config.Dossier, "connexion.dat");

    private static string Aleatoire() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64url alphabet with padding removed.
    /// </summary>
    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
