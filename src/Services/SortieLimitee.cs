namespace Landenia.Services;

using System.Text;

/// <summary>Collecte les lignes d'un processus ; celles au-delà d'une taille raisonnable sont abandonnées.</summary>
internal sealed class SortieLimitee
{
    public const string Marque = "[tronqué]";
    readonly int capacite;
    int octets = 0;
    bool tronque = false;
    readonly StringBuilder texte = new();
    readonly Dictionary<int, StringBuilder> partielles = new();
    readonly object verrou = new();

    public SortieLimitee(int max)
    {
        // The marker costs 11 bytes: one for "\n" and ten for "[tronqué]", where é takes two. So
        // max 100 leaves 89 for text, and for max of at least 11, Texte() never exceeds max bytes.
        capacite = Math.Max(0, max - OctetsMarque); // la place de la marque est d'office réservée
    }

    static readonly int OctetsMarque = Encoding.UTF8.GetByteCount("\n" + Marque);

    /// <summary>Encaisse un morceau brut pour un flux donné ; les lignes sont recombinées en mémoire.</summary>
    /// <remarks>Les morceaux des différents flux peuvent arriver à des moments quelconques : on
    /// garde un tampon partiel par flux.</remarks>
    public void Ajouter(int flux, string morceau)
    {
        lock (verrou)
        {
            if (tronque) return; // inutile de continuer à garder en mémoire
            if (!partielles.TryGetValue(flux, out var buffer))
                partielles[flux] = buffer = new StringBuilder();
            foreach (var c in morceau)
            {
                if (c == '\n')
                {
                    if (buffer.Length > 0 && buffer[^1] == '\r') buffer.Length--; // ligne Windows (CRLF)
                    Ecrire(buffer + "\n");
                    buffer.Clear();
                    // Ecrire may have just set the truncated flag, so the rest of the chunk is
                    // dropped.
                    if (tronque) return;
                    continue;
                }
                buffer.Append(c);
                // Une ligne qui ne peut plus tenir : on écrit ce qui rentre et on s'arrête là.
                if (buffer.Length > capacite - octets + 1)
                {
                    Ecrire(buffer.ToString());
                    buffer.Clear();
                    return;
                }
            }
        }
    }

    public void Terminer()
    {
        lock (verrou)
        {
            // Flushes each stream's unfinished line with a newline added. Streams come out in
            // dictionary order.
            foreach (var b in partielles.Values)
            {
                if (tronque) return;
                if (b.Length == 0) continue;
                if (b[^1] == '\r') b.Length--;
                Ecrire(b + "\n");
                b.Clear();
            }
        }
    }

    /// <summary>
    /// Callers hold the lock. Whole strings are appended while they fit, then as many complete
    /// runes as fit, and after that nothing more.
    /// </summary>
    void Ecrire(string s)
    {
        if (tronque) return;
        var n = Encoding.UTF8.GetByteCount(s);
        if (octets + n <= capacite)
        {
            texte.Append(s);
            octets += n;
            return;
        }
        // On s'arrête sur un caractère entier pour ne pas laisser un caractère coupé dans
        // l'affichage, puis on marque la sortie comme tronquée.
        foreach (var r in s.EnumerateRunes())
        {
            var sequence = r.Utf8SequenceLength;
            if (octets + sequence > capacite) break;
            texte.Append(r.ToString());
            octets += sequence;
        }
        tronque = true;
    }

    public string Texte()
    {
        // Trailing newlines are dropped so the marker sits on its own line.
        lock (verrou)
            return texte.ToString().TrimEnd('\n', '\r') + (tronque ? "\n" + Marque : "");
    }
}
