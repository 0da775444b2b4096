namespace Landenia.Services;

/// <summary>
/// Un état de la prise de contrôle.
/// </summary>
public abstract record EtatPrise
{
    /// <summary>Aucune prise, aucune demande.</summary>
    public sealed record Inactive : EtatPrise;

    /// <summary>
    /// Demande en attente de la réponse d'un adulte.
    /// </summary>
    public sealed record ArretEnCours(string Motif) : EtatPrise;

    /// <summary>Demande acceptée, prise en cours jusqu'à <see cref="Fin"/>.</summary>
    public sealed record Ouverte(DateTimeOffset Fin) : EtatPrise;

    /// <summary>
    /// Un adulte a refusé ; le motif explique le refus.
    /// </summary>
    public sealed record Arretee(string Motif) : EtatPrise;
}

/// <summary>
/// Une entrée du journal affiché dans la fenêtre principale.
/// </summary>
public sealed record EntreeJournalPrise(
    DateTimeOffset Quand,
    string Texte,
    bool Refus = false);
