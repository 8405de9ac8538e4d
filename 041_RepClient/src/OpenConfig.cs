namespace RepClient
{
	/// <summary>
	/// Options d'ouverture d'un lien avec le service de réplication
	/// </summary>
	public class OpenConfig
	{
		/// <summary>Le service n'est pas encore installé : on continue pour l'installer</summary>
		public bool bInstallMode = false;
		/// <summary>Renseignés par le service non installé</summary>
		public string MagicNumber = "";
		public int KnownNUR = 0;
		/// <summary>Connexion sans la base de données (mode urgence)</summary>
		public bool LogInEmergencyMode = false;
		public bool MaintenanceMode = false;
		public bool ignore_certificate = false;
		public bool register_certificate = false;
		/// <summary>Caisse demandée (0 : aucune)</summary>
		public int no_caisse = 0;
		/// <summary>Prendre la caisse même si elle est affectée</summary>
		public bool force_register = false;
	}
}
