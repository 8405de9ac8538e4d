/*
 * Serialisable settings for the customer balance report: the sort choice, the option flags, the
 * user filter XML and the SQL that labels each member.
 */
using System;

namespace EditionsSpec.BalanceClients
{
    [Flags()]
    public enum BalanceClientsOptions
    {
        ExclureSoldeNul = 1,
        ExclureSoldeCrediteur = 2,
        SoldeAvecZero = 4,
        AvecCouleur = 8,
    }

    public class BalanceClientsArgs : TemplateObjet.SerializableXml<BalanceClientsArgs>
    {
        public BalanceClientsSorts Sort;
        /// <summary>
        /// Flags combine as bits; the default value is 9, that is ExclureSoldeNul plus AvecCouleur.
        /// </summary>
        public BalanceClientsOptions Options = BalanceClientsOptions.ExclureSoldeNul | BalanceClientsOptions.AvecCouleur;
        public String Filter = "";
        public String ClientsLib = "SELECT no_membre, '', CONCAT(UPPER(nom)::varchar, ' '::varchar, INITCAP(prenom)::varchar) FROM membre";
    }
}
