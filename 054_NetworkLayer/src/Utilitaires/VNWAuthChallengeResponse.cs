using System;
using System.Security.Cryptography;
using System.Text;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Défis d'authentification :
	/// - identité du service : le client chiffre une valeur aléatoire avec la clef publique du
	///   service, seul le détenteur de la clef privée peut la renvoyer en clair ;
	/// - mot de passe utilisateur : réponse HMAC-SHA256 du défi par la clef dérivée du mot de passe.
	/// </summary>
	public static class VNWAuthChallengeResponse
	{
		public static string NewRandom(int Size)
		{
			byte[] B = new byte[Size];
			using (RandomNumberGenerator Rng = RandomNumberGenerator.Create()) Rng.GetBytes(B);
			return Convert.ToBase64String(B);
		}

		/// <summary>
		/// Produit le défi à envoyer (Challenge) et la réponse attendue (ExpectedResponse)
		/// </summary>
		public static void GenerateChallenge(RSA PublicKey, ref string Challenge, ref string ExpectedResponse)
		{
			if (PublicKey == null)
				throw new CryptographicException("Aucune clef publique pour le service");
			ExpectedResponse = NewRandom(24);
			Challenge = Convert.ToBase64String(PublicKey.Encrypt(Encoding.UTF8.GetBytes(ExpectedResponse), RSAEncryptionPadding.Pkcs1));
		}

		/// <summary>
		/// Côté service : résout le défi avec la clef privée
		/// </summary>
		public static string SolveChallenge(RSA PrivateKey, string Challenge)
		{
			return Encoding.UTF8.GetString(PrivateKey.Decrypt(Convert.FromBase64String(Challenge), RSAEncryptionPadding.Pkcs1));
		}

		/// <summary>
		/// Réponse au défi de mot de passe (hexadécimal minuscule)
		/// </summary>
		public static string GetResponse(string NativeKey, string Challenge)
		{
			using (HMACSHA256 H = new HMACSHA256(Encoding.UTF8.GetBytes(NativeKey ?? "")))
			{
				byte[] R = H.ComputeHash(Encoding.UTF8.GetBytes(Challenge ?? ""));
				StringBuilder SB = new StringBuilder(R.Length * 2);
				foreach (byte b in R) SB.Append(b.ToString("x2"));
				return SB.ToString();
			}
		}
	}
}
