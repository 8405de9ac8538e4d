/*
 * Runs the CalculRemiseArriere calculation as an instruction plugin. Run unpacks four positional
 * arguments and swaps the supplier code for its internal number. It then builds the instructions
 * over the operation's pooled SQL connection and returns them without executing them.
 */
using System;
using RepGestionBase.Replication;
using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using GestionBase;
using LoadResources;

namespace quaveZa.RemiseArriere
{
    public class InsRemise : IInstructionPlugin
    {
        /// <summary>
        /// Error level of the last Run; it keeps its default value until Run has been called.
        /// </summary>
        private Typeligne _Typeligne;

        public Typeligne Typeligne
        {
            get { return _Typeligne; }
        }
       
        public string GetTraitmentName()
        {
            return LoadPack.Translate("Remises arrières");
        }

        public RepGestionBase.Replication.Instructions Run(Operation Operation, Instruction Instruction, params object[] Args)
        {
            // Args must hold, in order, a supplier code string, start and end DateTime values and
            // a decimal; a missing entry or a different type throws on the cast.
            string FournisseurCode = (string)Args[0];
            FournisseurCode = Instruction._ReturnRNoInterne("no_fournisseur", FournisseurCode, "fournisseur", null);
            DateTime datedeb = (DateTime)Args[1];
            DateTime datefin = (DateTime)Args[2];
            decimal pvticalcul = (decimal)Args[3];
            CalculRemiseArriere calc = new CalculRemiseArriere(FournisseurCode, datedeb, datefin, Operation.Environment.UserParams);
            RepGestionBase.Replication.Instructions instructions = calc.Calcul(Operation.OperationProgressTraitment, new SqlDirectConnection(Operation.Environment.Daemon.SqlPool, Operation.SqlConnection), pvticalcul);
            _Typeligne = calc.NiveauErreur;
            return instructions;
        }
    }
}
