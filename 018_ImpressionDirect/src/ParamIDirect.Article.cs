namespace ImpressionDirect
{
    public partial class ParamIDirect
    {
        /// <summary>
        /// Libellé d'un article sur le ticket : le libellé de son modèle.
        /// </summary>
        public static string ReturnLibelleArticle(GestionBase.ClassWrite.TDetVte DetVte)
        {
            return DetVte.Critmod.Modele.Libelle;
        }
    }
}
