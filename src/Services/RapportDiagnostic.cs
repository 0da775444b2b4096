namespace Landenia.Services;

/// <summary>Contrôle du diagnostic rapide : mot au foyer, couleur indicative.</summary>
public sealed class DiagnosticElement
{
    /// <summary>
    /// Enrober sets this after the control runs, so a control's own result can leave it empty.
    /// </summary>
    public string Cle { get; set; } = "";
    public string Titre { get; set; } = "";
    /// <summary>
    /// The default keeps an element with no assigned level out of the global result.
    /// </summary>
    public NiveauDiagnostic Niveau { get; set; } = NiveauDiagnostic.Inconnu;
    public string Detail { get; set; } = "";

    /// <summary>Le contrôle n'a pas pu être fait en entier.</summary>
    public bool Partiel { get; set; }
}

/// <summary>Résultat complet du diagnostic rapide, dans l'ordre d'affichage fixe.</summary>
public sealed class DiagnosticResultat
{
    /// <summary>
    /// ExecuterAsync fills this in the fixed control order, with one entry per control even when it
    /// failed.
    /// </summary>
    public List<DiagnosticElement> Elements { get; set; } = new();

    /// <summary>Le pire des contrôles vérifiés.</summary>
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
