using System;
using TemplateObjet;
using System.Threading;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LoadResources;
using NetworkLayer.Comm;
using RepClient.RepMessaging;
using Parametre;
using LienSGBDM;

namespace IMailer
{
    public class AttachmentStatusPoller
    {
        /// <summary>
        /// Delay between two status queries, in milliseconds.
        /// </summary>
        private const int _PollTimer = 1000;

        private bool _Stop;
        private PJProgression _Progression;

        private int _LastDownloadCount;

        public PJProgression Progression
        {
            get { return _Progression; }
        }

        public event EventHandler TransfertDetected;

        public event EventHandler NoMoreTransfertDetected;

        private void OnThereIsOneTransfert()
        {
            if (TransfertDetected != null)
                TransfertDetected(this, EventArgs.Empty);
        }

        private void OnThereIsNoMoreTransferts()
        {
            if (NoMoreTransfertDetected != null)
                NoMoreTransfertDetected(this, EventArgs.Empty);
        }

        public void ClearCompletedAttachments(Traitment SendTraitment)
        {
            try
            {
                SGBDM.Replicateur.Send(SendTraitment, VNWPacket.BuildQuery("CTRLCOPY", String.Format("PJ {0} {1}", "CLEAR", CurrentUser.Params.No_Profil)));
                // After clearing, wake the poller so it fetches fresh status instead of waiting on
                // the old one.
                Flush();
            }
            catch (CancelException) { throw; }
            catch { throw new Exception(LoadPack.Translate("Erreur de communication avec le service de réplication !")); }

        }

        /// <summary>
        /// AutoReset: each Set releases one WaitOne and then resets itself, so one wake-up resumes
        /// exactly one poll cycle.
        /// </summary>
        private System.Threading.EventWaitHandle _PauseSignalReceiver = new System.Threading.EventWaitHandle(false, EventResetMode.AutoReset);
        public AttachmentStatusPoller()
        {
            
        }

        public void Start()
        {
            Form Parent = AvForm.WindowsManager.Manager.MainWindow;
            _Stop = false;
            Traitment MyTraitment = new Traitment(LoadPack.Translate("Récupération de l'avancement du rapatriement des pièces jointes"));
            // -1 turns off the progress window for this background work.
            MyTraitment.QuietTime = -1; // Pas de fenetre de progression
            MyTraitment.DeactiveLesSaisie = false;
            PJProgression Res = null;

            MyTraitment.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                while (!_Stop)
                {
                    Source.CancelCheck();

                    RepClient.RepMessage MyResult = null;
                    try
                    {
                        MyResult = SGBDM.Replicateur.Send(Source, VNWPacket.BuildQuery("CTRLCOPY", String.Format("PJ {0} {1}",
                            "STATUS", CurrentUser.Params.No_Profil)));
                    }
                    catch (CancelException) { throw; }
                    catch { throw new Exception(LoadPack.Translate("Erreur de communication avec le service de réplication !")); }

                    if (MyResult != null && MyResult.AnswerCode != RepProtocol.OK)
                        throw new Exception(LoadPack.Translate("Impossible de récupérer les informations d'avancement du rapatriement des pièces jointes !"));

                    Res = SerializableXml<PJProgression>.LoadFromXMLWithError(MyResult.StrErr);

                    // Vérif si il y a ou n'y a plus de transferts
                    if (Res.Progressions.Length == 0 && _LastDownloadCount != 0)
                    {
                        // Events are marshalled to the main window's thread with BeginInvoke, so
                        // handlers run on the UI thread and the poll loop does not wait for them;
                        // if the window is not created yet, the event is dropped.
                        if (Parent.Created)
                            Parent.BeginInvoke(new ThreadStart(this.OnThereIsNoMoreTransferts));
                    }
                    else if (Res.Progressions.Length != 0 && _LastDownloadCount == 0)
                    {
                        if (Parent.Created)
                            Parent.BeginInvoke(new ThreadStart(this.OnThereIsOneTransfert));
                    }


                    // Si on a un progresseurs on met a jour la progression. Si il est a 100% on attend le prochain cycle.
                    if (Res.Progressions.Length != 0)
                    {
                        // Vérif si on est a 100% ou pas pour chaques téléchargement
                        Boolean MustWait = true;
                        foreach (PJProfil PJ in Res.Progressions)
                        {
                            if (PJ.PieceJointe.NbBlockDone != PJ.PieceJointe.NbBlockTotal)
                            {
                                MustWait = false;
                                break;
                            }
                        }

                        // On met a jour la variable globale de progression, ainsi que le compteur de téléchargement global.
                        _LastDownloadCount = Res.Progressions.Length;
                        _Progression = Res;

                        if (MustWait && !_Stop)
                        {
                            // Every download is at 100%, so the loop blocks until Flush, Clean or
                            // a cancel sets the handle rather than polling finished transfers
                            // again.
                            _PauseSignalReceiver.WaitOne();
                        }
                    }
                    else
                    {
                        _LastDownloadCount = 0;
                    }

                    Thread.Sleep(_PollTimer);

                    // A la fin on vérifie si il est encore nécéssaire de boucler ou pas. 
                    // Si il n'y a pas de téléchargement ET que l'on est déjà passé dans le if du dessus, on attend la "notification" du prochain téléchargement, histoire de ne pas passer complétement pour un malade.

                    if (Res.Progressions.Length == 0 && !_Stop)
                    {
                        // Nothing is downloading, so the loop blocks until Flush, Clean or a
                        // cancel wakes it; without this it would query the service every second
                        // while idle.
                        _PauseSignalReceiver.WaitOne();
                    }
                }
            };

            MyTraitment.Canceling += delegate(object sender, EventArgs e)
            {
                // Cancelling must release a blocked WaitOne, or the loop could never reach
                // CancelCheck and end.
                _PauseSignalReceiver.Set();
            };

            // The loop runs inside the Traitment, not on the calling thread, so Start returns
            // right away.
            MyTraitment.BeginExecute(Parent);
        }

        public void Flush()
        {
            _PauseSignalReceiver.Set();
        }

        public void Clean()
        {
            _Stop = true;
            // Setting _Stop alone is not enough while the loop is blocked; the Set wakes it so the
            // while test can see the flag.
            _PauseSignalReceiver.Set();
        }
    }
}
