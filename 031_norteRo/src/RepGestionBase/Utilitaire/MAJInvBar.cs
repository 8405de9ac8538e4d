/*
 * Parses a space-separated argument string into an entry number and two flags, then runs the
 * inventory file update in MetierInventaire with a replication context built from the inherited
 * traitment, environment and SQL connection. SetParams must run before Run, because Run only reads
 * the fields it fills.
 */
using IOLicence;
using norteRo.Utilitaire.Inventaires;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using System;

namespace RepGestionBase.Utilitaire
{
    public class MAJInvBar : MAJGeneric
    {
        private String _NoEntInvBar = "";
        private const int _CodeBarreMaxParBlocInstructions = 50;
        private Boolean _ForceMaj;
        private Boolean _Nur;


        protected override void SetParams(string Args)
        {
            string[] ListeArgs = Args.Split(' ');
            // The second word turns the forced update on only when it is "on" in any case, and an
            // argument string with fewer than two words throws here.
            if (ListeArgs[1].ToLower() == "on")
            {
                _ForceMaj = true;
            }
            else
            {
                _ForceMaj = false;
            }
            if (ListeArgs.Length > 2 && ListeArgs[2].ToLower() == "nur")
            {
                _Nur = true;
            }
            else
            {
                _Nur = false;
            }
            // Converting through Int64 normalizes the number, so "0042" is stored as "42", and a
            // non-numeric first word throws.
            _NoEntInvBar = Convert.ToString(Convert.ToInt64(ListeArgs[0]));
            
        }

        
        public override IOLicence.CSTRights[] NeedRights()
        {
           return  new IOLicence.CSTRights[] { CSTRights.droitInvGescom };
        }

        public override string GetTraitmentName()
        {
            return LoadResources.LoadPack.Translate("Mise à jour de fichier d'inventaire");
        }

        protected override NoReturns Run()
        {
            return MetierInventaire.MAJInvBar(new ContexteReplicateur(_MAJTraitment,_Environment, _SqlConnection),_NoEntInvBar, _ForceMaj, _Nur);
            
        }
    }
}
