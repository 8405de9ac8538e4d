using System;
using System.Security.Cryptography;

namespace NetworkLayer.Comm
{
	/// <summary>
	/// Méthode de chiffrement de session d'un lien VNW
	/// </summary>
	public enum VNWCryptingMethod
	{
		NoCrypt = 0,
		DES = 1,
		TripleDES = 2,
		AES = 3
	}

	/// <summary>
	/// Capacités négociées avec l'autre extrémité d'un lien VNW
	/// </summary>
	public class VNWCapabilities
	{
		[Flags]
		public enum PacketOptions
		{
			NONE = 0,
			/// <summary>Le client accepte les annonces (accusé de réception, chaîne d'annulation)</summary>
			SUPPORT_ANNOUNCE = 1
		}

		public int ProtocolVersion = 1;
		public PacketOptions ProtocolFlags = PacketOptions.NONE;
		/// <summary>Taille au-delà de laquelle les données sont compressées (0 : jamais)</summary>
		public int SupportZipping = 0;
		public bool IsNetworkSure = false;
		public VNWCryptingMethod CryptingMethod = VNWCryptingMethod.DES;

		private SymmetricAlgorithm _CryptProvider = null;
		/// <summary>
		/// L'algorithme de session (clef échangée), null tant qu'aucune clef n'est posée
		/// </summary>
		public SymmetricAlgorithm CryptProvider
		{
			get { return _CryptProvider; }
		}

		public bool CanCrypt
		{
			get { return _CryptProvider != null && CryptingMethod != VNWCryptingMethod.NoCrypt; }
		}

		public static SymmetricAlgorithm CreateAlgorithm(VNWCryptingMethod Method)
		{
			switch (Method)
			{
				case VNWCryptingMethod.DES: return DES.Create();
				case VNWCryptingMethod.TripleDES: return TripleDES.Create();
				case VNWCryptingMethod.AES: return Aes.Create();
				default: return null;
			}
		}

		/// <summary>
		/// Génère une nouvelle clef de session si la méthode de chiffrement le permet
		/// </summary>
		public void GenerateKey()
		{
			SymmetricAlgorithm Algo = CreateAlgorithm(CryptingMethod);
			if (Algo != null) Algo.GenerateKey();
			_CryptProvider = Algo;
		}

		/// <summary>
		/// Pose la clef reçue de l'autre extrémité
		/// </summary>
		public void SetKey(VNWCryptingMethod Method, byte[] Key)
		{
			SymmetricAlgorithm Algo = CreateAlgorithm(Method);
			if (Algo == null)
				throw new CryptographicException("Méthode de chiffrement non supportée : " + Method);
			Algo.Key = Key;
			CryptingMethod = Method;
			_CryptProvider = Algo;
		}
	}
}
