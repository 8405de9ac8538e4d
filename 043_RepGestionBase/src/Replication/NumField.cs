namespace RepGestionBase.Replication
{
    /// <summary>
    /// Compteur : la colonne est augmentée de la valeur (NULL compte pour 0), si bien que des envois concurrents s'additionnent.
    /// </summary>
    public class NumField : UField
    {
        public NumField(string Name, object Value)
            : base(Name, Value, "+", "0")
        {
        }
    }
}
