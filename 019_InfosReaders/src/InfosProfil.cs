using System.Data;

namespace InfosReaders
{
    /// <summary>
    /// Profil (table profil) : son numéro et son utilisateur, pour le préparateur ou l'expéditeur d'un colis.
    /// </summary>
    public class InfosProfil
    {
        private string _NoProfil = "";
        private string _Utilisateur = "";

        public string NoProfil { get { return _NoProfil; } }
        public string Utilisateur { get { return _Utilisateur; } }

        public static InfosProfil Empty { get { return new InfosProfil(); } }

        private InfosProfil() { }

        public static InfosProfil Create(string NoProfil, string Utilisateur)
        {
            return new InfosProfil { _NoProfil = NoProfil ?? "", _Utilisateur = Utilisateur ?? "" };
        }

        public static string GetSqlFields(string profil_alias)
        {
            return string.Format("{0}.no_profil AS {0}_no_profil, {0}.utilisateur AS {0}_utilisateur", profil_alias);
        }

        /// <summary>
        /// Profil absent (jointure vide) : le profil vide.
        /// </summary>
        public static InfosProfil CreateFromDataReader(string profil_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(profil_alias + "_no_profil"));
            if (No == null) return Empty;
            return Create(No, DataReader.GetString(DataReader.GetOrdinal(profil_alias + "_utilisateur")));
        }
    }
}
