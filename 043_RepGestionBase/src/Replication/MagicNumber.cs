using System;
using System.Threading;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Repère unique d'une ligne écrite par un lot : la clé qu'elle reçoit à l'insertion est retrouvée par lui.
    /// </summary>
    public class MagicNumber : IComparable<MagicNumber>
    {
        private static long _Dernier = (uint)DateTime.Now.Ticks;

        public readonly uint Magic;

        /// <summary>La clé de la ligne repérée une fois écrite ou lue (null avant) : les envois suivants la désignent par elle.</summary>
        public string Cle;

        public MagicNumber(uint Magic)
        {
            this.Magic = Magic;
        }

        public static MagicNumber CreateMagic()
        {
            return new MagicNumber((uint)Interlocked.Increment(ref _Dernier));
        }

        public int CompareTo(MagicNumber Autre)
        {
            return Autre == null ? 1 : Magic.CompareTo(Autre.Magic);
        }

        public override bool Equals(object obj)
        {
            return obj is MagicNumber && ((MagicNumber)obj).Magic == Magic;
        }

        public override int GetHashCode()
        {
            return Magic.GetHashCode();
        }

        public override string ToString()
        {
            return Magic.ToString();
        }
    }
}
