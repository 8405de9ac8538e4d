/*
 * Edits one TClassWrite held in memory inside a shared TClassWrites collection rather than sending
 * it to the replicator. PrepareSaving applies the form's values to a clone and cancels the save
 * when the clone yields no create instruction. WritingData then adds that clone to the collection
 * for a new record, or applies Implementation directly to _ClassWrite for an existing one,
 * notifies add-ons and raises the save events. Deletion removes the referenced objects from the
 * collection, and ContainHasBeenModified repeats the clone-and-implement test without touching the
 * original.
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
    public class RecordMemTClassWrite : RecordObjectControl
    {
        #region Données
        /// <summary>
        /// The object being edited; null until OnOpeningCreation or LoadingData sets it.
        /// </summary>
        protected GestionBase.ClassWrite.TClassWrite _ClassWrite;
        /// <summary>
        /// Collection that receives new objects and loses deleted ones; each access in this class
        /// is made under a lock on it. It is not assigned in this class.
        /// </summary>
        protected GestionBase.ClassWrite.TClassWrites _ClassWrites;
        /// <summary>
        /// Set after a write; from then on ContainHasBeenModified reports false.
        /// </summary>
        protected bool _EnregistrementFait;
        #endregion
        #region implementation
        /// <summary>
        /// Copies the form's values into the given object: clones for the checks, and _ClassWrite
        /// itself when an existing record is saved.
        /// </summary>
        protected virtual void Implementation(GestionBase.ClassWrite.TClassWrite TModule)
        {
            throw new logger.UEG_Exception(16777243, "Implementation");
        }
        #endregion
        #region événements
        [Description("Evènement généré lorsque une nouvelle donnée enregistré correctement en création ou modification"
                    ), Category("Comportement"), Browsable(true)]
        public event EventHandler AfterEnregistrement;

        [Description("Evènement généré lorsque une nouvelle donnée a été créée correctement sur le réplicateur"
            ), Category("Comportement"), Browsable(true)]
        public event EventHandler AfterCreation;
        #endregion
        #region événements surchargeables
        /// <summary>
        /// Working on a clone keeps _ClassWrite untouched until WritingData; the returned clone
        /// becomes the Data argument of WritingData.
        /// </summary>
        protected override object PrepareSaving(ref bool Cancel)
        {
            try
            {
                if (_ClassWrite == null)
                    throw new logger.UEG_Exception(16777242);
                var cw = (GestionBase.ClassWrite.TClassWrite)_ClassWrite.Clone();
                Implementation(cw);
                if (!cw.IsCreateInstruction())
                {
                    Cancel = true;
                    if (CloseWindowAfterSave)
                        GetWindow().Close();
                }
                return cw;
            }
            catch (Exception ex)
            {
                Cancel = true;
                GetWindow().Kill();
                throw new logger.UEG_Exception(ex, 16777261);

            }
        }
        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            _ClassWrite = CreationTClassWrite();
        }
        protected virtual GestionBase.ClassWrite.TClassWrite CreationTClassWrite()
        {
            throw new logger.UEG_Exception(16777243, "CreationTClassWrite");
        }
        protected override object LoadingData(Traitment ReadingTraitment)
        {
            _ClassWrite = ModificationTClassWrite(ReadingTraitment);
            return _ClassWrite;
        }
        protected virtual GestionBase.ClassWrite.TClassWrite ModificationTClassWrite(Traitment LoadingTraitment)
        {
            throw new logger.UEG_Exception(16777243, "ModificationTClassWrite");
        }
        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            if (!Parametre.Params.DesignMode)
            {
                lock (_ClassWrites)
                {
                    // A new record stores the prepared clone in the collection and uses that
                    // object itself as the reference.
                    if (IsInCreation)
                    {
                        _ClassWrites.AddClassWrite((GestionBase.ClassWrite.TClassWrite)Data);
                        _Reference = (GestionBase.ClassWrite.TClassWrite)Data;
                    }
                    else
                    {
                        // For an existing record the clone from PrepareSaving is not used; the
                        // values are applied directly to _ClassWrite.
                        try
                        {
                            Implementation(_ClassWrite);
                        }
                        catch (Exception ex)
                        {
                            throw new logger.UEG_Exception(ex, 16777261);
                        }
                    }
                }

                // Add-ons receive AfterRecordSet with the reference once the lock has been
                // released.
                foreach (object addon in GetWindow().LoadedAddons)
                {
                    if (addon is PlugIns.Addons.IPluginSupportMessage)
                        (addon as PlugIns.Addons.IPluginSupportMessage).GetPluginParentMessage(WritingTraitment, this, PlugIns.Addons.PluginMessage.AfterRecordSet, _Reference);
                }
                _EnregistrementFait = true;
                if (AfterEnregistrement != null)
                {
                    AfterEnregistrement(this, EventArgs.Empty);
                }
                if ((IsInCreation) && (AfterCreation != null))
                {
                    AfterCreation(this, EventArgs.Empty);
                }
            }

        }
        #endregion
        #region constructeur par défaut
        public RecordMemTClassWrite()
        {
            InitializeComponent();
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
        /// Each reference must be a TClassWrite that the collection can remove; Quarantaine is not
        /// used.
        /// </summary>
        protected override void DeletingData(Traitment DeleteTraitment, object[] reference, object[] Quarantaine)
        {
            lock (_ClassWrites)
            {
                for (int i = 0; i < reference.Length; i++)
                {
                    _ClassWrites.RemoveClassWrite((GestionBase.ClassWrite.TClassWrite)reference[i]);
                }
            }
        }
        #endregion

        #region méthodes publiques héritées de vêga

        /// <summary>
        /// A new object (No_Interne "") whose clone reports no modification gives false; an object
        /// with a non-empty No_Interne gives true whenever Implementation succeeds, until
        /// _EnregistrementFait is set. A failure kills the window and rethrows wrapped.
        /// </summary>
        public override bool ContainHasBeenModified()
        {
            try
            {
                if (_EnregistrementFait)
                    return false;
                if (_ClassWrite == null)
                    return false;
                var cw = (GestionBase.ClassWrite.TClassWrite)_ClassWrite.Clone();
                Implementation(cw);
                if ((_ClassWrite.No_Interne == "") && (!cw.IsGetModif()))
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                GetWindow().Kill();
                throw new logger.UEG_Exception(ex, 16777261);
            }
        }
        /// <summary>
        /// Lets subclasses raise the events outside WritingData; OnAfterCreation fires only in
        /// creation mode.
        /// </summary>
        protected void OnAfterEnregistrement()
        {
            if (AfterEnregistrement != null)
            {
                AfterEnregistrement(this, EventArgs.Empty);
            }
        }
        protected void OnAfterCreation()
        {
            if ((IsInCreation) && (AfterCreation != null))
            {
                AfterCreation(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
