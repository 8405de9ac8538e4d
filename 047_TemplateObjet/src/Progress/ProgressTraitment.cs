using System;
using System.Threading;
using logger;

namespace TemplateObjet
{
    /// <summary>
    /// Traitement annulable : son journal (Logs), son titre, ses étapes (Stats). L'annulation est
    /// demandée par UserCancel ; le traitement la voit à CancelCheck, CancelableSleep ou
    /// CancelableEnterMonitor, qui lèvent alors CancelException.
    /// </summary>
    public class ProgressTraitment
    {
        private readonly ManualResetEvent _CancelEvent = new ManualResetEvent(false);

        public readonly ULog Logs;
        public readonly ProgressStats Stats = new ProgressStats();
        public readonly DateTime Date = DateTime.Now;
        public string Title;

        /// <summary>Données confiées au traitement par celui qui le lance.</summary>
        public object[] ContextData;

        /// <summary>Résultat rendu par le traitement à celui qui l'a lancé.</summary>
        public object ContextReturnData;

        /// <summary>Logs null : une opération du journal de l'application, nommée du titre.</summary>
        public ProgressTraitment(ULog Logs, string Title)
        {
            this.Title = Title;
            if (Logs == null)
            {
                Logs = ULog.AppLog.CreateLogOperation(Title ?? "Traitement");
                Logs.Propagate = true;
            }
            this.Logs = Logs;
        }

        public bool Canceled { get { return _CancelEvent.WaitOne(0); } }

        /// <summary>Demande l'annulation du traitement.</summary>
        public virtual void UserCancel()
        {
            _CancelEvent.Set();
        }

        /// <summary>Lève CancelException si l'annulation a été demandée.</summary>
        public virtual void CancelCheck()
        {
            if (Canceled) throw new CancelException(true);
        }

        /// <summary>Attend Milliseconds, ou moins si l'annulation est demandée (CancelException).</summary>
        public void CancelableSleep(int Milliseconds)
        {
            _CancelEvent.WaitOne(Milliseconds);
            CancelCheck();
        }

        /// <summary>Prend le verrou de Obj ; rend la main par CancelException si l'annulation arrive pendant l'attente.</summary>
        public void CancelableEnterMonitor(object Obj)
        {
            while (!Monitor.TryEnter(Obj, 100)) CancelCheck();
        }
    }
}
