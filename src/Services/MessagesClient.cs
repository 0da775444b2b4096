namespace Landenia.Services;

/// Une personne de la messagerie.
public sealed record PersonneMessagerie(string Uid, string Nom, StatutContact? Statut = null);

/// Le statut d'un contact.
public sealed record StatutContact(string Code, string Texte, string? Jusqua);

/// Une personne ajoutée à la liste de contacts.
public sealed record ContactMessagerie(
    string Uid, string Nom, string? Utilisateur, string? Vu, StatutContact Statut)
{
    /// <summary>
    /// A blank name falls back to the username, then to Uid.
    /// </summary>
    public string NomAffiche =>
        !string.IsNullOrWhiteSpace(Nom) ? Nom : Utilisateur ?? Uid;
}

/// La liste de contacts et la personne qui la consulte.
public sealed record ContactsReponse(
    PersonneMessagerie Moi, List<ContactMessagerie> Contacts);
