namespace RepGestionBase.Replication
{
    /// <summary>
    /// Instruction d'extension : le réplicateur appelle l'extension (IInstructionPlugin) avec l'opération en cours,
    /// l'instruction et ses arguments, et applique à sa place les instructions qu'elle rend.
    /// </summary>
    public class InstructionPlugin : Instruction
    {
        public readonly IInstructionPlugin Plugin;
        public readonly object[] Args;

        public InstructionPlugin(IInstructionPlugin Plugin, params object[] Args)
            : base(null, null)
        {
            this.Plugin = Plugin;
            this.Args = Args ?? new object[0];
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Instructions Rendues = Plugin.Run(Contexte.Operation, this, Args) ?? new Instructions();
            Contexte.Appliquer(Rendues, _Mere);
            return Rendues.Count;
        }

        public override string ToString()
        {
            return GetType().Name + " " + Plugin.GetTraitmentName();
        }
    }
}
