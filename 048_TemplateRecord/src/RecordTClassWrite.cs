/*
 * Keeps a TClassWrite object for one record and saves it through the replicator. A subclass builds
 * a new object on creation or loads one during a SQLDirectReader pass. On save the screen is
 * applied to a clone, and the clone's InstructionWrite list is sent; an empty list cancels the
 * save. After a successful write, a creation takes its new reference from the NoReturns XML in the
 * answer, then AfterEnregistrement and, for a creation, AfterCreation fire.
 */
using System;
using DesignProgress;
using LienSGBDM;

namespace TemplateRecord
{
    /// <summary>
    /// Fiche d'un enregistrement TClassWrite écrit par le réplicateur : créé par
    /// CreationTClassWrite, lu par ModificationTClassWrite, l'écran y est reporté par
    /// Implementation (sur une copie) ; la référence d'un enregistrement créé est relue dans la
    /// réponse du réplicateur.
    /// </summary>
    public class RecordTClassWrite : RecordObjectControl
    {
        /// <summary>
        /// Baseline object as created or loaded; saves and change checks work on clones, so it
        /// keeps this state.
        /// </summary>
        protected GestionBase.ClassWrite.TClassWrite _ClassWrite;
        /// <summary>
        /// Set after a successful write; from then on ContainHasBeenModified reports no change.
        /// </summary>
        protected bool _EnregistrementFait;

        /// <summary>
        /// Raised after each successful write, with the replicator's returned numbers and the
        /// writing treatment.
        /// </summary>
        public event EventHandler<EventArgsNoReturns> AfterEnregistrement;
        /// <summary>
        /// Raised only for a creation, after AfterEnregistrement.
        /// </summary>
        public event EventHandler<EventArgsNoReturns> AfterCreation;

        /// <summary>
        /// Each hook below throws error 16777243 naming itself unless a subclass overrides it; this
        /// one must copy the screen fields onto the object it receives.
        /// </summary>
        protected virtual void Implementation(GestionBase.ClassWrite.TClassWrite TModule)
        {
            throw new logger.UEG_Exception(16777243, "Implementation");
        }

        protected virtual GestionBase.ClassWrite.TClassWrite CreationTClassWrite()
        {
            throw new logger.UEG_Exception(16777243, "CreationTClassWrite");
        }

        /// <summary>
        /// Called inside the reader's raw pass, so the subclass reads through the open reader it is
        /// given.
        /// </summary>
        protected virtual GestionBase.ClassWrite.TClassWrite ModificationTClassWrite(RepGestionSQL.SQLDirectReader LoadingTraitment)
        {
            throw new logger.UEG_Exception(16777243, "ModificationTClassWrite");
        }

        /// <summary>
        /// Builds one delete instruction for a reference and its matching quarantine value.
        /// </summary>
        protected virtual RepGestionBase.Replication.Instruction InstructionDelete(string reference, string Quarantaine)
        {
            throw new logger.UEG_Exception(16777243, "InstructionDelete");
        }

        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            // Replacing the object resets the baseline, so change detection starts from the fresh
            // record.
            _ClassWrite = CreationTClassWrite();
        }

        protected override object LoadingData(Traitment ReadingTraitment)
        {
            var reader = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions);
            // The assignment runs inside the raw pass started by Execute, so _ClassWrite is set
            // only once Execute has called it.
            reader.RawTraitement += Reader => _ClassWrite = ModificationTClassWrite(Reader);
            reader.Execute(ReadingTraitment);
            return _ClassWrite;
        }

        /// <summary>Instructions de l'écran reporté sur une copie ; sans instruction, rien n'est enregistré.</summary>
        protected override object PrepareSaving(ref bool Cancel)
        {
            try
            {
                // With neither a created nor a loaded object there is nothing to apply the screen
                // to.
                if (_ClassWrite == null)
                    throw new logger.UEG_Exception(16777242);
                // A clone keeps the baseline intact if the save is cancelled or fails.
                var cw = (GestionBase.ClassWrite.TClassWrite)_ClassWrite.Clone();
                Implementation(cw);
                var inst = cw.InstructionWrite();
                // An empty list means nothing changed, so the save is cancelled; a null list is
                // returned without cancelling.
                if (inst != null && inst.Count == 0)
                {
                    Cancel = true;
                    if (CloseWindowAfterSave)
                        GetWindow().Close();
                }
                return inst;
            }
            catch (Exception ex)
            {
                // Any failure here, including the missing object, cancels the save and kills the
                // window before rethrowing as error 16777261.
                Cancel = true;
                GetWindow().Kill();
                throw new logger.UEG_Exception(ex, 16777261);
            }
        }

        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            // In design mode nothing is sent and no event fires.
            if (Parametre.Params.DesignMode)
                return;
            var reponse = SGBDM.SendToReplicateur(WritingTraitment, GetOpPriority(), (RepGestionBase.Replication.Instructions)Data, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
            // StrErr carries the NoReturns XML; it is parsed on every save because both events
            // receive it.
            var noreturn = TemplateObjet.SerializableXml<RepGestionBase.Replication.NoReturns>.LoadFromXML(reponse.StrErr);
            if (IsInCreation)
            {
                // An empty number leaves the reference unchanged.
                var noi = noreturn.ReturnNo_Interne(GetSQLTableName());
                if (noi.Length > 0)
                    _Reference = noi;
            }
            _EnregistrementFait = true;
            if (AfterEnregistrement != null)
                AfterEnregistrement(this, new EventArgsNoReturns(noreturn, WritingTraitment));
            if (IsInCreation && AfterCreation != null)
                AfterCreation(this, new EventArgsNoReturns(noreturn, WritingTraitment));
        }

        protected override void DeletingData(Traitment DeleteTraitment, object[] reference, object[] Quarantaine)
        {
            var instructions = new RepGestionBase.Replication.Instructions();
            // Quarantaine is read at the same index as reference, so it needs at least as many
            // items; all deletions go in one send.
            for (int i = 0; i < reference.Length; i++)
                instructions.Add(InstructionDelete(Convert.ToString(reference[i]), Convert.ToString(Quarantaine[i])));
            var reponse = SGBDM.SendToReplicateur(DeleteTraitment, GetOpPriority(), instructions, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
        }

        public override bool ContainHasBeenModified()
        {
            // After a save, or with no object, nothing counts as modified.
            if (_EnregistrementFait || _ClassWrite == null)
                return false;
            var cw = (GestionBase.ClassWrite.TClassWrite)_ClassWrite.Clone();
            Implementation(cw);
            return cw.InstructionWrite().Count != 0;
        }
    }
}
