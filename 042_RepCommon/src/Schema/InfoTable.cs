using System.Collections.Generic;

namespace RepCommon
{
    /// <summary>
    /// Une table ou une vue du schéma et ses champs.
    /// </summary>
    public class InfoTable
    {
        public string Table;
        public TypeTable TypeTable;
        public readonly DescriptionChamps Champs = new DescriptionChamps();
        /// <summary>Clés étrangères des tables filles vers celle-ci.</summary>
        public readonly List<DescriptionRelation> RelationDescendante = new List<DescriptionRelation>();
        /// <summary>Clés étrangères de celle-ci vers ses tables mères.</summary>
        public readonly List<DescriptionRelation> RelationMontante = new List<DescriptionRelation>();

        public InfoTable(string Table, TypeTable TypeTable)
        {
            this.Table = Table;
            this.TypeTable = TypeTable;
        }

        public string Name
        {
            get { return Table; }
        }

        public override string ToString()
        {
            return Table;
        }
    }
}
