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
        /// <summary>
        /// Contrôle de saisie qui porte la donnée validée.
        /// </summary>
        public readonly AvControl.IControlSaisie ControlSaisie;

        /// <summary>
        /// Mis à faux par un gestionnaire (CanEditLine, EvColonneEdit) pour refuser la saisie.
        /// </summary>
        public bool Valide = true;

        public EventArgsEdit(int Ligne, int Colonne, AvControl.IControlSaisie ControlSaisie)
        {
            this.Ligne = Ligne;
            this.Colonne = Colonne;
            this.ControlSaisie = ControlSaisie;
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
