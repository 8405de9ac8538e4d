/*
 * Block that edits a mailing business object. The left pane lists mailing info, and a tab control
 * on the right holds one editor each for SMS, file export and mobile app messages. On every
 * reassignment, each tab is shown or hidden according to the send methods in GetMailingParams.
 * Each shown editor gets the business object and then loads. The info list is fetched in a
 * background Traitment and bound when it completes. When the form closes or the panel is removed,
 * ForceSauve saves the object, but only if SMS or mobile app sending is allowed.
 */
using AvControl;
using AvForm;
using DesignProgress;
using LoadResources;
using LienSGBDM;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TemplateRecord.Block;
using MelnoBex;
using RepGestionBase;

namespace Mailing
{
    public partial class BlockMailing : VBlockSaisie, IBlockSaisie<norteRo.Metier.Client.MetierMailing>
    {
        /// <summary>
        /// Becomes true after the close and panel-removal handlers are subscribed. EvReAffectation
        /// can fire many times, and without this flag each firing would add another pair of
        /// handlers, so ForceSauve would run once per earlier reassignment.
        /// </summary>
        private bool _Close;

        public BlockMailing()
        {
            this.InitializeComponent();

            #region EvReAffectation
            // For each method that is allowed, _MetierMailing is set before the editor's load
            // method is called, so the load sees the current object. Tabs for methods that are not
            // allowed are hidden and their editors are not loaded.
            this.EvReAffectation += (object sender, EventArgs e) =>
            {
                /*désactivation des options qui ne correspondent pas à l'envoi possible par le client*/
                norteRo.Metier.Client.MetierMailing.MailingParams param = Metier.GetMailingParams();
                if (!param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.Fichier))
                {
                    this.vTabPageExport.Hide(this.vTabControlMethods);
                }
                else
                {
                    saisieExport1._MetierMailing = Metier;
                    this.vTabPageExport.Show(this.vTabControlMethods);
                    this.saisieExport1.SaisieExport_Load();
                }
                if (!param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.SMS))
                {
                    this.vTabPageSMS.Hide(this.vTabControlMethods);
                }
                else
                {
                    saisieSMS1._MetierMailing = Metier;
                    this.vTabPageSMS.Show(this.vTabControlMethods);
                    this.saisieSMS1.SaisieSMS_Load();
                }
                /*Application mobile*/
                if (!param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.AppMobile))
                {
                    this.vTabPagemobile.Hide(this.vTabControlMethods);
                }
                else
                {
                    saisieMessageMobile1._MetierMailing = Metier;
                    this.vTabPagemobile.Show(this.vTabControlMethods);
                    this.saisieMessageMobile1.SaisieMessageMobile_Load();
                }
                /*préparation du browse*/
                Traitment trmt = new Traitment();
                List<norteRo.Metier.Client.MetierMailing.InfoMailing> list = new List<norteRo.Metier.Client.MetierMailing.InfoMailing>();
                // Runs the fetch inside the Traitment with a context built from it. If
                // GetInfoMailing throws, list is never reassigned and stays the empty list created
                // just above.
                trmt.TraitmentProc += (Traitment Source, TemplateObjet.ProgressStats Stats) =>
                {
                    ContexteFrontEnd lien = new ContexteFrontEnd(Source);
                    list = this.Metier.GetInfoMailing(lien, false, default(DateTime?));
                };
                // Binds the fetched list and generates the browse only after the Traitment
                // completes, so the control is never given a list that is still being filled.
                trmt.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
                {
                    this.browseStat1.Liste = list;//liste
                    this.browseStat1.GeneListeNonThread();
                };
                trmt.BeginExecute(this.FindForm());
                saisieExport1.browse1.Text = LoadPack.StringFormat("Liste des clients du mailing : {0}", this.Metier.GetMailingLibelle());
                if (!_Close)
                {
                    // si on deploit le tree view ça ne desttoy pas les éléments
                    this.FindForm().FormClosed += (object s, FormClosedEventArgs e1) =>
                    {
                        ForceSauve();
                    };
                    this.EvRemouvePanel += (object s, EventArgs e1) =>
                    {
                        this.ForceSauve();
                    };
                    _Close = true;
                }
            };
            #endregion
            #region événement métier d'initialisation (à l'ouverture)
            // At opening, only sets or clears each editor's object by allowed method. No tab is
            // shown, hidden or loaded here; that happens in EvReAffectation.
            base.EvMetierInit += (object sender, EventArgData e) =>
            {
                norteRo.Metier.Client.MetierMailing.MailingParams param = Metier.GetMailingParams();
                if (param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.Fichier))
                {
                    saisieExport1._MetierMailing = Metier;
                }
                else
                {
                    saisieExport1._MetierMailing = null;
                }

                if (param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.SMS))
                {
                    saisieSMS1._MetierMailing = Metier;
                }
                else
                {
                    saisieSMS1._MetierMailing = null;
                }

                if (param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.AppMobile))
                {
                    saisieMessageMobile1._MetierMailing = Metier;
                }
                else
                {
                    saisieMessageMobile1._MetierMailing = null;
                }
            };
            #endregion
            #region événement d'action sur un bouton (sauvegarde, création, suppression, etc...)
            // Every button action is reset to Aucun, whatever button was pressed.
            base.EvBoutonAction += (object sender, EventArgBoutonAction e) =>
            {
                e.BoutonAction = BoutonAction.Aucun;
            };
            #endregion
        }

        /// <summary>
        /// Saves only when SMS or mobile app sending is allowed, and only while the block still
        /// sits on a form. The save runs as a Traitment owned by the main window rather than by
        /// this form, which may be closing.
        /// </summary>
        private void ForceSauve()
        {
            norteRo.Metier.Client.MetierMailing.MailingParams param = Metier.GetMailingParams();
            if (param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.SMS) || param.Methods.Contains(norteRo.Metier.Client.MetierMailing.TypeEnvoi.AppMobile))
            {
                if (this.FindForm() != null)
                {
                    Traitment trmt = new Traitment();
                    trmt.TraitmentProc += (Traitment Source, TemplateObjet.ProgressStats Stats) =>
                    {
                        ContexteFrontEnd contexte = new ContexteFrontEnd(Source);
                        try
                        {
                            // Any exception from Sauvegarde is swallowed, so a failed save on
                            // close or panel removal does not propagate.
                            this.Metier.Sauvegarde(contexte, false);
                        }
                        catch
                        {
                        }
                    };
                    trmt.BeginExecute(WindowsManager.Manager.MainWindow);
                }
            }
        }

        /// <summary>
        /// transtypage fort du métier vers le métier mailing
        /// </summary>
        public norteRo.Metier.Client.MetierMailing Metier
        {
            // Casts the generic business object. This throws InvalidCastException if the block
            // holds an object of another type.
            get
            {
                return (norteRo.Metier.Client.MetierMailing)_GetMetier.Metier;
            }
        }
    }
}
