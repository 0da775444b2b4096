namespace Landenia.Services;

/// <summary>
/// Declaration order fixes the underlying values 0 to 3; default value is Vert.
/// </summary>
public enum NiveauDiagnostic
{
    Vert,
    Orange,
    Rouge,
    Inconnu
}
