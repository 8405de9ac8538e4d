/*
 * Holds a seller as an object array in the order code, Nom, Prenom, number. Each typed getter
 * casts its slot, so an array built elsewhere, such as in DetVte.GetVendeur, must keep that order
 * and those types.
 */
namespace evroBex
{
    partial class MetierDebit
    {
        public class Vendeur
        {
            private object[] _Vendeur;
            public Vendeur(object[] vendeur) { _Vendeur = vendeur; }
            
            public object[] GetAffichage() { return _Vendeur; }

            public Vendeur(int Code_Vendeur, string Nom, string Prenom, long No_Vendeur)
                : this (new object[] { Code_Vendeur, Nom, Prenom, No_Vendeur })
            {}

            public int Code_Vendeur { get { return (int)_Vendeur[0]; } }
            public string Nom { get { return (string)_Vendeur[1]; } }
            public string Prenom { get { return (string)_Vendeur[2]; } }
            public long No_Vendeur { get { return (long)_Vendeur[3]; } }
        }
    }
}
