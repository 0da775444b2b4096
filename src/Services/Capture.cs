using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Landenia.Services;

/// <summary>
/// Captures d'écran et photos, réduites puis compressées en JPEG.
/// </summary>
public static class Capture
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Plafond du poids total d'une capture.</summary>
    public const int TotalMax = 3_500_000;

    /// <summary>Capture écran : bureau entier (tous les écrans réunis), en JPEG.</summary>
    public static byte[] Ecran()
        => Compresser(PrendreBureau(), 1920, 450_000);

    /// <summary>Capture de secours : seulement l'écran principal.</summary>
    public static byte[] EcranPrincipal()
    {
        int largeur = GetSystemMetrics(0);  // SM_CXSCREEN
        int hauteur = GetSystemMetrics(1);  // SM_CYSCREEN
        // Réduite à 1600 px de large, sans plafond de poids.
        return Compresser(Copier(0, 0, largeur, hauteur), 1600, int.MaxValue, 70, parLargeur: true);
    }

    /// <summary>Le bureau virtuel complet : tous les écrans réunis.</summary>
    private static Bitmap PrendreBureau()
    {
        // The virtual desktop origin is negative when a screen sits left of or above the primary
        // one, so the copy starts there and lands at 0,0.
        int x = GetSystemMetrics(76), y = GetSystemMetrics(77);             // SM_XVIRTUALSCREEN / YVIRTUALSCREEN
        int l = GetSystemMetrics(78), h = GetSystemMetrics(79);             // SM_CX / CYVIRTUALSCREEN
        return Copier(x, y, l, h);
    }

    /// <summary>La zone d'écran donnée, posée en 0,0 d'une nouvelle image.</summary>
    private static Bitmap Copier(int x, int y, int largeur, int hauteur)
    {
        var bmp = new Bitmap(largeur, hauteur, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(x, y, 0, 0, new Size(largeur, hauteur), CopyPixelOperation.SourceCopy);
        }
        catch { bmp.Dispose(); throw; } // une copie refusée (session verrouillée) ne garde pas l'image
        return bmp;
    }

    public static byte[] Photo(string fichier)
    {
        using var src = Image.FromFile(fichier);
        // The copy is what Compresser disposes; src stays owned by this using.
        return Compresser(new Bitmap(src), 1400, 300_000);
    }

    private static byte[] Compresser(Bitmap source, int coteMax, int octetsMax, long qualiteDepart = 80, bool parLargeur = false)
    {
        using (source)
        {
            // The ratio never exceeds 1, so small images are never enlarged. A 3840×1080 desktop
            // with a 1920 limit gives 0.5, so 1920×540.
            double ratio = Math.Min(1.0, (double)coteMax / (parLargeur ? source.Width : Math.Max(source.Width, source.Height)));
            // At least 1 px per side, so a very thin image never yields a zero size.
            using var bmp = new Bitmap(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                g.DrawImage(source, 0, 0, bmp.Width, bmp.Height);
            }
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
            byte[] donnees = [];
            // Tries qualities 80, 70 and so on down to 30. If even 30 is over the limit, that last
            // encoding is returned anyway.
            for (long qualite = qualiteDepart; qualite >= 30; qualite -= 10)
            {
                using var flux = new MemoryStream();
                using var param = new EncoderParameters(1) { Param = [new EncoderParameter(Encoder.Quality, qualite)] };
                bmp.Save(flux, codec, param);
                donnees = flux.ToArray();
                if (donnees.Length <= octetsMax) break;
            }
            return donnees;
        }
    }
}
