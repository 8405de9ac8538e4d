/*
 * Provides the base record window and a record control built on a CMetier business object.
 * BrowseForm loads a record through a background Traitment: LoadData stores the reference and runs
 * LoadingData or LoadingDataClone plus the add-on loaders, then traitment_LoadComplete hands slot
 * 0 to DataLoaded and shows the window, or kills it on error. An empty reference skips loading and
 * calls EnCreation instead. Deletion follows the same job pattern, turning reference and
 * quarantine pairs into replication instructions sent through SGBDM.SendToReplicateur.
 * RecordMetier keeps its business object in _CMetier, fills it on creation or from an SQL read,
 * saves it through Sauvegarde and asks it for changes before saving.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;

using Listes;

using AvForm;
using PlugIns.Addons;

#pragma warning disable 0108

namespace TemplateRecord
{
    public partial class BrowseForm : VForm, IBrowseRecordFormTemplateContainer, IBrowseRecordFormTemplate
    {
        #region donnée de l'objet DLL
        /// <summary>
        /// Set by DeleteRecord as soon as the delete job has been started, not when it ends, and
        /// reported by GetIfRecordValidated.
        /// </summary>
        protected bool _EngOk;
        /// <summary>
        /// Reference given to LoadData; null or text that is empty means a new record.
        /// GetActiveReference returns it unchanged.
        /// </summary>
        protected object _No_Interne;
        #endregion

        /// <summary>
        /// Always null here; it is the last argument of each SendToReplicateur call in this file.
        /// </summary>
        public string[] No_Magasins { get { return null; } }
        #region Gestion Basique du FrmAgral (non modifiable car entre object parent et object enfant)

        public BrowseForm() : base()
        {
            InitializeComponent();

        }
        /// <summary>
        /// Going back is never offered here; SetCanGetBack and InitGetBack are empty, so this stays
        /// false unless a subclass overrides all three.
        /// </summary>
        public virtual bool GetCanGetBack()
        {
            return false;
        }

        /// <summary>
        /// The form is both the container and the template, so it returns itself.
        /// </summary>
        public virtual IBrowseRecordFormTemplate GetContain()
        {
            return this;
        }

        public virtual void InitGetBack()
        {
        }

        public virtual void SetCanGetBack(bool Value)
        {
        }

        public virtual void SetTitle(string Title)
        {
            this.Text = Title;
        }

        /// <summary>
        /// No new window is created: the parent becomes Owner, which later ShowOwned and
        /// BeginExecute(Owner) calls rely on, and the caller gets this same instance.
        /// </summary>
        public virtual VForm CreateRecordWindow(System.Windows.Forms.Form Parent)
        {
            Owner = Parent;
            return this;
        }

        /// <summary>
        /// Priority that the base DeletingData passes to the replicator; subclasses override it to
        /// change that priority.
        /// </summary>
        protected virtual RepCommon.Constantes.RepPriorities GetOpPriority()
        {
            return RepCommon.Constantes.RepPriorities.Normale;
        }

        /// <summary>
        /// Carries the delete arguments from DeleteRecord to the job procedure and to the
        /// completion handler through Traitment.ContextData; the fields are readonly, so the values
        /// cannot change during the job.
        /// </summary>
        protected class DeleteDataInfos
        {
            public readonly object[] Reference;
            public readonly object[] Quarantaine;
            public readonly EventHandler WhenFinishCall;
            public DeleteDataInfos(object[] Ref, object[] Quarantine, EventHandler EndHandler)
            {
                this.Reference = Ref;
                this.Quarantaine = Quarantine;
                this.WhenFinishCall = EndHandler;
            }
        }
        /// <summary>
        /// Starts deletion as a Traitment owned by the window's Owner; the work happens in
        /// traitment_Delete and the caller's callback runs from traitment_DeleteComplete. Reference
        /// and Quarantaine are read by the same index, so Quarantaine must hold at least as many
        /// items as reference.
        /// </summary>
        public virtual void DeleteRecord(object[] reference, object[] Quarantaine, EventHandler WhenFinishCall)
        {
            var form = GetWindow();

            // Add-ons are built before the job starts because DeletingData walks LoadedAddons.
            form.ConstructPluginsAddons();

            var traitment = new Traitment
            {
                QuietTime = 300,
                Title = LoadResources.LoadPack.Translate("Isolation d'un enregistrement...")
            };
            traitment.Stats.AddStep(new TemplateObjet.ProgressStep(LoadResources.LoadPack.Translate("Mise à jour de la quarantaine"),
                LoadResources.LoadPack.Translate("Le logiciel demande au service de réplication d'appliquer vos modifications, merci de bien vouloir patienter."), false));

            // The context is attached before BeginExecute so both handlers can read it.
            traitment.ContextData = new DeleteDataInfos(reference, Quarantaine, WhenFinishCall);
            traitment.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(traitment_DeleteComplete);
            traitment.TraitmentProc += new Traitment.TraitmentEventHandler(traitment_Delete);

            traitment.BeginExecute(form.Owner);
            _EngOk = true;
        }

        /// <summary>
        /// Runs inside the Traitment: it moves progress to the single step added by DeleteRecord,
        /// then hands over to DeletingData, which throws when the replicator does not answer Ok.
        /// </summary>
        private void traitment_Delete(Traitment Source, TemplateObjet.ProgressStats stats)
        {
            stats.ChangeToStep(0, 3); stats.CurrentNbMade++;
            var contexte = ((DeleteDataInfos)Source.ContextData);
            DeletingData(Source, contexte.Reference, contexte.Quarantaine);
        }

        /// <summary>
        /// The caller's callback is invoked whether or not ex is set; ExHandled is not changed
        /// here.
        /// </summary>
        private void traitment_DeleteComplete(Traitment Source, Exception ex, ref bool ExHandled)
        {
            ((DeleteDataInfos)Source.ContextData).WhenFinishCall(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds one instruction set for all references. For reference {"12","13"} and Quarantaine
        /// {"0","1"} it adds InstructionsDelete("12","0") then InstructionsDelete("13","1"), lets
        /// each IRecordInstructionsPlugin add-on extend the set, then sends it in one request. Any
        /// answer other than Ok becomes a RepException. An empty reference array still sends
        /// whatever the add-ons add.
        /// </summary>
        protected virtual void DeletingData(Traitment DeleteTraitment, object[] reference, object[] Quarantaine)
        {
            RepGestionBase.Replication.Instructions instructions = new RepGestionBase.Replication.Instructions();
            for (int i = 0; i < reference.Length; i++)
            {
                instructions.Add(InstructionsDelete(Convert.ToString(reference[i]), Convert.ToString(Quarantaine[i])));
            }

            // Add-ons see the full set after the record's own deletes and may append their own
            // instructions.
            foreach (object addon in GetWindow().LoadedAddons)
            {
                if (addon is IRecordInstructionsPlugin)
                    (addon as IRecordInstructionsPlugin).OnInstructionsDelete(this, DeleteTraitment, reference, instructions);
            }

            RepClient.RepMessage reponse = SGBDM.SendToReplicateur(DeleteTraitment, GetOpPriority(), instructions, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
        }
        /// <summary>
        /// Wraps the single instruction from InstructionDelete in a collection; override this
        /// instead when one reference needs several instructions.
        /// </summary>
        protected virtual RepGestionBase.Replication.Instructions InstructionsDelete(string reference, string Quarantaine)
        {
            return new RepGestionBase.Replication.Instructions{
                InstructionDelete(reference, Quarantaine)
            };
        }
        /// <summary>
        /// The base throws, so any subclass that relies on the base DeletingData must override it.
        /// </summary>
        protected virtual RepGestionBase.Replication.Instruction InstructionDelete(string reference, string Quarantaine)
        {
            throw new logger.UEG_Exception(16777243, "InstructionDelete");
        }

        public virtual object GetActiveReference()
        {
            return _No_Interne;
        }

        public virtual bool GetIfRecordValidated()
        {
            return _EngOk;
        }

        public virtual bool GetIfWantToBeRecalled()
        {
            return false;
        }

        public VForm GetWindow()
        {
            return this;
        }

        /// <summary>
        /// Opens the window for a reference. Null or empty text takes the creation path at once and
        /// shows the window; otherwise loading runs in a Traitment with one progress step, or two
        /// when add-ons are loaded, and the window is shown only from traitment_LoadComplete. Clone
        /// picks LoadingDataClone over LoadingData.
        /// </summary>
        public virtual void LoadData(object Reference, bool Clone = false)
        {
            _No_Interne = Reference;
            var window = GetWindow();
            // Add-ons must exist before the step count and the result array are sized from
            // LoadedAddons.
            window.ConstructPluginsAddons();

            // The test uses ToString, so a non-string reference whose text is empty also opens a
            // new record.
            if (_No_Interne == null || _No_Interne.ToString() == "")
            {
                EnCreation();
                window.ShowOwned();
                return;
            }

            var traitment = new Traitment();
            traitment.Title = LoadResources.LoadPack.Translate("Chargement des données...");
            traitment.Stats.AddStep(new TemplateObjet.ProgressStep(LoadResources.LoadPack.Translate("Chargement principal"),
                LoadResources.LoadPack.Translate("Le logiciel charge les données principales depuis la base, merci de bien vouloir patienter."), false));

            if (window.LoadedAddons.Length > 0)
                traitment.Stats.AddStep(new TemplateObjet.ProgressStep(LoadResources.LoadPack.Translate("Chargements secondaires"),
                    LoadResources.LoadPack.Translate("Le logiciel charge les données des extensions depuis la base, merci de bien vouloir patienter."), false));
            traitment.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(traitment_LoadComplete);
            traitment.TraitmentProc += (Source, stats) =>
            {
                // Slot 0 holds the main data and each add-on has one more slot: with two add-ons
                // the array has three slots. Only slot 0 is written here; every add-on receives
                // the whole array.
                var data = new object[GetWindow().LoadedAddons.Length + 1];
                int i = 0;
                // Stored before loading so traitment_LoadComplete can read the array from
                // ContextData.
                Source.ContextData = data;

                stats.ChangeToStep(0, 3); stats.CurrentNbMade++;
                if (Clone)
                    data[i++] = LoadingDataClone(Source);
                else
                    data[i++] = LoadingData(Source);

                var w = GetWindow();

                // The second progress step exists only when add-ons are loaded, matching the step
                // added before the job started.
                if (w.LoadedAddons.Length > 0)
                {
                    stats.ChangeToStep(1, 3); stats.CurrentNbMade++;
                    foreach (object addon in w.LoadedAddons)
                    {
                        if (addon is IRecordInstructionsPlugin)
                            (addon as IRecordInstructionsPlugin).OnInstructionsDataLoading(this, Source, _No_Interne, data);
                    }
                }
            };
            traitment.BeginExecute(window.Owner);
        }
        public virtual void EnCreation()
        {
        }
        /// <summary>
        /// On failure the window is killed and any exception from Kill is swallowed, so the window
        /// is not shown. On success DataLoaded receives slot 0 and the window is shown. The Clone
        /// flag is not forwarded, so DataLoaded sees its default false from this call.
        /// </summary>
        void traitment_LoadComplete(Traitment Source, Exception ex, ref bool ExHandled)
        {
            var window = GetWindow();
            if (ex != null)
            {
                try
                {
                    if (window != null)
                        window.Kill();
                }
                catch
                {
                }
            }
            else
            {
                var data = (object[])Source.ContextData;
                DataLoaded(data[0]);
                window.ShowOwned();
            }
        }

        /// <summary>
        /// The base returns null; subclasses read the record here, inside the Traitment, and return
        /// what DataLoaded will receive.
        /// </summary>
        protected virtual object LoadingData(Traitment ReadingTraitment)
        {
            return null;
        }

        protected virtual object LoadingDataClone(Traitment ReadingTraitment)
        {
            return null;
        }

        protected virtual void DataLoaded(object LoadedData, bool Clone = false)
        {

        }

        #endregion

        #region Non utilisé
        public virtual void SetAgainFlag(bool Value)
        {
        }
        public virtual void SetBrowseContext(object Data)
        {
        }
        #endregion
    }

    /// <summary>
    /// Record control whose data is a CMetier business object: CreationMetier makes it for a new
    /// record, ModificationMetier or CloneMetier build it from an SQL read, Sauvegarde writes it,
    /// and a fresh CMetier supplies the delete instructions.
    /// </summary>
    public class RecordMetier : RecordObjectControl, TemplateRecord.Block.IGetMetier
    {
        #region données privés
        /// <summary>
        /// Null until OnOpeningCreation or a load sets it; while null, PrepareSaving throws and
        /// ContainHasBeenModified returns false.
        /// </summary>
        protected RepMetier.CMetier _CMetier;
        #endregion
        #region propriétés publiques
        public RepMetier.CMetier Metier { get { return _CMetier; } }

        /// <summary>Référence de l'enregistrement posée par un bloc après sa sauvegarde.</summary>
        public void SetNo(string No)
        {
            _Reference = No;
        }
        #endregion

        #region événements
        /// <summary>
        /// Raised with null data once _CMetier has been created or loaded; after a load it is
        /// queued to the owner form's thread.
        /// </summary>
        [Description("L'object metier est initialiser"
            ), Category("FromBlock"), Browsable(true)]
        public event EventHandler<TemplateRecord.Block.EventArgData> EvMetierInit;
        #endregion
        #region événements surchargeables
        /// <summary>
        /// The save is cancelled when the business object reports no modification, and the window
        /// is closed if CloseWindowAfterSave is set. The return is always null, because WritingData
        /// works from _CMetier rather than from Data.
        /// </summary>
        protected override object PrepareSaving(ref bool Cancel)
        {
            // This check sits outside the try, so a missing object raises this exception directly
            // and the window is not killed.
            if (_CMetier == null)
                throw new logger.UEG_Exception(16777242);
            try
            {
                if (!_CMetier.IsModification())
                {
                    Cancel = true;
                    if (CloseWindowAfterSave)
                    {
                        var window = GetWindow();
                        if (window != null)
                            window.Close();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any failure while checking cancels the save and kills the window before the
                // exception is wrapped and rethrown.
                Cancel = true;
                var window = GetWindow();
                if (window != null)
                    window.Kill();
                throw new logger.UEG_Exception(ex, 16777261);

            }
        }
        /// <summary>
        /// The base step runs first; then the new business object is created and listeners are told
        /// at once, on the calling thread.
        /// </summary>
        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            _CMetier = CreationMetier();
            if (EvMetierInit != null)
                EvMetierInit(this, new TemplateRecord.Block.EventArgData(null));
        }

        protected virtual RepMetier.CMetier CreationMetier()
        {
            return null;
        }
        /// <summary>
        /// The SQL reader hands its reader to the callback, where ModificationMetier builds
        /// _CMetier; EvMetierInit is queued with BeginInvoke on the owner form so its handlers run
        /// on that form's thread rather than on the thread that runs the read. The method returns
        /// whatever _CMetier holds once Execute returns.
        /// </summary>
        protected override object LoadingData(Traitment ReadingTraitment)
        {
            var readTraitment = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions);

            readTraitment.RawTraitement += (Reader) =>
            {
                _CMetier = ModificationMetier(Reader);
                FindForm().Owner.BeginInvoke((ThreadStart)delegate { if (EvMetierInit != null) { EvMetierInit(this, new TemplateRecord.Block.EventArgData(null)); } });
            };
            readTraitment.Execute(ReadingTraitment);
            return _CMetier;
        }

        /// <summary>
        /// Same flow as LoadingData, but the object comes from CloneMetier; LoadData(reference,
        /// true) leads here.
        /// </summary>
        protected override object LoadingDataClone(Traitment ReadingTraitment)
        {
            var readTraitment = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions);

            readTraitment.RawTraitement += (Reader) =>
            {
                _CMetier = CloneMetier(Reader);
                FindForm().Owner.BeginInvoke((ThreadStart)delegate { if (EvMetierInit != null) { EvMetierInit(this, new TemplateRecord.Block.EventArgData(null)); } });
            };
            readTraitment.Execute(ReadingTraitment);
            return _CMetier;
        }

        protected virtual RepMetier.CMetier CloneMetier(RepGestionSQL.SQLDirectReader LoadingTraitment)
        {
            return null;
        }
        protected virtual RepMetier.CMetier ModificationMetier(RepGestionSQL.SQLDirectReader LoadingTraitment)
        {
            return null;
        }

        public void NewMetier(Traitment.TraitmentCompleteEventHandler AppelFin = null)
        {
            throw new logger.UEG_Exception(16777383, LoadResources.LoadPack.Translate("Aucun événement de création de defini"));
        }

        public void NewMetier(ThreadStart AppelFin = null)
        {
            throw new logger.UEG_Exception(16777383, LoadResources.LoadPack.Translate("Aucun événement de création de defini"));
        }

        /// <summary>
        /// Skipped in design mode. Otherwise the business object saves itself within the writing
        /// job's context and the reference it returns becomes the record reference.
        /// </summary>
        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            if (!Parametre.Params.DesignMode)
            {
                _CMetier.Sauvegarde(new LienSGBDM.ContexteFrontEnd(WritingTraitment), true);
                _Reference = _CMetier.RetourRef();
            }
        }
        #endregion

        #region méthodes privées héritées de vêga
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RecordTModule
            // 
            this.ClientSize = new System.Drawing.Size(301, 149);
            this.Name = "RecordTModules";
            this.vToolTip.SetToolTip(this, "");
            this.ResumeLayout(false);

        }
        #endregion

        #region méthodes privées XXXXX
        /// <summary>
        /// Unlike the base version, a new CMetier from CreationMetier supplies both the delete
        /// instructions and the priority, and add-ons are not consulted. A quarantine value of "0"
        /// maps to TypeQuarantaine.Quarantaine; any other value, such as "1" or "", maps to
        /// TypeQuarantaine.PAS.
        /// </summary>
        protected override void DeletingData(Traitment DeleteTraitment, object[] reference, object[] Quarantaine)
        {
            RepGestionBase.Replication.Instructions instructions = new RepGestionBase.Replication.Instructions();
            var metier = CreationMetier();
            for (int i = 0; i < reference.Length; i++)
            {
                instructions.Add(metier.InstructionDelete(Convert.ToString(reference[i]), Convert.ToString(Quarantaine[i]) == "0" ? RepCommon.TypeQuarantaine.Quarantaine : RepCommon.TypeQuarantaine.PAS))
                    ;
            }
            var reponse = SGBDM.SendToReplicateur(DeleteTraitment, metier.GetRepPriorities(),instructions, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
        }
        #endregion

        #region méthodes publiques héritées de vêga
        /// <summary>
        /// Reports false until the control has a live handle, is not disposed and holds a business
        /// object. PrepareData runs first; a new record then reports IsChanged and an existing one
        /// IsModification. Any failure kills the window and rethrows wrapped.
        /// </summary>
        public override bool ContainHasBeenModified()
        {
            if (IsHandleCreated && !IsDisposed && _CMetier != null)
            {
                PrepareData();
                try
                {
                    return (_CMetier.IsCreation())
                        ? _CMetier.IsChanged()
                        : _CMetier.IsModification();
                }
                catch (Exception ex)
                {
                    GetWindow().Kill();
                    throw new logger.UEG_Exception(ex, 16777261);

                }
            }
            else
                return false;
        }
        /// <summary>
        /// Throws in this class; DeletingData here takes the priority from the business object
        /// instead.
        /// </summary>
        protected override RepCommon.Constantes.RepPriorities GetOpPriority()
        {
            throw new Exception("ne pas utiliser");
        }


        /// <summary>
        /// Always reads false; assignments are ignored.
        /// </summary>
        public bool PanelOnOff
        {
            get { return false; }
            set { }
        }
        #endregion
    }
}
