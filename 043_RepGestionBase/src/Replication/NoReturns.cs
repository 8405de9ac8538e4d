using System;
using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Les clés reçues par les insertions (et celles des lignes mises à jour) d'un ou plusieurs lots, dans l'ordre des instructions.
    /// </summary>
    public class NoReturns : List<NoReturn>
    {
        /// <summary>La liste des clés elle-même (ajout d'une clé construite à part).</summary>
        public List<NoReturn> ListReturn
        {
            get { return this; }
        }

        public void Add(NoReturns Autres)
        {
            if (Autres != null) AddRange(Autres);
        }

        /// <summary>
        /// La première clé reçue dans la table, ou null.
        /// </summary>
        public NoReturn ReturnNoReturn(string NomTable)
        {
            return Find(n => string.Equals(n.NomTable, NomTable.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// La première clé reçue dans la table, ou "".
        /// </summary>
        public string ReturnNo_Interne(string NomTable)
        {
            NoReturn Retour = ReturnNoReturn(NomTable);
            return Retour == null ? "" : Retour.No_Interne;
        }

        /// <summary>
        /// Toutes les clés reçues dans la table.
        /// </summary>
        public List<string> ReturnNo_Internes(string NomTable)
        {
            return FindAll(n => string.Equals(n.NomTable, NomTable.Trim(), StringComparison.OrdinalIgnoreCase)).ConvertAll(n => n.No_Interne);
        }

        /// <summary>
        /// La clé reçue par l'instruction, ou "".
        /// </summary>
        public string ReturnNo_Interne(Instruction Instruction)
        {
            NoReturn Retour = Find(n => n.IdInsttruction == Instruction.IdInsttruction);
            return Retour == null ? "" : Retour.No_Interne;
        }
    }
}
