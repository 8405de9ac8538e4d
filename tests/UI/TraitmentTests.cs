/*
 * FilInterface runs posted actions one by one on its own thread, which has itself as the
 * synchronization context, so it stands in for a UI thread without a screen. The tests start a
 * Traitment from that thread. They check that the work runs on another thread and that completion
 * comes back on the interface thread, that an error is handed to completion and later procedures
 * are skipped, that cancellation raises Canceling and CancelException, and that the launching
 * window is disabled during the work.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using DesignProgress;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.UI
{
    /// <summary>
    /// Fil "interface" sans écran : un contexte de synchronisation qui exécute ce qu'on lui poste
    /// sur son propre fil.
    /// </summary>
    internal sealed class FilInterface : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// _File is the queue of actions that the interface thread runs in the order they were
        /// added.
        /// </summary>
        private readonly BlockingCollection<Action> _File = new BlockingCollection<Action>();
        public readonly Thread Fil;

        public FilInterface()
        {
            Fil = new Thread(() =>
            {
                // The thread installs this context, so code started on it captures the context and
                // posts its continuations back to this queue.
                SetSynchronizationContext(this);
                // GetConsumingEnumerable blocks while the queue is empty and ends once
                // CompleteAdding has been called and every queued action has run.
                foreach (Action a in _File.GetConsumingEnumerable())
                    a();
            });
            // Marking the thread as background stops it from keeping the process alive.
            Fil.IsBackground = true;
            Fil.Start();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _File.Add(() => d(state));
        }

        public void Execute(Action a)
        {
            _File.Add(a);
        }

        public void Dispose()
        {
            _File.CompleteAdding();
        }
    }

    public class TraitmentTests
    {
        private class Resultat
        {
            public int FilTravail = -1, FilFin = -1;
            public Exception Erreur;
            public readonly ManualResetEventSlim Fin = new ManualResetEventSlim();
        }

        /// <summary>
        /// BeginExecute is called from the interface thread so that the Traitment sees the
        /// FilInterface context. The completion handler records its thread and the error, marks the
        /// error as handled and signals Fin. The wait is capped at 10 s.
        /// </summary>
        private static Resultat Lance(FilInterface ui, Traitment t, params object[] Datas)
        {
            Resultat r = new Resultat();
            t.QuietTime = -1;
            t.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                r.FilFin = Thread.CurrentThread.ManagedThreadId;
                r.Erreur = Error;
                ExceptionHandled = true;
                r.Fin.Set();
            };
            ui.Execute(() => t.BeginExecute(null, Datas));
            Assert.True(r.Fin.Wait(10000), "TraitmentComplete n'a pas été levé");
            return r;
        }

        [Fact]
        public void Travail_sur_un_autre_fil_puis_fin_sur_le_fil_interface()
        {
            using (FilInterface ui = new FilInterface())
            {
                int filTravail = -1;
                object donnee = null;
                Traitment t = new Traitment("test");
                t.TraitmentProc += (Traitment Source, ProgressStats Stats) =>
                {
                    filTravail = Thread.CurrentThread.ManagedThreadId;
                    // The context datum 21 becomes 42.
                    donnee = (int)Source.ContextDatas[0] * 2;
                };
                Resultat r = Lance(ui, t, 21);
                Assert.Null(r.Erreur);
                Assert.Equal(42, donnee);
                Assert.Equal(ui.Fil.ManagedThreadId, r.FilFin);
                Assert.NotEqual(ui.Fil.ManagedThreadId, filTravail);
                // The Traitment no longer reports itself as running once completion has fired.
                Assert.False(t.IsRunning);
            }
        }

        [Fact]
        public void Erreur_du_travail_remise_a_la_fin_et_procedures_suivantes_sautees()
        {
            using (FilInterface ui = new FilInterface())
            {
                bool suivante = false;
                // The procedure given to the constructor throws. The error reaches completion, and
                // the procedure added afterwards never runs.
                Traitment t = new Traitment((Traitment Source) => { throw new InvalidOperationException("échec"); });
                t.TraitmentProc += (Traitment Source, ProgressStats Stats) => suivante = true;
                Resultat r = Lance(ui, t);
                Assert.IsType<InvalidOperationException>(r.Erreur);
                Assert.Equal("échec", r.Erreur.Message);
                Assert.Equal(ui.Fil.ManagedThreadId, r.FilFin);
                Assert.False(suivante);
            }
        }

        [Fact]
        public void Annulation_leve_Canceling_et_arrete_le_travail_a_CancelCheck()
        {
            using (FilInterface ui = new FilInterface())
            {
                // demarre signals that the loop has begun, so UserCancel is called from the thread
                // pool only while the work is running.
                ManualResetEventSlim demarre = new ManualResetEventSlim();
                bool canceling = false;
                Traitment t = new Traitment();
                t.Canceling += (s, e) => canceling = true;
                t.TraitmentProc += (Traitment Source) =>
                {
                    demarre.Set();
                    while (true)
                    {
                        // CancelCheck throws CancelException after cancellation, which is the only
                        // way out of this endless loop.
                        Source.CancelCheck();
                        Thread.Sleep(5);
                    }
                };
                Resultat r = new Resultat();
                ThreadPool.QueueUserWorkItem(_ => { demarre.Wait(); t.UserCancel(); });
                r = Lance(ui, t);
                Assert.True(canceling);
                Assert.IsType<CancelException>(r.Erreur);
            }
        }

        // La fenêtre lanceuse n'accepte plus de saisie pendant le travail, sauf si DeactiveLesSaisie est faux.
        [Fact]
        public void Fenetre_lanceuse_desactivee_pendant_le_travail()
        {
            using (System.Windows.Forms.Form f = new System.Windows.Forms.Form())
            {
                f.Show();
                foreach (bool desactive in new[] { true, false })
                {
                    bool pendant = !desactive, fini = false;
                    // The procedure records whether the form is enabled while the work runs. The
                    // loop runs once with input disabled and once with it left enabled.
                    Traitment t = new Traitment((Traitment Source) => pendant = f.Enabled) { QuietTime = -1, DeactiveLesSaisie = desactive };
                    t.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) => fini = true;
                    t.BeginExecute(f);
                    // Completion is delivered through the message loop, so messages are pumped up
                    // to 1000 × 10 ms, or 10 s, until it arrives.
                    for (int i = 0; i < 1000 && !fini; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    Assert.True(fini);
                    Assert.Equal(!desactive, pendant);
                    // In both cases the form is enabled again after completion.
                    Assert.True(f.Enabled);
                }
            }
        }
    }
}
