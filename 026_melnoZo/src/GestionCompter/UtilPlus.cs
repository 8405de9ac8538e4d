using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace melnoZo.GestionCompter
{
    /// <summary>
    /// Outils des trames des compteurs : lecture d'une réponse série, nombres hexadécimaux et somme de contrôle sur 8 bits.
    /// </summary>
    public static class UtilPlus
    {
        /// <summary>
        /// Octets reçus jusqu'à Fin (exclu) ; au délai de lecture du port dépassé, ceux reçus jusque-là.
        /// </summary>
        public static List<byte> ReadTo(SerialPort Port, byte Fin)
        {
            List<byte> Octets = new List<byte>();
            try
            {
                int b;
                while ((b = Port.ReadByte()) != Fin && b >= 0)
                    Octets.Add((byte)b);
            }
            catch (TimeoutException)
            {
            }
            return Octets;
        }

        /// <summary>
        /// Valeur d'un nombre écrit en hexadécimal ("00A1" : 161).
        /// </summary>
        public static int ToStringHexa(string Hexa)
        {
            return int.Parse(Hexa.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Nombre sur deux chiffres hexadécimaux majuscules.
        /// </summary>
        public static string ToHexa2(int Valeur)
        {
            return (Valeur & 0xFF).ToString("X2");
        }

        /// <summary>
        /// Somme des caractères modulo 256.
        /// </summary>
        public static int CheckSum8(string Donnee)
        {
            int Somme = 0;
            foreach (char c in Donnee)
                Somme += c;
            return Somme & 0xFF;
        }

        /// <summary>
        /// Vrai quand les deux derniers octets (hexadécimal) valent la somme sur 8 bits des octets qui les précèdent.
        /// </summary>
        public static bool CheckSum8(List<byte> Trame)
        {
            if (Trame.Count < 2)
                return false;
            int Somme = 0;
            for (int i = 0; i < Trame.Count - 2; i++)
                Somme += Trame[i];
            int Attendue;
            string Fin = new string(new char[] { (char)Trame[Trame.Count - 2], (char)Trame[Trame.Count - 1] });
            return int.TryParse(Fin, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Attendue) && Attendue == (Somme & 0xFF);
        }
    }
}
