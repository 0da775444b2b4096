namespace Landenia.Services;

/// <summary>
/// Value equality: two instances with the same Id compare equal.
/// </summary>
public sealed record OuvrirBillet(string Id);
