namespace VReport.Constantes
{
    /// <summary>
    /// Comparaison de Operand1 à Operand2 : égal, différent, plus grand, plus grand ou égal, plus
    /// petit, plus petit ou égal.
    /// </summary>
    public enum ConditionOperator
    {
        coE,
        coNE,
        coG,
        coGE,
        coL,
        coLE
    }
}
