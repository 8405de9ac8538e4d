/*
 * Closes a sales day after the user confirms, optionally going through a bank deposit window
 * first. Run sets the shared _vForm and _InfoVente, asks for confirmation, and then either goes
 * straight to _SuiteApresRemiseBanque or passes _ActionFondCaisse to VBVerrou.Autorisation. That
 * callback opens a deposit window whose ApresParentReactive event continues the closing.
 * RemiseEnBanque opens the same window without that chaining. The closing runs inside a Traitment:
 * it reads a control value from the database, sends an update of the entvte record to the
 * replicator, prints or previews optional reports, may open the drawer, and calls Kill on the form
 * when no error is reported.
 */
using AvForm;
using DesignProgress;
using EditionsSpec.FeuilleJournee;
using IOLicence;
using LienSGBDM;
using Parametre;
using quaveZa;
using RepClient;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.MessageLog;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using TemplateObjet;
using TemplateRecord;
using VReport;
using AvControl;
using LoadResources;
using Impressions = LienSGBDM.Impressions;
using Filters;

namespace Ventes.GestionVente
{
    public class FinJournee
    {
        /// <summary>
        /// One instance, handed both to the authorization check and to the deposit window's browse
        /// context.
        /// </summary>
        private MsgLogin _MsgLogin = new MsgLogin();
        /// <summary>
        /// Assigned by Run or RemiseEnBanque; the callbacks and the background delegate read it
        /// later, so one of those two methods must run first.
        /// </summary>
        InfoVente _InfoVente;
        VForm _vForm;


        public FinJournee()
        {

        }

