using System;
using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Saisie validée dans une cellule : sa ligne et sa colonne.
    /// </summary>
    public class EventArgsEdit : EventArgs
    {
        public readonly int Ligne;
        public readonly int Colonne;

        public EventArgsEdit(int Ligne, int Colonne)
        {
            this.Ligne = Ligne;
            this.Colonne = Colonne;
        }
    }

    /// <summary>
    /// Coche changée sur une ligne.
    /// </summary>
    public class EventArgsCheckBox : EventArgs
    {
        public readonly int Ligne;
        public readonly CheckState Check;

        public EventArgsCheckBox(int Ligne, CheckState Check)
        {
            this.Ligne = Ligne;
            this.Check = Check;
        }
    }
}
