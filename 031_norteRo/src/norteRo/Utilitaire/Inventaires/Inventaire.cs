using System;

namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>
    /// Entête d'un inventaire (table invent) telle que la lisent les anciens écrans : numéro, libellé,
    /// date, filtre XML des articles, état, monnaie et mouvement d'ajustement (entmvt.entmulti, "" sans
    /// ajustement).
    /// </summary>
    public class Inventaire
    {
        public string NoInvent = "";
        public string Name = "";
        public DateTime Date = DateTime.MinValue;
        public string XMLFilter = "";
        public InventaireStates State = InventaireStates.Creation;
        public string NoMonnaies = "";
        public string Ajust_NoEntMulti = "";
    }
}
