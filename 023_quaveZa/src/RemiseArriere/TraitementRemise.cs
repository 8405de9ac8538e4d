/*
 * Runs the same CalculRemiseArriere calculation as a command plugin fed with strings. Run parses
 * the supplier code, two compact dates and an invariant-culture decimal, then builds the
 * instructions. It executes them at once through a new Operation and returns that result. The
 * supplier code is used exactly as given.
 */
using System;
using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Replication;
using System.Data;
using System.Globalization;
using RepGestionSQL;

namespace quaveZa.RemiseArriere
{
    public class TraitementRemise : ICmdPlugin
    {
        public string GetTraitmentName()
        {
            return LoadResources.LoadPack.Translate("Remises arrières");
        }

        public IOLicence.CSTRights NeedRights()
        {
            // Both stock rights are combined as one flag value.
            return IOLicence.CSTRights.IDPLAY_SAIS_STOCK | IOLicence.CSTRights.IDPLAY_STOCK;
        }

        public NoReturns Run(ProgressTraitment OperationTraitment, RepEnvironment Environment, IDbConnection SqlConnection, CultureInfo SlotCulture, params string[] Arg)
        {
            string FournisseurCode = Arg[0];
            // Dates are read by fixed position: characters 0-3 give the year, 4-5 the month, 6-7
            // the day; shorter or non-numeric text throws.
            DateTime datedeb = new DateTime(Convert.ToInt32(Arg[1].Substring(0, 4)), Convert.ToInt32(Arg[1].Substring(4, 2)), Convert.ToInt32(Arg[1].Substring(6, 2)));
            DateTime datefin = new DateTime(Convert.ToInt32(Arg[2].Substring(0, 4)), Convert.ToInt32(Arg[2].Substring(4, 2)), Convert.ToInt32(Arg[2].Substring(6, 2)));
            // Invariant culture means the separator must be a dot, so "1.5" parses to 1.5.
            decimal pvticalcul = Convert.ToDecimal(Arg[3], System.Globalization.CultureInfo.InvariantCulture);
            CalculRemiseArriere calc = new CalculRemiseArriere(FournisseurCode, datedeb, datefin, Environment.UserParams);
            RepGestionBase.Replication.Instructions instructions = calc.Calcul(OperationTraitment, new SqlDirectConnection(Environment.Daemon.SqlPool, SqlConnection), pvticalcul);
            Operation ope = new Operation();
            ope.Instructions.Add(instructions);
            return ope.TraitementOperation(OperationTraitment, Environment, SqlConnection);
        }
    }
}
