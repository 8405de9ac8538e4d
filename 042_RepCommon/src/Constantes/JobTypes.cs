using System;

namespace RepCommon.Constantes
{
	/// <summary>
	/// Nature d'un travail envoyé au réplicateur (combinable). Standard et Normal : aucun
	/// traitement particulier.
	/// </summary>
	[Flags]
	public enum JobTypes
	{
		Standard = 0,
		Normal = 0,
		/// <summary>Nouvelle transaction</summary>
		NewT = 1 << 0,
		/// <summary>Réplication stricte : appliquée dans l'ordre sur tous les magasins</summary>
		ReplicationStricte = 1 << 1,
		/// <summary>Exécuté sur la tête de réseau</summary>
		TeteDeReseau = 1 << 2,
		/// <summary>Travail demandé par un utilisateur</summary>
		Utilisateur = 1 << 3,
		LogCreation = 1 << 4,
		/// <summary>Test de présence préalable de l'enregistrement</summary>
		TESTpresence = 1 << 5,
		Traitement_Flux_Interractif = 1 << 6,
		/// <summary>Travail grave : son échec bloque la file</summary>
		Gravity = 1 << 7,
		/// <summary>Travail obligatoire : jamais abandonné</summary>
		Mandatory = 1 << 8,
		/// <summary>Contenu à compresser</summary>
		MustBeZip = 1 << 9,
		Web = 1 << 10,
		Update = 1 << 11,
		TRANS_META = 1 << 12,
		ActionInventoryBarcode = 1 << 13,
		ActionInventoryBarcode_Start = 1 << 14
	}
}
