/*
 * Runs the inherited search inside a progress job and hands the outcome to the caller's completion
 * handler. Rechercher stores the calling control, its form and the handler, then starts a
 * Traitment whose work step calls base.Rechercher. On completion, ExecuteRecherchePicking runs
 * first: after a successful search with no results, it launches each licensed PluginLectureCode
 * entry. The object itself is stored as ContextReturnData, so the handler can read Informations,
 * _Control and CEstMoiQueTuRecherche.
 */
using System;
using System.Windows.Forms;
using norteRo;
using static norteRo.QueVeuxTu;
using RepGestionBase;
using DesignProgress;
using TemplateObjet;
using RepClient;
using MelnoBex;
using static LienSGBDM.SGBDM;
using LienSGBDM;
using PlugIns;
using PlugIns.Addons;

namespace LectureCodeBarres
{
    /// <summary>
    /// Helper TA
    /// </summary>
    public class QueVeuxTuTA : QueVeuxTu
    {
        public decimal P100 = 0;
        public System.Windows.Forms.Control _Control;
        public System.Windows.Forms.Form Form;
        public Traitment.TraitmentCompleteEventHandler TraitmentCompleteEventHandler;

        public QueVeuxTuTA(): base()
        {
        }

        public void Rechercher(System.Windows.Forms.Control Control, DesignProgress.Traitment.TraitmentCompleteEventHandler TraitmentComplete, string CEstMoiQueTuRecherche )
        {
            _Control = Control;
            if (Control != null)
                Form = Control.FindForm();
            TraitmentCompleteEventHandler = TraitmentComplete;

            Traitment Progress = new Traitment();
            Progress.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                // Recherche la liste
                base.Rechercher(new ContexteFrontEnd((ProgressTraitment)Source), CEstMoiQueTuRecherche);
            };
            Progress.TraitmentComplete += new DesignProgress.Traitment.TraitmentCompleteEventHandler(ExecuteRecherchePicking);
            Progress.BeginExecute(Control.FindForm(), this);
        }
        void ExecuteRecherchePicking(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            bool Continue = true;
            if (Error == null)
            {
                if (this.Informations.Count == 0)
                {
                    PluginEntry[] Entries = PluginManager.DefaultManager.GetEntriesByType(typeof(PluginLectureCode), Replicateur.CurrentLicence);
                    PluginComportement.PluginComportementEnvironment Env = new PluginComportement.PluginComportementEnvironment(this);
                    foreach (PluginEntry Entry in Entries)
                    {
                        Entry.Launch(Env);
                        // Every entry still runs, but a single "Attendre" is enough to keep the
                        // caller's handler from being called.
                        if (Env.NoReturns == "Attendre")
                            Continue = false;
                    }

                }
            }
            ((ProgressTraitment)Source).ContextReturnData = this;
            if (Continue && this.TraitmentCompleteEventHandler != null )
                this.TraitmentCompleteEventHandler(Source, Error, ref ExceptionHandled);

        }
    }
}
