namespace Landenia.Services;

/// <summary>
/// Un état de la prise de contrôle.
/// </summary>
public abstract record EtatPrise
{
    /// <summary>Aucune prise, aucune demande.</summary>
    public sealed record Inactive : EtatPrise;

    /// <summary>Arrêt demandé ; la commande en cours est arrêtée avant la fin de la prise.</summary>
    public sealed record ArretEnCours(string Motif) : EtatPrise;

    /// <summary>Demande acceptée, prise en cours jusqu'à <see cref="Fin"/>.</summary>
    public sealed record Ouverte(DateTimeOffset Fin) : EtatPrise;

    /// <summary>Prise terminée ; le motif dit pourquoi.</summary>
    public sealed record Arretee(string Motif) : EtatPrise;
}

/// <summary>
/// Une entrée du journal affiché dans la fenêtre principale.
/// </summary>
public sealed record EntreeJournalPrise(
    DateTimeOffset Quand,
    string Texte,
    bool Refus = false);
