using System.ComponentModel;

namespace RepClient.Constantes
{
	/// <summary>
	/// La raison de la fin du lien par le service (nom envoyé par la notification KICKED)
	/// </summary>
	public enum RepBrokeReason
	{
		[Description("Lien actif")]
		NotBroken,
		[Description("Raison inconnue")]
		Unknown,
		[Description("Déconnexion")]
		Disconnect,
		[Description("Vous avez été déconnecté par un administrateur du service")]
		Kicked,
		[Description("Le service de réplication s'arrête")]
		ServiceClosing,
		[Description("Une autre connexion a pris votre jeton")]
		TokenLost,
		[Description("Le service de réplication installe une mise à jour")]
		Update,
		[Description("La base de données est en cours de restauration")]
		BaseRestore,
		[Description("Le délai d'inactivité est dépassé")]
		IdleTimeOut
	}
}
