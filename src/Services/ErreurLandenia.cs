namespace Landenia.Services;

/// <summary>Erreur expliquée en français, sans code technique.</summary>
public sealed class ErreurLandenia : Exception
{
    /// <summary>
    /// Both are null when the caller omits them.
    /// </summary>
    public int? Statut { get; }

    /// <summary>Délai de reprise indiqué par la tour (Retry-After), s'il l'a fourni.</summary>
    public TimeSpan? RetryApres { get; }

    public ErreurLandenia(string message, int? statut = null, TimeSpan? retryApres = null)
        : base(message)
    {
        Statut = statut;
        RetryApres = retryApres;
    }
}
