using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion d'une ligne seulement si aucune ligne n'a déjà les mêmes valeurs ; sinon la clé de celle-ci est reprise.
    /// </summary>
    public class InstInsNotExist : InstInsToUpdate
    {
        public InstInsNotExist(string Table, IEnumerable<Field> Fields, params AutoCalCul[] AutoCalCuls)
            : base(Table, Fields, AutoCalCuls)
        {
        }

        public InstInsNotExist(string Table, params Field[] Fields)
            : this(Table, (IEnumerable<Field>)Fields)
        {
        }

        public InstInsNotExist(string Table, IEnumerable<Field> Fields, IEnumerable<AutoCalCul> AutoCalCuls)
            : base(Table, Fields, AutoCalCuls == null ? null : new List<AutoCalCul>(AutoCalCuls).ToArray())
        {
        }
    }
}
