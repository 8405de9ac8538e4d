using RepGestionBase.Replication;

namespace GestionBase
{
    /// <summary>
    /// Instructions de suppression envoyées au réplicateur : Quarantaine "0" supprime, toute autre
    /// valeur met en quarantaine.
    /// </summary>
    public static partial class Delete
    {
        private static Instruction Quarantaine(string Table, string Numero, string Quarantaine)
        {
            if (Quarantaine == "0")
                return new InstructionDelete(Table, Numero);
            return new InstQuarantaineMasse(Table, new string[] { Numero });
        }

        /// <summary>
        /// Type de carte client (typecarte)
        /// </summary>
        public static Instruction TypeCarte(string No_TypeCarte, string Quarantaine)
        {
            return Delete.Quarantaine("typecarte", No_TypeCarte, Quarantaine);
        }
    }
}
