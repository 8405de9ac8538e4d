/*
 * Shows the end-of-processing dialog for a log. It builds a web viewer on the journal page,
 * filtered to the log's journal or to its whole process. It then asks the user, with an error or a
 * success message depending on the log's state, whether to open that viewer. The viewer is shown
 * owned by the given form. When Close is set, the form is closed either at once, if the user
 * declines, or once the viewer's parent is reactivated.
 */
using System;
using System.Windows.Forms;
using RepCommon;
using RepGestionBase;
using RepMetier;
using RepGestionBase.Replication;
using RepClient;

namespace LienSGBDM
{
    public class Journal
    {
        public Journal()
        {
        }

        public static void ViewJournal(RepGestionBase.ContexteMetier ContexteMetier, Form Form, bool Close = false, bool AllProcess = false)
        {
            ViewJournal(ContexteMetier.Logs, Form, Close, AllProcess);
        }
        
        public static void ViewJournal(TemplateObjet.ProgressTraitment Traitement, Form Form, bool Close = false, bool AllProcess = false)
        {
            ViewJournal(Traitement.Logs, Form, Close, AllProcess);
        }

        public static void ViewJournal(logger.ULog logs, Form Form ,bool Close=false,bool AllProcess=false)
        {
            // AllProcess selects the filter "processid=" plus CtxLogId, and otherwise "journalid="
            // plus CtxID, each URI-escaped. A null identifier leaves the query empty.
            ParamWebIU param = new ParamWebIU(
                            "/ijournaux",
                            "Journaux d'application",
                            AllProcess ? (logs.CtxLogId != null ? "processid=" + Uri.EscapeDataString(logs.CtxLogId) : "")
                            : logs.CtxID != null ? "journalid=" + Uri.EscapeDataString(logs.CtxID) : "");
            WebViewer viewer = new WebViewer(param);
            // Registered before the question is asked, so that closing the viewer can also close
            // the form when Close is set.
            viewer.ApresParentReactive+=new EventHandler((sender,e)=>{if(Close)Form.Close();});
            if (logs.HasErrors||logs.HasWarning)
            {
                // Errors and warnings both take this branch, whose default button is Yes. The
                // success dialog below defaults to No.
                if (MessageBox.Show(Form, LoadResources.LoadPack.Translate("Le traitement demandé a provoqué des erreurs! Voulez-vous consulter le journal du traitement?"), LoadResources.LoadPack.Translate("Vérification"), MessageBoxButtons.YesNo, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    viewer.ShowOwned(Form);
                    return;
                }
                else
                {
                    if (Close) Form.Close();
                    return;
                }
            }
            else
            {
                if (MessageBox.Show(Form, LoadResources.LoadPack.Translate("Traitement terminé avec succès! Voulez-vous consulter le journal du traitement?"), LoadResources.LoadPack.Translate("Traitement terminé"), MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    viewer.ShowOwned(Form);
                    return;
                }
                else
                {
                    if (Close) Form.Close();
                    return;
                }
            }
        }
    }    
}
