using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Landenia.Services;
using Landenia.Tour;

namespace Landenia.Tests;

/// <summary>
/// La tour d'essai (stubs/Tour) démarrée une fois dans le processus des tests, et des connexions à
/// ses comptes comme le programme les obtient : autorisation avec PKCE, puis jeton.
/// </summary>
static class TourDeTest
{
    static readonly int Port = PortLibre();
    static readonly Lazy<Task> demarrage = new(() => ServeurTour.Construire([$"--Tour:Port={Port}"]).StartAsync());

    /// <summary>Avant tout accès à Config : ses adresses sont lues une fois, au premier usage.</summary>
    [ModuleInitializer]
    internal static void Pointer()
    {
        Environment.SetEnvironmentVariable("LANDENIA_TOUR", $"http://127.0.0.1:{Port}/");
        Environment.SetEnvironmentVariable("LANDENIA_IDENTIFIANT", $"http://127.0.0.1:{Port}/");
        // Le dossier de données des tests, hors du profil de la machine.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("landenia-tests").FullName);
    }

    static int PortLibre()
    {
        using var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        return ((IPEndPoint)ecoute.LocalEndpoint).Port;
    }

    public static async Task<string> JetonAsync(string compte)
    {
        await demarrage.Value;
        var verificateur = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var defi = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verificateur)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        const string retour = "http://127.0.0.1:9/connexion";
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var autorisation = await http.GetAsync(Config.Autoriser +
            $"?response_type=code&client_id=landenia-windows&redirect_uri={Uri.EscapeDataString(retour)}&scope=openid" +
            $"&state=s1&code_challenge={defi}&code_challenge_method=S256&login_hint={compte}");
        var code = autorisation.Headers.Location!.Query.TrimStart('?').Split('&')
            .Select(p => p.Split('=')).First(p => p[0] == "code")[1];
        var jeton = await http.PostAsync(Config.Jeton, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = Uri.UnescapeDataString(code),
            ["redirect_uri"] = retour, ["code_verifier"] = verificateur, ["client_id"] = "landenia-windows",
        }));
        jeton.EnsureSuccessStatusCode();
        return (await jeton.Content.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>())!["access_token"].GetString()!;
    }

    /// <summary>Le client de la tour du programme, connecté au compte donné (« julie » ou « bastien »).</summary>
    public static async Task<LandeniaApi> ApiAsync(string compte = "julie", Action? jetonRefuse = null, HttpMessageHandler? transport = null)
    {
        var jeton = await JetonAsync(compte);
        return new LandeniaApi(transport is null ? new HttpClient() : new HttpClient(transport), () => Task.FromResult<string?>(jeton), jetonRefuse ?? (() => { }));
    }
}

/// <summary>Un transport qui répond lui-même, pour les réponses que la tour d'essai ne donne pas.</summary>
sealed class Transport(Func<HttpRequestMessage, HttpResponseMessage> repondre) : HttpMessageHandler
{
    public readonly List<string> Chemins = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annuler)
    {
        lock (Chemins) Chemins.Add(requete.RequestUri!.PathAndQuery);
        return Task.FromResult(repondre(requete));
    }
}
