using System.Collections.Generic;
using AvControl;

namespace Listes
{
    /// <summary>
    /// Contrôles de saisie d'une liste, par ordre d'ajout ; une colonne désigne le sien par sa
    /// place (TypeSaisie).
    /// </summary>
    public class ControlSaisieCollection
    {
        private readonly List<IControlSaisie> _Controles = new List<IControlSaisie>();

        /// <summary>
        /// Ajoute un contrôle et rend sa place.
        /// </summary>
        public int Add(IControlSaisie Controle)
        {
            _Controles.Add(Controle);
            return _Controles.Count - 1;
        }

        public int Count
        {
            get { return _Controles.Count; }
        }

        public IControlSaisie this[int Index]
        {
            get { return _Controles[Index]; }
        }

        /// <summary>
        /// Contrôle de la place donnée (null pour AUCUN ou une place vide).
        /// </summary>
        public IControlSaisie this[ColumnInputType Type]
        {
            get { return (int)Type >= 0 && (int)Type < _Controles.Count ? _Controles[(int)Type] : null; }
        }
    }
}
