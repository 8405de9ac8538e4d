using System;
using System.Collections.Generic;

namespace RepMetier
{
    /// <summary>
    /// Accès des colonnes d'une table d'un objet métier : TypeRW pour toutes, sauf celles forcées (Force / ForceAll).
    /// Alias : nom de la table dans les conditions de chargement.
    /// </summary>
    public class Comportement
    {
        public TypeRW TypeRW;
        public string Alias;
        public string NomNo_Interne;
        private TypeRW? _Tous;
        private readonly Dictionary<string, TypeRW> _Colonnes = new Dictionary<string, TypeRW>(StringComparer.OrdinalIgnoreCase);

        public Comportement(string Table, TypeRW TypeRW)
        {
            this.TypeRW = TypeRW;
            Alias = Table;
            NomNo_Interne = "no_" + Table.ToLower();
        }

        public void Force(TypeRW TypeRW, params string[] Colonnes)
        {
            foreach (string Colonne in Colonnes) _Colonnes[Colonne] = TypeRW;
        }

        /// <summary>
        /// Toutes les colonnes prennent TypeRW (les Force suivants les reprennent une à une).
        /// </summary>
        public void ForceAll(TypeRW TypeRW)
        {
            _Colonnes.Clear();
            _Tous = TypeRW;
        }

        public TypeRW GetTypeRW(string Colonne)
        {
            TypeRW T;
            if (_Colonnes.TryGetValue(Colonne, out T)) return T;
            return _Tous ?? TypeRW;
        }

        public bool Lue(string Colonne)
        {
            return (GetTypeRW(Colonne) & TypeRW.Read) != 0;
        }

        /// <summary>
        /// Vrai si la colonne s'écrit : toujours en Write, à la création de la ligne seulement en Insertion.
        /// </summary>
        public bool Ecrite(string Colonne, bool Creation)
        {
            TypeRW T = GetTypeRW(Colonne);
            return T == TypeRW.Write || (Creation && T == TypeRW.Insertion);
        }
    }
}
