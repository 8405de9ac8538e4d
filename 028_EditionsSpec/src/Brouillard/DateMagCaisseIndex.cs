using System;

namespace EditionsSpec.Brouillard
{
    /// <summary>
    /// Clé d'une page du brouillard de caisse : une journée, un magasin, une caisse. Comparée par
    /// valeur, elle sert de clé de dictionnaire.
    /// </summary>
    public struct DateMagCaisseIndex : IEquatable<DateMagCaisseIndex>
    {
        public DateTime date;
        public string no_magasin;
        public int no_caisse;

        public bool Equals(DateMagCaisseIndex other)
        {
            return date == other.date && no_magasin == other.no_magasin && no_caisse == other.no_caisse;
        }

        public override bool Equals(object obj)
        {
            return obj is DateMagCaisseIndex && Equals((DateMagCaisseIndex)obj);
        }

        public override int GetHashCode()
        {
            return date.GetHashCode() ^ (no_magasin == null ? 0 : no_magasin.GetHashCode()) ^ no_caisse;
        }
    }
}
