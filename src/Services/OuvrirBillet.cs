namespace Landenia.Services;

/// <summary>
/// Value equality: two instances with the same Id compare equal.
/// </summary>
public sealed record OuvrirBillet(string Id);

/// <summary>Ouvre le fil d'une personne sur la page des messages (depuis un avis de nouveau message).</summary>
public sealed record OuvrirConversation(string Uid);
