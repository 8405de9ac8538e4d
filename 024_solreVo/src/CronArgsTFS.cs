using System.Collections.Generic;
using TemplateObjet;

namespace solreVo
{
    /// <summary>
    /// Paramètres de la tâche de fin de saison (TFS) lue par Clean : collections à épurer et, par sujet, s'il est
    /// traité et l'âge (en mois ou en années) au-delà duquel les données sont supprimées.
    /// </summary>
    public class CronArgsTFS : SerializableXml<CronArgsTFS>
    {
        /// <summary>
        /// Numéros des collections (no_collection) dont les articles et mouvements sont épurés.
        /// </summary>
        public List<long> ListeDesCollection = new List<long>();

        public bool TraitementArticle;
        public bool TraitementTableArticle;
        /// <summary>
        /// Commandes : ne supprimer que celles sans reliquat.
        /// </summary>
        public bool RelicatCde;
        public bool Photo;

        public bool TraitementBon;
        public int MoisBon;

        public bool Barres;
        public int MoisBarres;

        public bool TraitementCarteP;
        public int MoisCarteP;

        public bool Journaux;
        public int MoisJournaux;

        public bool Historique;
        public int Annee;

        /// <summary>
        /// Clients : ceux que retient le filtre (XML de Filters) sont supprimés.
        /// </summary>
        public bool TraiementClient;
        public string FiltreXMLClient = "";
    }
}
