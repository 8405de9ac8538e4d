using System;
using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Instructions du lot où est placée l'instruction d'une ligne à la sauvegarde (celles de sa ligne mère, ou le lot) :
    /// EvConstructionInstructions peut y ajouter les siennes.
    /// </summary>
    public class EventArgsInstructions : EventArgs
    {
        public readonly TClassTable ClassTable;
        public readonly List<Instruction> Instructions;

        public EventArgsInstructions(TClassTable ClassTable, List<Instruction> Instructions)
        {
            this.ClassTable = ClassTable;
            this.Instructions = Instructions;
        }
    }

    /// <summary>
    /// Description d'une table d'un objet métier : son nom, son accès, la façon d'écrire ses lignes, et la construction de
    /// ses tables filles (EvConstruction, levé pour chaque ligne construite).
    /// </summary>
    public class TRefTable
    {
        /// <summary>
        /// Une table lue au construction d'un objet métier : EvConstruction y ajoute ses tables filles, EvAddNewClassTable
        /// prépare une ligne ajoutée.
        /// </summary>
        public class EventArgsConstruction : EventArgs
        {
            public readonly TClassTable Parent;

            public EventArgsConstruction(TClassTable Parent)
            {
                this.Parent = Parent;
            }
        }

        public class EventArgsAddNewClassTable : EventArgs
        {
            public readonly TClassTable ClassTable;
            public readonly object Champs;

            public EventArgsAddNewClassTable(TClassTable ClassTable, object Champs)
            {
                this.ClassTable = ClassTable;
                this.Champs = Champs;
            }
        }

        public readonly string Table;
        public TypeRW TypeRW;
        public TypeInsWrite TypeInsWrite = TypeInsWrite.Simple;

        public event EventHandler<EventArgsConstruction> EvConstruction;
        public event EventHandler<EventArgsAddNewClassTable> EvAddNewClassTable;

        /// <summary>
        /// Nom de la table dans les conditions de chargement quand elle est liée plusieurs fois (null : son nom).
        /// </summary>
        public readonly string Alias;

        public TRefTable(string Table, string Alias, TypeRW TypeRW = TypeRW.ReadWrite)
            : this(Table, TypeRW)
        {
            this.Alias = Alias;
        }

        public TRefTable(string Table, TypeRW TypeRW = TypeRW.ReadWrite)
        {
            this.Table = Table;
            this.TypeRW = TypeRW;
        }

        internal void OnConstruction(TClassTable Parent)
        {
            if (EvConstruction != null) EvConstruction(this, new EventArgsConstruction(Parent));
        }

        internal void OnAddNewClassTable(TClassTable ClassTable, object Champs)
        {
            if (EvAddNewClassTable != null) EvAddNewClassTable(this, new EventArgsAddNewClassTable(ClassTable, Champs));
        }
    }
}
