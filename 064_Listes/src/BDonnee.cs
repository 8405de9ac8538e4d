using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Cellule d'une ligne de liste : la donnée, sa coche et un cumul décimal (lignes de total).
    /// </summary>
    public class BDonnee
    {
        public object donnee;
        public CheckState Check = CheckState.Indeterminate;
        public decimal Decimal;
        /// <summary>
        /// Place du style de la cellule dans StyleCase (-1 : style de la colonne).
        /// </summary>
        public int Apparence = -1;

        public BDonnee()
        {
        }

        public BDonnee(object donnee)
        {
            this.donnee = donnee;
        }

        /// <summary>
        /// Les valeurs de la cellule : donnee si c'est un tableau, sinon donnee seule dans un tableau.
        /// </summary>
        public object Donnees
        {
            get { return donnee as object[] ?? new[] { donnee }; }
            set { donnee = value; }
        }

        /// <summary>
        /// Texte brut de la cellule.
        /// </summary>
        public string Text
        {
            get { return ToString(); }
        }

        public override string ToString()
        {
            return donnee == null ? "" : System.Convert.ToString(donnee);
        }
    }
}
