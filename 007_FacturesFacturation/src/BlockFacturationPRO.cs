/*
 * Provides an entry block for a professional invoice that wraps a single company billing panel
 * filling the whole area. When a reassignment event fires while the block is parented and visible,
 * it switches to the UI thread and gives the panel the current invoice object, with a mode flag
 * chosen from the recipient type. CheckData validates that object against the current user's
 * parameters and forwards any error codes to the panel. Saving persists the object, stores the
 * returned reference as the block's number, and the post-save step closes the hosting form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LibMetier = RepMetier;
using System.Threading;

using Metier = norteRo.Metier.Mouvement.MetierFacture;


namespace Factures.Facturation
{
    public partial class BlockFacturationPro : TemplateRecord.Block.VBlockSaisie,TemplateRecord.Block.IBlockSaisie<Metier>
    {        
        public BlockFacturationPro()
        {
            InitializeComponent();
            // The handler does nothing unless the block has a parent and is visible; Invoke runs
            // the panel update on the control's thread and blocks the raising thread until it
            // finishes.
            EvReAffectation += delegate(object sender, EventArgs e)
            {
                if (Parent != null && Visible)
                {
                    Invoke(new ThreadStart(
                        delegate()
                        {
                            // The four recipient types that CheckData accepts are handled here;
                            // any other recipient type throws.
                            switch (Metier.GetFactureTypeRecepteur())
                            {
                                case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.AutreClient:
                                case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.PassagerParticulier:
                                // The second argument selects company mode: false for another
                                // client or a private passenger, true for a company or an
                                // identified legal entity.
                                panelFacturationSociete1.SetMetier(Metier,false);
                                    break;
                                case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.Societe:
                                case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.PersonneMoraleAuSensFacturederDocumentIdentifiée:
                                    panelFacturationSociete1.SetMetier(Metier,true);
                                    break;
                                default:
                                    throw new NotImplementedException();
                            }
                        }));
                }
            };
        }

        /// <summary>
        /// Hides the base Metier with a typed view; the cast throws if the underlying object is not
        /// this invoice type.
        /// </summary>
        public new Metier Metier { get { return (Metier)_GetMetier.Metier; } }

        public override bool CheckData()
        {
            // The empty list is replaced through the out parameter; a non-empty result means
            // validation failed.
            List<int> codeErrors = new List<int>();
            Metier.CheckData(Parametre.CurrentUser.Params, out codeErrors);
            if (codeErrors.Count > 0)
            {
                // Each accepted recipient type shows the codes in the panel before false is
                // returned; any other type throws instead.
                switch (Metier.GetFactureTypeRecepteur())
                {
                    case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.PassagerParticulier:
                    case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.PersonneMoraleAuSensFacturederDocumentIdentifiée:
                        
                        panelFacturationSociete1.ShowErrors(codeErrors);
                        break;
                    case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.AutreClient:
                    case norteRo.Metier.Mouvement.MetierFacture.TypeRecepteurFacture.Societe:
                        panelFacturationSociete1.ShowErrors(codeErrors);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                return false;
            }

            return true;
        }

        public override bool ActionEnregistrement(TemplateObjet.ProgressTraitment ProgressTraitment, object[] Options)
        {
            // The reference is read only after Sauvegarde returns, and SetNo records it on the
            // block.
            Metier.Sauvegarde(new LienSGBDM.ContexteFrontEnd(ProgressTraitment), true);
            _GetMetier.SetNo(Metier.RetourRef());
            return true;
        }

        public override bool ApresEnregistrement(object[] Options)
        {
            // Closing the form ends the entry session once the save has completed.
            FindForm().Close();
            return true;
        }
    }
}
