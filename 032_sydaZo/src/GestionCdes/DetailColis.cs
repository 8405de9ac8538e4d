using InfosReaders;
using RepGestionBase.Replication;

namespace sydaZo.GestionCdes
{
	/// <summary>
	/// Quantité d'un détail de commande mise dans un colis (si_colisdet), avec le profil qui l'a préparée.
	/// </summary>
	public class DetailColis
	{
		private readonly Colis _Colis;
		private readonly string _NoDetailColis = "";
		private readonly DetailLigneCommandeClient _DetailCdeClient;
		private InfosProfil _Preparateur;
		private int _QteOrigine, _QteLiv;

		public Colis Colis { get { return _Colis; } }
		public string NoDetailColis { get { return _NoDetailColis; } }
		public DetailLigneCommandeClient DetailCdeClient { get { return _DetailCdeClient; } }
		public InfosProfil Preparateur { get { return _Preparateur; } }
		public int QteLiv { get { return _QteLiv; } }

		/// <summary>Détail lu en base</summary>
		internal DetailColis(Colis Colis, string NoDetailColis, DetailLigneCommandeClient Detail, InfosProfil Preparateur, int QteLiv)
		{ _Colis = Colis; _NoDetailColis = NoDetailColis; _DetailCdeClient = Detail; _Preparateur = Preparateur; _QteOrigine = _QteLiv = QteLiv; }
		/// <summary>Nouveau détail, vide, préparé par l'expéditeur du colis</summary>
		internal DetailColis(Colis Colis, DetailLigneCommandeClient Detail)
		{ _Colis = Colis; _DetailCdeClient = Detail; _Preparateur = Colis.ProfilExpediteur ?? InfosProfil.Empty; }

		/// <summary>Ajoute (ou retire, négatif) des pièces au colis</summary>
		public void ChangeQty(int Qte) { _QteLiv += Qte; }
		/// <summary>Une seconde ligne en base pour le même détail : sa quantité s'ajoute</summary>
		internal void UnBug(int Qte) { _QteLiv += Qte; _QteOrigine += Qte; }

		/// <summary>
		/// Instruction d'écriture : insertion (la clé du colis vient de l'instruction du colis quand il est nouveau),
		/// mise à jour de la quantité, ou null si rien n'a changé.
		/// </summary>
		internal Instruction Sauvegarde()
		{	if(_NoDetailColis == "")
			{	if(_QteLiv == 0) return null;
				string profil = _Preparateur.NoProfil != "" ? _Preparateur.NoProfil : "%nil%";
				if(_Colis.NoColis == "")
					return new InstructionInsert("si_colisdet", new Field("no_si_detcdecli", _DetailCdeClient.NoDetail), new Field("qte_liv", _QteLiv), new Field("no_profil", profil));
				return new InstructionInsert("si_colisdet", new Field("no_si_colis", _Colis.NoColis), new Field("no_si_detcdecli", _DetailCdeClient.NoDetail),
					new Field("qte_liv", _QteLiv), new Field("no_profil", profil));
			}
			if(_QteLiv == _QteOrigine) return null;
			return new InstructionUpdate("si_colisdet", new Field("qte_liv", _QteLiv), _NoDetailColis);
		}
	}
}
