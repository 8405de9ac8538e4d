using System.Collections.Generic;
using GestionBase.ClassWrite;

namespace GestionVte.Lot.GestionPromo
{
    /// <summary>
    /// Candidates of one promotion unit: one Indice per article sold (a line of 3 gives 3 indices at its unit price);
    /// a line of zero or negative quantity gives one Indice of that quantity, which only lowers the unit's count.
    /// </summary>
    sealed class PossibiliteGroup
    {
        public readonly PromoUnite PromoUnite;
        public List<Indice> Indices = new List<Indice>();
        /// <summary>
        /// True once Indices is sorted by price.
        /// </summary>
        public bool Trier = false;

        public PossibiliteGroup(PromoUnite PromoUnite)
        {
            this.PromoUnite = PromoUnite;
        }

        public void AddDetVte(TDetVte DetVte)
        {
            if (DetVte.QT_Vte <= 0)
            {
                Indices.Add(new Indice(DetVte, 0, DetVte.QT_Vte));
                return;
            }
            for (int i = 0; i < DetVte.QT_Vte; i++)
                Indices.Add(new Indice(DetVte, i, 1));
        }

        /// <summary>
        /// One article of a line: the line and its rank in it. Two keys are equal when they name the same article, so
        /// an article is used by one promotion only.
        /// </summary>
        public sealed class Key
        {
            public readonly TDetVte DetVte;
            public readonly int Rang;

            public Key(TDetVte DetVte, int Rang)
            {
                this.DetVte = DetVte;
                this.Rang = Rang;
            }

            public override bool Equals(object obj)
            {
                Key K = obj as Key;
                return K != null && ReferenceEquals(K.DetVte, DetVte) && K.Rang == Rang;
            }

            public override int GetHashCode()
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(DetVte) ^ Rang;
            }
        }

        public sealed class Indice
        {
            public TDetVte DetVte;
            public int Qte;
            /// <summary>
            /// Unit price of the line.
            /// </summary>
            public decimal PV;
            public Key Key;

            public Indice()
            {
            }

            public Indice(TDetVte DetVte, int Rang, int Qte)
            {
                this.DetVte = DetVte;
                this.Qte = Qte;
                PV = DetVte.PV;
                Key = new Key(DetVte, Rang);
            }
        }
    }
}
