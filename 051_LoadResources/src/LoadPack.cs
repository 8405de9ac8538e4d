using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace LoadResources
{
    /// <summary>
    /// Traductions, culture, images du pack d'icônes et constantes du produit.
    /// Le français est la langue source : sans pack de traduction pour la culture, Translate rend
    /// le texte lui-même. Un pack est un fichier texte Repertoire/Lang/&lt;culture&gt;.txt
    /// (une ligne « texte source TAB traduction », \n pour un saut de ligne).
    /// Les images sont lues dans Repertoire/IconPack/&lt;nom&gt;.png ; une image absente est un
    /// carré vide.
    /// </summary>
    public static class LoadPack
    {
        public static string Repertoire = AppDomain.CurrentDomain.BaseDirectory;

        private static CultureInfo _CurrentCulture = new CultureInfo("fr-FR");
        private static readonly Dictionary<string, Dictionary<string, string>> _Packs = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, Image> _Images = new Dictionary<string, Image>();

        /// <summary>Mémoire physique minimale (Mo) pour le service de réplication et pour un poste.</summary>
        public const int RepDaemonMinMemory = 1024;
        public const int RepClientMinMemory = 512;

        /// <summary>Version de PostgreSQL conseillée.</summary>
        public static readonly Version PostgreSQL_Conseillee = new Version(15, 0);

        public static CultureInfo CurrentCulture
        {
            get { return _CurrentCulture; }
            set { _CurrentCulture = value ?? new CultureInfo("fr-FR"); }
        }

        public static string ProductName
        {
            get
            {
                var attr = typeof(LoadPack).Assembly.GetCustomAttribute<AssemblyProductAttribute>();
                return attr != null && attr.Product.Length > 0 ? attr.Product : typeof(LoadPack).Assembly.GetName().Name;
            }
        }

        public static Version ProductVersion
        {
            get { return typeof(LoadPack).Assembly.GetName().Version; }
        }

        private static Dictionary<string, string> GetPack(CultureInfo Culture)
        {
            lock (_Packs)
            {
                Dictionary<string, string> pack;
                if (_Packs.TryGetValue(Culture.Name, out pack)) return pack;
                pack = null;
                if (Culture.TwoLetterISOLanguageName != "fr")
                {
                    string file = new[] { Culture.Name, Culture.TwoLetterISOLanguageName }
                        .Select(n => Path.Combine(Repertoire, "Lang", n + ".txt")).FirstOrDefault(File.Exists);
                    if (file != null)
                    {
                        pack = new Dictionary<string, string>();
                        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0) pack[line.Substring(0, tab).Replace("\\n", "\n")] = line.Substring(tab + 1).Replace("\\n", "\n");
                        }
                    }
                }
                _Packs[Culture.Name] = pack;
                return pack;
            }
        }

        public static string Translate(this string Text)
        {
            return Translate(CurrentCulture, Text);
        }

        public static string Translate(CultureInfo Culture, string Text)
        {
            if (Text == null) return null;
            Dictionary<string, string> pack = GetPack(Culture ?? CurrentCulture);
            string result;
            return pack != null && pack.TryGetValue(Text, out result) ? result : Text;
        }

        public static string String(string Text)
        {
            return Translate(Text);
        }

        public static string StringFormat(string Format, params object[] Args)
        {
            return StringLangFormat(CurrentCulture, Format, Args);
        }

        /// <summary>
        /// Texte traduit, mis en forme selon Provider (séparateurs, symbole monétaire...).
        /// </summary>
        public static string StringFormat(IFormatProvider Provider, string Format, params object[] Args)
        {
            return string.Format(Provider, Translate(Format), Args);
        }

        public static string StringLangFormat(CultureInfo Culture, string Format, params object[] Args)
        {
            Culture = Culture ?? CurrentCulture;
            return string.Format(Culture, Translate(Culture, Format), Args);
        }

        public static void ShowWarningMessage(string Message)
        {
            MessageBox.Show(Translate(Message), Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Note l'erreur dans le journal de l'application.</summary>
        public static void AddErrorMessage(Exception Ex)
        {
            logger.ULog.AppLog.Error(Ex);
        }

        /// <summary>Image du pack d'icônes ; une image absente est un carré vide de 16x16.</summary>
        public static Image Images(string Name)
        {
            lock (_Images)
            {
                Image img;
                if (!_Images.TryGetValue(Name ?? "", out img))
                {
                    string file = Path.Combine(Repertoire, "IconPack", Name + ".png");
                    img = File.Exists(file) ? new Bitmap(file) : new Bitmap(16, 16, PixelFormat.Format32bppArgb);
                    _Images[Name ?? ""] = img;
                }
                return (Image)img.Clone();
            }
        }

        public static Bitmap GetImage(string Name)
        {
            return (Bitmap)Images(Name);
        }

        /// <summary>Réduit l'image pour qu'elle tienne dans un carré de Taille pixels (proportions gardées).</summary>
        public static Image RetailImg(Image Img, int Taille)
        {
            if (Img == null || (Img.Width <= Taille && Img.Height <= Taille)) return Img;
            double ratio = Math.Min((double)Taille / Img.Width, (double)Taille / Img.Height);
            Bitmap result = new Bitmap(Math.Max(1, (int)Math.Round(Img.Width * ratio)), Math.Max(1, (int)Math.Round(Img.Height * ratio)));
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Img, 0, 0, result.Width, result.Height);
            }
            return result;
        }

        /// <summary>Encode l'image en haute qualité (JPEG qualité 95 si Format est null).</summary>
        public static byte[] HiResSaveImg(Image Img, ImageFormat Format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (Format == null)
                {
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters prms = new EncoderParameters(1);
                    prms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                    Img.Save(ms, jpeg, prms);
                }
                else Img.Save(ms, Format);
                return ms.ToArray();
            }
        }
    }
}
