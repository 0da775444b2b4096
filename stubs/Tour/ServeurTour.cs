// Stand-in de la tour Landenia et de l'identifiant Landenia (OAuth 2 avec PKCE), pour essayer le
// programme et le tester sans les vrais serveurs : état en mémoire, lié à 127.0.0.1.
using System.Security.Cryptography;
using System.Text;

namespace Landenia.Tour;

public static class ServeurTour
{
    public static void Main(string[] args) => Construire(args).Run();

    /// <summary>
    /// Le serveur, prêt à démarrer. Réglages : Tour:Port (5080 par défaut) et Tour:Compte, le compte
    /// qui se connecte par défaut (« julie », la cliente ; « bastien » est l'aidant).
    /// </summary>
    public static WebApplication Construire(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("Tour:Port", 5080);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // La légende d'un fichier (4000 caractères) voyage dans la requête : jusqu'à 9 caractères encodés
        // chacun, bien au-delà des 8 Ko de Kestrel.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestLineSize = 64 * 1024);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var etat = new Etat();
        var compteParDefaut = app.Configuration.GetValue("Tour:Compte", "julie")!;

        // Chaque route de la tour veut le jeton Bearer émis par la route du jeton ci-dessous.
        app.Use(async (contexte, suite) =>
        {
            if (!contexte.Request.Path.StartsWithSegments("/application/o"))
            {
                var entete = contexte.Request.Headers.Authorization.ToString();
                var compte = entete.StartsWith("Bearer ") ? etat.CompteDuJeton(entete[7..]) : null;
                if (compte is null)
                {
                    contexte.Response.StatusCode = 401;
                    await contexte.Response.WriteAsJsonAsync(new { erreur = "Jeton absent ou inconnu." });
                    return;
                }
                // Les routes du tableau jouent l'équipe : le jeton d'un client n'y entre pas.
                if (contexte.Request.Path.StartsWithSegments("/tableau") && !compte.Admin)
                {
                    contexte.Response.StatusCode = 403;
                    await contexte.Response.WriteAsJsonAsync(new { erreur = "Réservé à l'aidant." });
                    return;
                }
                contexte.Items["compte"] = compte;
            }
            await suite();
        });

        RoutesIdentifiant(app, etat, compteParDefaut);
        RoutesTour.Ajouter(app, etat);
        RoutesMessagerie.Ajouter(app, etat);
        RoutesPrise.Ajouter(app, etat);
        return app;
    }

    /// <summary>Le compte du jeton de la requête (posé par le contrôle du jeton).</summary>
    public static Compte Qui(this HttpContext contexte) => (Compte)contexte.Items["compte"]!;

    /// <summary>Un refus de la tour : son statut et un message pour l'utilisateur.</summary>
    public static IResult Refus(int statut, string erreur) => Results.Json(new { erreur }, statusCode: statut);

    static void RoutesIdentifiant(WebApplication app, Etat etat, string compteParDefaut)
    {
        app.MapGet("/application/o/authorize/", (HttpRequest r) =>
        {
            string? P(string nom) => r.Query[nom].FirstOrDefault();
            var retour = P("redirect_uri") ?? "";
            if (!Uri.TryCreate(retour, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                return Results.BadRequest(new { error = "invalid_request" });
            string Vers(string requete) => retour + (retour.Contains('?') ? "&" : "?") + requete + "&state=" + Uri.EscapeDataString(P("state") ?? "");
            if (P("client_id") != "landenia-windows")
                return Results.Redirect(Vers("error=unauthorized_client&error_description=" + Uri.EscapeDataString("Application inconnue de l'identifiant Landenia.")));
            if (P("response_type") != "code" || P("code_challenge_method") != "S256" || string.IsNullOrEmpty(P("code_challenge")))
                return Results.Redirect(Vers("error=invalid_request&error_description=" + Uri.EscapeDataString("Demande de connexion incomplète.")));
            // Pas de formulaire : le compte réglé se connecte, ou celui que nomme login_hint.
            var compte = etat.CompteParNom(P("login_hint") ?? compteParDefaut);
            if (compte is null)
                return Results.Redirect(Vers("error=access_denied&error_description=" + Uri.EscapeDataString("Compte inconnu.")));
            var code = etat.NouveauCode(compte, P("code_challenge")!, retour);
            return Results.Redirect(Vers("code=" + Uri.EscapeDataString(code)));
        });

        app.MapPost("/application/o/token/", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            if (f["client_id"] != "landenia-windows") return Results.BadRequest(new { error = "invalid_client" });
            Compte? compte = null;
            if (f["grant_type"] == "authorization_code")
            {
                var demande = etat.PrendreCode(f["code"].ToString());
                var verificateur = f["code_verifier"].ToString();
                var defi = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verificateur)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (demande is not null && demande.Value.Retour == f["redirect_uri"] && demande.Value.Defi == defi)
                    compte = demande.Value.Compte;
            }
            else if (f["grant_type"] == "refresh_token")
            {
                compte = etat.CompteDuRenouvellement(f["refresh_token"].ToString());
            }
            if (compte is null) return Results.BadRequest(new { error = "invalid_grant" });
            var (acces, renouvellement) = etat.NouveauxJetons(compte);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = acces,
                ["refresh_token"] = renouvellement,
                ["id_token"] = "id." + compte.Uid,
                ["expires_in"] = 3600,
            });
        });

        app.MapPost("/application/o/revoke/", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            etat.Revoquer(f["token"].ToString());
            return Results.Ok();
        });
    }
}
