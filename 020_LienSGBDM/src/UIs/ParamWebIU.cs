namespace LienSGBDM
{
    /// <summary>
    /// Page de l'interface web du service de réplication : son chemin, le titre de sa fenêtre et sa requête
    /// (sans « ? », vide s'il n'y en a pas).
    /// </summary>
    public class ParamWebIU
    {
        public readonly string Chemin;
        public readonly string Titre;
        public readonly string Requete;

        public ParamWebIU(string Chemin, string Titre, string Requete)
        {
            this.Chemin = Chemin;
            this.Titre = Titre;
            this.Requete = Requete ?? "";
        }

        /// <summary>Le chemin suivi de la requête</summary>
        public string CheminEtRequete
        {
            get { return Requete == "" ? Chemin : Chemin + "?" + Requete; }
        }
    }
}
