using RepGestionBase.Replication;

namespace RepGestionBase
{
    /// <summary>
    /// Traitement d'extension exécuté par le réplicateur pour une instruction : Run reçoit l'opération en cours,
    /// l'instruction et ses arguments, et rend les instructions à exécuter à sa place.
    /// </summary>
    public interface IInstructionPlugin
    {
        string GetTraitmentName();
        Instructions Run(Operation Operation, Instruction Instruction, params object[] Args);
    }
}
