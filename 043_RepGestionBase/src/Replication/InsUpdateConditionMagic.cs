using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE des lignes répondant à une condition, dont les valeurs peuvent être des MagicField.
    /// </summary>
    public class InsUpdateConditionMagic : InstructionUpdateWithCondition
    {
        public InsUpdateConditionMagic(string Table, IEnumerable<Field> Fields, string Where, params Field[] Conditions)
            : base(Table, Fields, Where, Conditions)
        {
        }
    }
}
