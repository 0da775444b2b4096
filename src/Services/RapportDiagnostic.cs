namespace Landenia.Services;

public sealed class DiagnosticElement
{
    public string Cle { get; set; } = "";
    public string Titre { get; set; } = "";
    public NiveauDiagnostic Niveau { get; set; } = NiveauDiagnostic.Inconnu;
    public string Detail { get; set; } = "";

    /// <summary>Le contrôle n'a pas pu être fait en entier.</summary>
    public bool Partiel { get; set; }
}

public sealed class DiagnosticResultat
{
    public List<DiagnosticElement> Elements { get; set; } = new();

    public NiveauDiagnostic Global { get; set; } = NiveauDiagnostic.Inconnu;

    /// <summary>
    /// Local time, printed as is by VersTexte.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>Au moins un contrôle n'a pas pu être fait en entier.</summary>
    public bool Partiel => Elements.Any(e => e.Niveau == NiveauDiagnostic.Inconnu || e.Partiel);

    /// <summary>Copie simple, en français.</summary>
    public string VersTexte()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Diagnostic rapide Landenia - {Date:dd/MM/yyyy HH:mm}");
        sb.AppendLine($"Résultat global : {DiagnosticRapide.MotNiveau(Global)}");
        // This is also true when any element is still Inconnu, even if its Partiel flag is false.
        if (Partiel) sb.AppendLine("Diagnostic partiel : un contrôle n'a pas pu être fait en entier.");
        foreach (var e in Elements)
            sb.AppendLine($"- {e.Titre} : {DiagnosticRapide.MotNiveau(e.Niveau)} - {e.Detail}");
        // TrimEnd drops the newline left by the last AppendLine. With no elements, only the header
        // lines remain.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// Because this derives from InvalidOperationException, handlers for that type also catch it.
/// </summary>
public sealed class DiagnosticDejaEnCoursException : InvalidOperationException
{
    public DiagnosticDejaEnCoursException() : base("Un diagnostic est déjà en cours.") { }
}
