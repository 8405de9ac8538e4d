/*
 * Wraps DES encryption of short UTF-8 strings. Each call builds its own DES instance from the
 * given key and IV, so decryption needs the same pair that produced the bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Chiffrement symétrique DES de petites valeurs (chaînes UTF-8)
	/// </summary>
	public static class VNWCryptoService
	{
		public static byte[] DESEncrypt(byte[] Key, byte[] IV, string Value)
		{
			using (DES Algo = DES.Create())
			using (ICryptoTransform T = Algo.CreateEncryptor(Key, IV))
			{
				// A null value is encrypted as an empty string, so it decrypts back to "" and not
				// null.
				byte[] B = Encoding.UTF8.GetBytes(Value ?? "");
				return T.TransformFinalBlock(B, 0, B.Length);
			}
		}

		public static byte[] DESDecrypt(byte[] Key, byte[] IV, byte[] Crypted)
		{
			using (DES Algo = DES.Create())
			using (ICryptoTransform T = Algo.CreateDecryptor(Key, IV))
			{
				return T.TransformFinalBlock(Crypted, 0, Crypted.Length);
			}
		}

		public static string DESDecryptToString(byte[] Key, byte[] IV, byte[] Crypted)
		{
			return Encoding.UTF8.GetString(DESDecrypt(Key, IV, Crypted));
		}
	}
}
