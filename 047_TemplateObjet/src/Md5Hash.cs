using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TemplateObjet
{
    /// <summary>
    /// Empreintes MD5 : HexaHash rend l'empreinte des données en hexadécimal minuscule.
    /// </summary>
    public static class Md5Hash
    {
        public static byte[] Hash(byte[] Data)
        {
            using (MD5 H = MD5.Create()) return H.ComputeHash(Data);
        }

        /// <summary>L'empreinte de ce qui reste à lire du flux</summary>
        public static byte[] Hash(Stream Contenu)
        {
            using (MD5 H = MD5.Create()) return H.ComputeHash(Contenu);
        }

        /// <summary>L'empreinte du contenu du fichier</summary>
        public static byte[] Hash(string Filename)
        {
            using (Stream S = File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Hash(S);
        }

        /// <summary>0x0a, 0xff donnent « 0aff » (« 0a-ff » avec Separated)</summary>
        public static string FormatHash(byte[] Hash, bool Separated = false)
        {
            StringBuilder SB = new StringBuilder();
            foreach (byte b in Hash)
            {
                if (Separated && SB.Length > 0) SB.Append('-');
                SB.Append(b.ToString("x2"));
            }
            return SB.ToString();
        }

        public static string HexaHash(byte[] Data)
        {
            return FormatHash(Hash(Data));
        }
    }
}
