using MelnoBex;

namespace Listes
{
    /// <summary>
    /// Colonne d'une liste ; PosIndex est sa place dans les cellules des lignes.
    /// </summary>
    public class BColumnHeader : VColumnHeader
    {
        /// <summary>
        /// Indice de la cellule affichée dans cette colonne.
        /// </summary>
        public int PosIndex
        {
            get { return Index; }
        }
    }
}
