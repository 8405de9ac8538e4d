using System.Collections;
using System.Collections.Generic;
using Filters;
using RepGestionSQL;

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

        /// <summary>
        /// Les monnaies (sans doublon) des magasins de la lecture que retient le filtre (filtre de session et de la
        /// demande, lus sur la table magasin : le filtre est posé sur « FROM magasin AS mag »).
        /// </summary>
        public InfosMonnaie[] GetSelectedMonnaies(FilterComponent Filtre)
        {
            Filtre.FilterQuery(" FROM magasin AS mag");
            var Nos = new HashSet<string>();
            if (Filtre.SQLFilter != "")
                new SQLDirectReader(Filtre.Pool, "SELECT mag.no_magasin FROM magasin AS mag WHERE " + Filtre.SQLFilter).OnData((Reader, Resultat) =>
                {
                    while (Resultat.DataReader.Read()) Nos.Add(Resultat.DataReader.GetString(0));
                }).Execute();
            var Monnaies = new List<InfosMonnaie>();
            foreach (InfosMagasin M in _Magasins)
                if ((Filtre.SQLFilter == "" || Nos.Contains(M.NoMagasin)) && M.Monnaie.NoMonnaie != "" && !Monnaies.Contains(M.Monnaie))
                    Monnaies.Add(M.Monnaie);
            return Monnaies.ToArray();
        }

        public IEnumerator<InfosMagasin> GetEnumerator() { return _Magasins.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return _Magasins.GetEnumerator(); }
    }
}
