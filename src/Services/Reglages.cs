namespace Landenia.Services;

public sealed class Reglages
{
    private static string Fichier => Path.Combine(Config.Dossier, "reglages.json");

    public static Reglages Lire()
    {
        try
        {
            // A missing or unreadable file, or JSON "null", gives default settings instead of
            // failing.
            return System.Text.Json.JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier)) ?? new Reglages();
        }
        catch
        {
            return new Reglages();
        }
    }

    public void Ecrire()
    {
        try
        {
            // Write failures are dropped, so changes can be lost without notice.
            File.WriteAllText(Fichier, System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch
        {
        }
    }

    public string Telephone { get; set; } = "";
}
