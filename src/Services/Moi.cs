using System.Text.Json;

namespace Landenia.Services;

public sealed record Moi(
    string Uid,
    string Utilisateur,
    string Nom,
    string[] Groupes,
    bool Admin
)
{
    public string NomAffiche =>
        !string.IsNullOrWhiteSpace(Nom) ? Nom : (Utilisateur ?? "");

    /// <summary>
    /// Splits on spaces only, so "Jean Dupont" gives "Jean"; a blank name returns itself.
    /// </summary>
    public string Prenom =>
        NomAffiche.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                  .FirstOrDefault() ?? NomAffiche;
}
