using System.Collections.Generic;

namespace melnoZo.GestionCompter
{
    /// <summary>
    /// Registre des compteurs de passages connus : nom donné dans OptionCompter.Nom, classe qui le lit.
    /// </summary>
    public class TypeCompters
    {
        /// <summary>
        /// Description d'un compteur : son nom et sa classe ("espace.Classe", construite avec les arguments d'ACompter).
        /// </summary>
        public class DonneeTypeCompter
        {
            public string Nom = "";
            public string Class = "";
        }

        public static readonly TypeCompters Compters = new TypeCompters();

        public readonly Dictionary<string, DonneeTypeCompter> DicDonnee = new Dictionary<string, DonneeTypeCompter>();

        /// <summary>
        /// Enregistre un compteur ; un nom déjà connu prend la nouvelle classe.
        /// </summary>
        public void Add(string Nom, string Class)
        {
            DicDonnee[Nom] = new DonneeTypeCompter { Nom = Nom, Class = Class };
        }

        /// <summary>
        /// Enregistre les compteurs livrés : le CCX (liaison série) et le compteur par fichiers.
        /// </summary>
        public static void BuildinCompter()
        {
            Compters.Add("CCX", "melnoZo.TypeCompter.CCX");
            Compters.Add("Fichier", "melnoZo.TypeCompter.Fichier");
        }
    }
}
