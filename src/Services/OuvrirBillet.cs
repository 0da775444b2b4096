namespace Landenia.Services;

/// <summary>
/// Value equality: two instances with the same Id compare equal.
/// </summary>
public sealed record OuvrirBillet(string Id);

/// <summary>Ouvre le fil d'une personne sur la page des messages (depuis un avis de nouveau message).</summary>
public sealed record OuvrirConversation(string Uid);

/// <summary>Les arguments d'un avis Windows, et la page qu'ils rouvrent quand on clique dessus.</summary>
public static class ArgumentsAvis
{
    public static Dictionary<string, string> Pour(object page) => page switch
    {
        OuvrirConversation c => new() { ["page"] = "messages", ["uid"] = c.Uid },
        OuvrirBillet b => new() { ["page"] = "billets", ["billet"] = b.Id },
        _ => throw new ArgumentException("Aucun avis ne rouvre cette page.", nameof(page)),
    };

    /// <summary>La page et son paramètre ; null pour des arguments incomplets ou inconnus.</summary>
    public static (string Page, object Parametre)? Lire(IDictionary<string, string> arguments)
    {
        string? Valeur(string cle) => arguments.TryGetValue(cle, out var v) && v.Length > 0 ? v : null;
        return Valeur("page") switch
        {
            "messages" when Valeur("uid") is { } uid => ("messages", new OuvrirConversation(uid)),
            "billets" when Valeur("billet") is { } id => ("billets", new OuvrirBillet(id)),
            _ => null,
        };
    }
}
