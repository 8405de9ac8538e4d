using System;
using System.Collections.Generic;

namespace RepCommon
{
    /// <summary>
    /// Paramètres de la mise à jour d'une journée de ventes (MAJJournee) : période, magasins, plage de caisses,
    /// correction automatique des ventes en erreur et clôture. Transmis au réplicateur (MAJVTE).
    /// </summary>
    [Serializable]
    public class ParameCaisse
    {
        /// <summary>Correction automatique des ventes en erreur (code sans article, stock manquant).</summary>
        public enum TOptionAuto
        {
            /// <summary>Aucune correction</summary>
            Aucun = 0,
            /// <summary>Création des articles manquants puis nouvelle mise à jour</summary>
            Automatique = 1,
            /// <summary>Comme Automatique, demandée quand la file du réplicateur est vide</summary>
            Queuevide = 2,
            /// <summary>Correction des articles manquants (ventes importées)</summary>
            Manque = 3,
            /// <summary>Correction avec mise à jour du stock</summary>
            Stock = 4,
            /// <summary>Mise à jour du stock non forcée</summary>
            NonPossible = 5,
            /// <summary>Stock manquant couvert par un ajustement</summary>
            Ajustement = 6,
            /// <summary>Stock manquant couvert par un transfert depuis ListMagasinTra</summary>
            TransfertOuAjustement = 7,
            /// <summary>Transfert puis ajustement du reste</summary>
            TransfertOuAjustementAuto = 8
        }

        public DateTime DateDeb = DateTime.Today;
        public DateTime DateFin = DateTime.Today;
        /// <summary>Numéros des magasins mis à jour</summary>
        public List<string> ListMagasin = new List<string>();
        /// <summary>Codes des magasins d'où le stock manquant est transféré</summary>
        public List<int> ListMagasinTra = new List<int>();
        /// <summary>Toutes les caisses, sinon de CaisseDeb à CaisseFin</summary>
        public bool AllCaisse = true;
        public int CaisseDeb;
        public int CaisseFin;
        public TOptionAuto OptionAuto = TOptionAuto.Aucun;
        /// <summary>Sous-famille des articles créés par la correction</summary>
        public string No_SousFamille;
        /// <summary>Les retours (quantités négatives) sont aussi corrigés</summary>
        public bool Retour;
        /// <summary>Clôture des caisses après la mise à jour</summary>
        public bool Cloture;
    }
}
