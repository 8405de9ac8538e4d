using System;
using EditionsSpec.Etiquettes;

namespace EditionsSpec.TravailPrepare
{
    /// <summary>Impression préparée : un document PDF (en base 64) prêt à imprimer, avec son libellé.</summary>
    public class TravailImpressionPreparee
    {
        public string Libelle = "";
        public DateTime Date = DateTime.Now;
        public string b64PDF;

        public static TravailImpressionPreparee CreateFromConfigurationPlanche(ConfigurationPlanche Configuration)
        {
            return new TravailImpressionPreparee { Libelle = Configuration.ToString() };
        }
    }
}
