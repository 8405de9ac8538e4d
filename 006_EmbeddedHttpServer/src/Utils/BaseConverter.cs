using System;
using System.Collections.Generic;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Convertit des données entières non signées dans une base donnée
    /// </summary>
    /// <remarks>
    /// Le digit 0 doit obligatoirement être le premier du set de digits.
    /// </remarks>
    public class BaseConverter
    {
        /// <summary>
        /// Le set de digit.
        /// Le premier digit doit obligatoirement être le 0
        /// </summary>
        private readonly string _Digits;
        /// <summary>
        /// The encoding of 0, prefix included.
        /// </summary>
        private readonly string _Zero;
        /// <summary>
        /// La base avec laquelle encoder les données dans un string
        /// </summary>
        private readonly int _Radix;
        private readonly string _Prefix;
        /// <summary>
        /// Digit to value lookup. Dictionary.Add throws on a repeated digit, so digits must be
        /// distinct.
        /// </summary>
        private readonly Dictionary<char, int> _RevertDigits = new Dictionary<char, int>();
        /// <summary>
        /// _Pows[k] = radix^k. With the default 36 digits, uint.MaxValue needs 7 digits, so 36^0 to
        /// 36^6 are used.
        /// </summary>
        private readonly uint[] _Pows;

        /// <summary>
        /// Instancie un encodeur
        /// </summary>
        /// <param name="digits">Les digit de la base. le premier doit être le zéro</param>
        /// <param name="prefix">Le prefix à utiliser</param>
        public BaseConverter(
            string digits = "0123456789abcdefghijklmnopqrstuvwxyz",
            string prefix = null)
        {
            _Digits = digits;
            _Radix = _Digits.Length;
            _Prefix = prefix;
            if (_Prefix != null)
            {
                _Zero = _Prefix + System.Convert.ToString(_Digits[0]);
            }
            else
            {
                _Zero = System.Convert.ToString(_Digits[0]);
            }
            int digitvalue = 0;
            foreach (var item in _Digits)
            {
                this._RevertDigits.Add(item, digitvalue++);
            }

            // Encode is called here, so _Digits, _Radix, _Prefix and _Zero must already be set.
            _Pows = new uint[Encode(uint.MaxValue).Length];
            digitvalue = 0;
            for (int q = 0; q < _Pows.Length; q++)
            {
                _Pows[digitvalue] = (uint)Math.Pow(_Radix, digitvalue++);
            }
        }

        /// <summary>
        /// Obtiens le texte correspondant à l'encodage du nombre selon la base de l'encodeur
        /// </summary>
        /// <param name="valueToEncode">Le nombre à encoder</param>
        /// <returns>Le texte obtenu</returns>
        public string Encode(uint valueToEncode)
        {
            if (valueToEncode == 0)
            {
                return _Zero;
            }
            // Digits are filled from the right. A uint never needs more than 32 digits in base 2
            // or higher. Example, base 36: 255 = 7×36 + 3 gives "73".
            int i = 31;
            long number = valueToEncode;
            char[] chars = new char[32];
            while (number != 0)
            {
                int digit = (int)(number % _Radix);
                chars[i--] = _Digits[digit];
                number /= _Radix;
            }
            if (_Prefix != null)
            {
                return _Prefix + new string(chars, i + 1, 32 - i - 1);
            }
            return new string(chars, i + 1, 32 - i - 1);
        }

        /// <summary>
        /// Décode un nombre encodé selon la base de l'encodeur
        /// </summary>
        /// <param name="decodedString">Le texte à décoder</param>
        /// <returns>Le nombre obtenu</returns>
        /// <remarks>
        /// Le texte doit être écrit avec le set de digits de l'encodeur
        /// </remarks>
        public uint Decode(string decodedString)
        {
            // Reads digits right to left, skipping as many leading characters as the prefix is
            // long without checking them. Example: "73" = 3×1 + 7×36 = 255. An unknown character
            // raises ArgumentException.
            uint value = 0;
            int digit = 0;
            try
            {
                lock (_RevertDigits)
                {
                    int start = 0;
                    if (_Prefix != null)
                    {
                        start = _Prefix.Length;
                    }
                    for (int i = decodedString.Length - 1; i >= start; i--)
                    {
                        value += (uint)(_RevertDigits[decodedString[i]] * this._Pows[digit++]);
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException();
            }

            return value;
        }
    }
}
