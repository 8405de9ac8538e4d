using System.Collections.Generic;
using VReport.Configuration;
using VReport.Constantes;
using VReport.Etiquette;

namespace ManagedReports.Params
{
    /// <summary>Une colonne Relevant est lue et montrée ; NotRelevant est lue seulement.</summary>
    public enum DataRelevance
    {
        Relevant = 0,
        NotRelevant = 1
    }

    /// <summary>
    /// Colonne d'une édition gérée : l'élément du catalogue (UID_Element), son agrégat, l'élément
    /// qui donne le libellé de ses valeurs (UID_LibRetriever) et leur mise en forme.
    /// </summary>
    public class EMEditionColumn
    {
        public string UID_Element;
        public DataRelevance Relevance = DataRelevance.Relevant;
        public VReportAgregatMode Agregate = VReportAgregatMode.Agregate;
        public string UID_LibRetriever;
        public string LibFormat;
        public TextTransformation TTransform = TextTransformation.Aucune;
        public bool ClearZeros;
        public object Tag;

        public EMEditionColumn(string UID_Element)
        {
            this.UID_Element = UID_Element;
        }
    }

    /// <summary>Niveau de regroupement d'une édition gérée, sur un élément du catalogue.</summary>
    public class EMEditionLevel
    {
        public string UID_Element;

        public EMEditionLevel(string UID_Element)
        {
            this.UID_Element = UID_Element;
        }
    }

    /// <summary>Description d'une édition gérée : colonnes, niveaux et tri (UID d'éléments).</summary>
    public class EMEditionParams
    {
        public readonly List<EMEditionColumn> Columns = new List<EMEditionColumn>();
        public readonly List<EMEditionLevel> Levels = new List<EMEditionLevel>();
        public DataSetSorter.Descriptor[] SortUID;
    }
}
