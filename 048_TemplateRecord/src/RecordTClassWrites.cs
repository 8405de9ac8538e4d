/*
 * Edits a TClassWrites collection and saves it by sending the collection's write instructions to
 * the replicator. CreationTClassWrites creates the collection for a new record and
 * ModificationTClassWrites builds it from an SQL read. PrepareSaving applies the form through
 * Implementation on a clone and turns it into instructions; WritingData sends them and uses the
 * NoReturns answer for the new reference, the post-save hook and the event data. Deletion builds
 * one delete instruction per reference, and ContainHasBeenModified reports whether a fresh clone
 * would produce any instruction.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using DesignProgress;

using LienSGBDM;

using Listes;

using AvForm;

#pragma warning disable 0108

namespace TemplateRecord
{
    public class RecordTClassWrites : RecordObjectControl
    {
        #region Données
        /// <summary>
        /// Working collection; in this class Implementation is applied only to clones of it.
        /// </summary>
        protected GestionBase.ClassWrite.TClassWrites _ClassWrites;
        /// <summary>
        /// Set after a successful send; ContainHasBeenModified then returns false.
        /// </summary>
        protected bool _EnregistrementFait;
        #endregion
        #region événements
        [Description("Evènement généré lorsque une nouvelle donnée enregistré correctement en création ou modification"
            ), Category("Comportement"), Browsable(true)]
        public event EventHandler<EventArgsNoReturns> AfterEnregistrement;

        /// <summary>
        /// Raised at the end of WritingData outside design mode, after the success events; it is
        /// not reached if the send throws.
        /// </summary>
        [Description("Evènement généré lorsque une écriture reusi ou non de l'enregistrement"
            ), Category("Comportement"), Browsable(true)]
        public event EventHandler AfterTentativeEnregistrement;

        [Description("Evènement généré lorsque une nouvelle donnée a été créée correctement sur le réplicateur"
            ), Category("Comportement"), Browsable(true)]
        public event EventHandler<EventArgsNoReturns> AfterCreation;
        #endregion
        #region constructeur par défaut
        public RecordTClassWrites()
        {
            InitializeComponent();
        }
        #endregion
        #region implementation
        /// <summary>
        /// Fills the given clone with the form's values; the base throws, so subclasses must
        /// override it.
        /// </summary>
        protected virtual void Implementation(GestionBase.ClassWrite.TClassWrites TModule)
        {
            throw new logger.UEG_Exception(16777243, "Implementation");
        }
        #endregion
        #region événements surchargeables
        /// <summary>
        /// Cancel is set only for a non-null, empty instruction set: with zero instructions nothing
        /// is sent and the window may close. The instruction set, null or not, is returned as Data.
        /// </summary>
        protected override object PrepareSaving(ref bool Cancel)
        {
            try
            {
                if (_ClassWrites == null)
                    throw new logger.UEG_Exception(16777242);
                var cw = (GestionBase.ClassWrite.TClassWrites)_ClassWrites.Clone();
                Implementation(cw);
                var inst = cw.InstructionWrite();
                // Runs before the emptiness test, so instructions added here count and keep the
                // save going.
                AddInstructions(inst);
                if ((inst != null) && (inst.Count == 0))
                {
                    Cancel = true;
                    if (CloseWindowAfterSave)
                        GetWindow().Close();
                }
                return inst;
            }
            catch (Exception ex)
            {
                Cancel = true;
                GetWindow().Kill();
                throw new logger.UEG_Exception(ex, 16777261);
            }
        }
        protected virtual void AddInstructions(RepGestionBase.Replication.Instructions instructions)
        {
        }
        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            _ClassWrites = CreationTClassWrites();
        }
        protected virtual GestionBase.ClassWrite.TClassWrites CreationTClassWrites()
        {
            throw new logger.UEG_Exception(16777243, "CreationTClassWrites");
        }
        /// <summary>
        /// ModificationTClassWrites builds the collection inside the reader's callback; the method
        /// returns the collection as it stands once Execute returns.
        /// </summary>
        protected override object LoadingData(Traitment ReadingTraitment)
        {
            var readTraitment = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions);
            readTraitment.RawTraitement += new RepGestionSQL.SQLDirectReader.RawTraitementEventHandler(readall_RawTraitement);
            readTraitment.Execute(ReadingTraitment);
            return _ClassWrites;
        }
        private void readall_RawTraitement(RepGestionSQL.SQLDirectReader Reader)
        {
            _ClassWrites = ModificationTClassWrites(Reader);
        }
        protected virtual GestionBase.ClassWrite.TClassWrites ModificationTClassWrites(RepGestionSQL.SQLDirectReader LoadingTraitment)
        {
            throw new logger.UEG_Exception(16777243, "ModificationTClassWrites");
        }
        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            if (!Parametre.Params.DesignMode)
            {
                // Data is the instruction set returned by PrepareSaving.
                var instructions = Data as RepGestionBase.Replication.Instructions;

                if (instructions.Count >= 0)
                {
                    var reponse = SGBDM.SendToReplicateur(WritingTraitment, GetOpPriority(), instructions, No_Magasins);
                    if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                        throw new RepGestionBase.RepException(reponse);

                    // The replicator's answer text in StrErr is parsed as XML into NoReturns, from
                    // which the new internal number is read.
                    var noreturn = TemplateObjet.SerializableXml<RepGestionBase.Replication.NoReturns>.LoadFromXML(reponse.StrErr);
                    if (IsInCreation)
                    {
                        // For a new record, the internal number returned for this control's SQL
                        // table becomes the reference; an empty result keeps the previous
                        // reference.
                        var noi = noreturn.ReturnNo_Interne(GetSQLTableName());
                        if (noi.Length > 0)
                            _Reference = noi;
                    }

                    foreach (object addon in GetWindow().LoadedAddons)
                    {
                        if (addon is PlugIns.Addons.IPluginSupportMessage)
                            (addon as PlugIns.Addons.IPluginSupportMessage).GetPluginParentMessage(WritingTraitment, this, PlugIns.Addons.PluginMessage.AfterRecordSet, _Reference);
                    }
                    _EnregistrementFait = true;
                    // Subclass hook, run before AfterEnregistrement and AfterCreation are raised.
                    LectureApresEnregistrement(WritingTraitment, noreturn);
                    if (AfterEnregistrement != null)
                    {
                        AfterEnregistrement(this, new EventArgsNoReturns(noreturn, WritingTraitment));
                    }
                    if ((IsInCreation) && (AfterCreation != null))
                    {
                        AfterCreation(this, new EventArgsNoReturns(noreturn, WritingTraitment));
                    }
                }
                if (AfterTentativeEnregistrement != null)
                {
                    AfterTentativeEnregistrement(this, EventArgs.Empty);
                }
            }

        }
        protected virtual void LectureApresEnregistrement(Traitment Source, RepGestionBase.Replication.NoReturns NoReturns)
        {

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
        /// One instruction per reference and quarantine pair, read by the same index, sent in one
        /// request at GetOpPriority; an answer other than Ok throws. Add-ons are not consulted.
        /// </summary>
        protected override void DeletingData(Traitment DeleteTraitment, object[] reference, object[] Quarantaine)
        {
            var instructions = new RepGestionBase.Replication.Instructions();
            for (int i = 0; i < reference.Length; i++)
            {
                instructions.Add(InstructionDelete(Convert.ToString(reference[i]), Convert.ToString(Quarantaine[i])));
            }
            var reponse = SGBDM.SendToReplicateur(DeleteTraitment, GetOpPriority(), instructions, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
        }
        /// <summary>
        /// The base throws; subclasses that delete must override it.
        /// </summary>
        protected virtual RepGestionBase.Replication.Instruction InstructionDelete(string reference, string Quarantaine)
        {
            throw new logger.UEG_Exception(16777243, "InstructionDelete");
        }
        #endregion
        #region méthodes publiques héritées de vêga
        /// <summary>
        /// If the clone's InstructionWrite returns 2 instructions the record counts as modified; 0
        /// means unchanged. A failure kills the window and rethrows wrapped.
        /// </summary>
        public override bool ContainHasBeenModified()
        {
            try
            {
                if (_EnregistrementFait)
                    return false;
                if (_ClassWrites == null)
                    return false;
                var cw = (GestionBase.ClassWrite.TClassWrites)_ClassWrites.Clone();
                Implementation(cw);
                return (cw.InstructionWrite().Count != 0);
            }
            catch (Exception ex)
            {
                GetWindow().Kill();
                throw new logger.UEG_Exception(ex, 16777261);
            }
        }
        /// <summary>
        /// Helpers that let subclasses raise the events outside WritingData; handlers then see
        /// WritingTraitment as null.
        /// </summary>
        protected void OnAfterEnregistrement(RepGestionBase.Replication.NoReturns noReturns)
        {
            if (AfterEnregistrement != null)
            {
                AfterEnregistrement(this, new EventArgsNoReturns(noReturns));
            }
        }
        protected void OnAfterCreation(RepGestionBase.Replication.NoReturns noReturns)
        {
            if ((IsInCreation) && (AfterCreation != null))
            {
                AfterCreation(this, new EventArgsNoReturns(noReturns));
            }
        }
        #endregion
    }
}
