using System.Collections;
using System.Collections.Generic;

namespace InfosReaders
{
    /// <summary>
    /// Les magasins d'une même lecture (leurs dépôts sont liés entre eux), retrouvés par numéro.
    /// </summary>
    public class InfosMagasins : IEnumerable<InfosMagasin>
    {
        private readonly List<InfosMagasin> _Magasins;

        public InfosMagasins(List<InfosMagasin> Magasins)
        {
            _Magasins = Magasins;
        }

        public int Count { get { return _Magasins.Count; } }

        public InfosMagasin this[int Index] { get { return _Magasins[Index]; } }

        /// <summary>
        /// Le magasin de numéro No, ou null.
        /// </summary>
        public InfosMagasin GetByNo(string No)
        {
            return _Magasins.Find(m => m.NoMagasin == No);
        }

        /// <summary>
        /// Les magasins des numéros donnés qui sont dans la lecture, dans l'ordre des numéros.
        /// </summary>
        public InfosMagasin[] GetByNos(params string[] Nos)
        {
            var Res = new List<InfosMagasin>();
            foreach (string No in Nos)
            {
                InfosMagasin M = GetByNo(No);
                if (M != null) Res.Add(M);
            }
            return Res.ToArray();
        }

        public IEnumerator<InfosMagasin> GetEnumerator() { return _Magasins.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return _Magasins.GetEnumerator(); }
    }
}
