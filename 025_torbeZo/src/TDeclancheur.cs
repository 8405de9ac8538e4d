using System;

namespace torbeZo
{
    /// <summary>
    /// Carte dont l'avantage se déclenche par paliers (passages, montants, articles...).
    /// </summary>
    [Serializable]
    public class TDeclancheur : TOptionCarte
    {
        public Declancheur Declancheur = Declancheur.Aucun;
        /// <summary>Le dernier palier se répète.</summary>
        public bool Repeat;
        public int NbPalier;
        /// <summary>Remise à zéro du compteur une fois l'avantage obtenu.</summary>
        public bool Reset;
        /// <summary>Le débit en cours ne compte qu'après l'avantage.</summary>
        public bool NoDebitEncours;
        public bool Cadeau;
        /// <summary>Avantage rendu sous forme de chèque (bon).</summary>
        public bool Cheque;
    }
}
