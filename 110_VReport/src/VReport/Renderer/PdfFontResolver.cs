/*
 * Maps PdfSharp font family requests to TrueType files on the machine. The constructor indexes
 * each .ttf file under the system font folders by its file name without extension. ResolveTypeface
 * picks a key from that index, and PdfSharp later hands that key back to GetFont, which reads the
 * file's bytes. Install makes this the global resolver only when none is set yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace VReport.Renderer
{
    /// <summary>
    /// Polices des PDF : fichiers TrueType du poste (dossier des polices de Windows, sinon
    /// /usr/share/fonts). Une famille absente est remplacée par Arial, Liberation Sans ou DejaVu Sans.
    /// </summary>
    public class PdfFontResolver : IFontResolver
    {
        private static readonly object _Lock = new object();
        private readonly Dictionary<string, string> _Fichiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Installe le résolveur une fois, si aucun autre n'est posé.</summary>
        public static void Install()
        {
            // The lock stops two concurrent Install calls from each setting a new resolver.
            lock (_Lock)
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new PdfFontResolver();
        }

        public PdfFontResolver()
        {
            foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" })
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    foreach (string f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                    {
                        string nom = Path.GetFileNameWithoutExtension(f);
                        // When names collide, the first file found wins, so the Windows font
                        // folder beats the Linux folders.
                        if (!_Fichiers.ContainsKey(nom)) _Fichiers[nom] = f;
                    }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // Noms de fichiers usuels : arial / arialbd, LiberationSans-Regular / -Bold, DejaVuSans / -Bold.
            string[][] candidats = {
                new[] { familyName.Replace(" ", "") + (bold ? "-Bold" : "-Regular"), familyName.Replace(" ", "") + (bold ? "bd" : ""), familyName.Replace(" ", "") + (bold ? "-Bold" : "") },
                new[] { bold ? "arialbd" : "arial" },
                new[] { bold ? "LiberationSans-Bold" : "LiberationSans-Regular" },
                new[] { bold ? "DejaVuSans-Bold" : "DejaVuSans" } };
            // Candidates are tried in order; bold "Times New Roman" tries TimesNewRoman-Bold,
            // TimesNewRomanbd and TimesNewRoman-Bold first, then arialbd.
            foreach (string nom in candidats.SelectMany(c => c))
                if (_Fichiers.ContainsKey(nom))
                    return new FontResolverInfo(nom);
            string any = _Fichiers.Keys.FirstOrDefault();
            if (any == null) throw new FileNotFoundException("Aucune police TrueType sur ce poste pour : " + familyName);
            // Here the bold and italic flags ask PdfSharp to simulate those styles on an arbitrary
            // indexed file.
            return new FontResolverInfo(any, bold, italic);
        }

        public byte[] GetFont(string faceName)
        {
            // A name missing from the index throws KeyNotFoundException.
            return File.ReadAllBytes(_Fichiers[faceName]);
        }
    }
}