        public void Run(VForm vForm, InfoVente InfoVente)
        {
            DialogResult DR;
            
            _vForm = vForm;
            _InfoVente = InfoVente;
           
            // Button2 (Cancel) is the default button, so pressing Enter does not close the day.
            DR = MessageBox.Show(vForm,
                LoadPack.Translate("Après \"la fin de journée\" la journée de ventes ne sera plus modifiable par un poste caisse!\nVoulez-vous continuer?"),
                LoadPack.Translate("Attention"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Asterisk,
                MessageBoxDefaultButton.Button2);
            if (DR == DialogResult.OK)
            {
                // With deposit management on, closing continues only from
                // Window_ApresParentReactive, never directly from here.
                if (ParamVente.OptionVente.GestionRemiseBanque)
                {
                    VBVerrou.Autorisation(
                            CSTRights.VENTE_OUTILS_REMISEBANQUE_EDITION,
                            CSTRights.VENTE_OUTILS_REMISEBANQUE_MAJ,
                            vForm, _MsgLogin,
                            _ActionFondCaisse);
                }
                else
                {
                    _SuiteApresRemiseBanque();
                }
            }
        }

        /// <summary>
        /// No ApresParentReactive handler is attached on this path, so confirming the deposit
        /// window never leads to closing the day.
        /// </summary>
        public void RemiseEnBanque(VForm vForm, InfoVente InfoVente)
        {
            _vForm = vForm;
            _InfoVente = InfoVente;
            VBVerrou.Autorisation(
                    CSTRights.VENTE_OUTILS_REMISEBANQUE_EDITION,
                    CSTRights.VENTE_OUTILS_REMISEBANQUE_MAJ,
                    vForm, _MsgLogin,
                    _ActionFondCaisseSeule);
        }

        /// <summary>
        /// The parameters are ignored. EnAveugle chooses between RemiseBanque and RBAvengle; both
        /// get the same owner, handler, browse context and LoadData with the current No_EntVte.
        /// </summary>
        private void _ActionFondCaisse(params object[] Parametre)
        {
            if (!ParamVente.OptionVente.EnAveugle)
            {
                var RBanque = new RemiseBanque();

                var Window = RBanque.CreateRecordWindow(_vForm);
                Window.Owner = _vForm;
                // This subscription is the only difference from _ActionFondCaisseSeule and is what
                // chains the deposit window to the closing.
                Window.ApresParentReactive += Window_ApresParentReactive;
                RBanque.SetBrowseContext(new object[] { _InfoVente, _MsgLogin });
                RBanque.LoadData(_InfoVente.No_EntVte, false);
            }
            else
            {
                var RBanque = new RBAvengle();

                var Window = RBanque.CreateRecordWindow(_vForm);
                Window.Owner = _vForm;
                Window.ApresParentReactive += Window_ApresParentReactive;

                RBanque.SetBrowseContext(new object[] { _InfoVente, _MsgLogin });
                RBanque.LoadData(_InfoVente.No_EntVte, false);
            }


        }

        private void _ActionFondCaisseSeule(params object[] Parametre)
        {
            if (!ParamVente.OptionVente.EnAveugle)
            {
                var RBanque = new RemiseBanque();

                var Window = RBanque.CreateRecordWindow(_vForm);
                Window.Owner = _vForm;
                RBanque.SetBrowseContext(new object[] { _InfoVente, _MsgLogin });
                RBanque.LoadData(_InfoVente.No_EntVte, false);
            }
            else
            {
                var RBanque = new RBAvengle();

                var Window = RBanque.CreateRecordWindow(_vForm);
                Window.Owner = _vForm;

                RBanque.SetBrowseContext(new object[] { _InfoVente, _MsgLogin });
                RBanque.LoadData(_InfoVente.No_EntVte, false);
            }

        }

        /// <summary>
        /// Any DialogResult except Cancel, including None, lets the closing continue.
        /// </summary>
        private void Window_ApresParentReactive(object sender, EventArgs e)
        {
            if (((Form)sender).DialogResult != DialogResult.Cancel)
            {
                _SuiteApresRemiseBanque();
            }
        }

        private void _SuiteApresRemiseBanque()
        {

            // Holds only the current store; it is the store filter for the Z print and both
            // reports.
            List<string> listmag = new List<string>();
            listmag.Add(_InfoVente.No_Magasin);
            Traitment TraitmentFinDeJournee = new Traitment();

            // Everything below runs inside the Traitment started by BeginExecute, with Source
            // passed on to each database and print call.
            TraitmentFinDeJournee.TraitmentProc += delegate (Traitment Source, ProgressStats Stats)
            {
                // For example, No_EntVte 1234 gives "SELECT controlevente(1234)".
                string sql = string.Format("SELECT controlevente({0})", _InfoVente.No_EntVte);

                SQLDirectReader SqlReader = new SQLDirectReader(SGBDM.ListeConnexions, sql);

                string controle = "";
                SqlReader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {

                    // Keeps the first column of the last row read; with no rows, controle stays
                    // "".
                    while (SqlDataResult.DataReader.Read())
                    {
                        controle = SqlDataResult.DataReader.GetString(0);
                    }
                };

                SqlReader.Execute(Source);

                // Marks the day as closed and stores the control value in the same update.
                Field[] fields = new Field[]{
                            new Field("findejournee",true),
                        new Field("controle",controle)

                            };
                Instruction ins = new InstructionUpdate("entvte", fields, _InfoVente.No_EntVte);

                // The update goes through the replicator for the day's store; a non-Ok answer
                // throws, so none of the prints or the drawer step below run.
                RepClient.RepMessage MsgRetour = SGBDM.SendToReplicateur(Source, ins, _InfoVente.No_Magasin);

                if (MsgRetour.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                {
                    throw new RepException(MsgRetour);
                }
                if (ParamVente.OptionVente.SortieZ)
                {
                    // The start and end dates are both Date_Vte, and the first and last registers
                    // are both Caisse, so only this day and this register are covered.
                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintZ(new ContexteFrontEnd(Source), _InfoVente.Date_Vte,
                        _InfoVente.Date_Vte, listmag, false, _InfoVente.Caisse, _InfoVente.Caisse, ParamVente.OptionVente.SortieBanque,
                        ParamVente.OptionVente.Bons, ParamVente.OptionVente.RemiseEs);
                }

                if (ParamVente.OptionVente.SortieBouillard)
                {
                    EditionsSpec.Brouillard.BrouillardCaisse BrouillardCaisse = new EditionsSpec.Brouillard.BrouillardCaisse(Parametre.CurrentUser.Params);
                    // Starts with no flag set; each enabled sales option adds its flag with OR.
                    // For example, Detailcaisse and DetailVendeur alone give REGLEMENTS |
                    // VENDEURS.
                    RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions FiltreOptions = 0;

                    if (ParamVente.OptionVente.Detailcaisse)
                        FiltreOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.REGLEMENTS;
                    if (ParamVente.OptionVente.ClientBrouillard)
                        FiltreOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.CLIENTS;
                    if (ParamVente.OptionVente.ZA4)
                        FiltreOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.LIGNES_CLASSES;
                    if (ParamVente.OptionVente.DetailVendeur)
                        FiltreOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.VENDEURS;
                    if (ParamVente.OptionVente.DocComptable)
                        FiltreOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.DOCS_COMPTABLES;

                    BrouillardCaisse.BrouillardOptions = FiltreOptions;
                    // Uses the same date, register and store bounds as the Z print.
                    BrouillardCaisse.Filters = FilterComponent.CreateForEntvte(SGBDM.ListeConnexions, Parametre.CurrentUser.Params,
                        _InfoVente.Date_Vte, _InfoVente.Date_Vte, false, _InfoVente.Caisse, _InfoVente.Caisse, listmag);

                    Impressions.VReporter.BuildAndPreview(WindowsManager.Manager.MainWindow as VForm, BrouillardCaisse, LoadPack.CurrentCulture);
                }

                if (ParamVente.OptionVente.SortieFeuilleJournee)
                {
                    // Built from the Traitment context, unlike the brouillard, which takes the
                    // current user's parameters.
                    FeuilleJournee FeuilleJournee = new FeuilleJournee(new ContexteFrontEnd(Source));

                    FeuilleJournee.Filter = FilterComponent.CreateForEntvte(SGBDM.ListeConnexions, Parametre.CurrentUser.Params,
                        _InfoVente.Date_Vte, _InfoVente.Date_Vte, false, _InfoVente.Caisse, _InfoVente.Caisse, listmag);

                    Impressions.VReporter.BuildAndPreview(WindowsManager.Manager.MainWindow as VForm, FeuilleJournee, LoadPack.CurrentCulture);
                }

                if (ParamVente.OptionVente.OpenTiroirFin)
                {
                    // Runs last, after the record update and all the prints.
                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(new ContexteFrontEnd(Source));
                }
            };

            // Attached before BeginExecute so the completion handler is in place when the work
            // ends.
            TraitmentFinDeJournee.TraitmentComplete += jw;

            TraitmentFinDeJournee.BeginExecute(_vForm);
        }

        /// <summary>
        /// Calls Kill only when Error is null; on error the form stays open and ExceptionHandled is
        /// left unchanged.
        /// </summary>
        private void jw(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                _vForm.Kill();
            }
        }
    }

}
