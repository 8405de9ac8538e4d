using System;
using System.ComponentModel;
using System.Windows.Forms;
using DesignProgress;
using LoadResources;

namespace TemplateRecord
{
    /// <summary>
    /// Fiche d'un enregistrement : ouverte en création (référence vide) ou en modification
    /// (LoadData), elle s'enregistre par le bouton Valider : CheckData, PrepareData,
    /// PrepareSaving (qui peut annuler), puis WritingData sur un fil de travail ; la fenêtre se
    /// ferme ensuite si CloseWindowAfterSave. Fermer une fiche modifiée sans l'enregistrer demande
    /// confirmation.
    /// </summary>
    public class RecordObjectControl : BrowseForm
    {
        /// <summary>Référence de l'enregistrement (null ou vide en création, posée après l'écriture).</summary>
        protected object _Reference;
        private bool _EnCreation;
        private bool _Enregistre;
        protected readonly Button bValider = new Button { DialogResult = DialogResult.None };
        protected readonly Button bAnnuler = new Button { DialogResult = DialogResult.Cancel };

        public RecordObjectControl()
        {
            FlowLayoutPanel barre = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            bValider.Text = LoadPack.Translate("Valider");
            bAnnuler.Text = LoadPack.Translate("Annuler");
            bValider.Click += (s, e) => Enregistrer();
            bAnnuler.Click += (s, e) => Close();
            barre.Controls.Add(bAnnuler);
            barre.Controls.Add(bValider);
            Controls.Add(barre);
            AcceptButton = bValider;
            CancelButton = bAnnuler;
        }

        /// <summary>Vrai : la fiche crée un enregistrement.</summary>
        [Browsable(false)]
        public bool IsInCreation { get { return _EnCreation; } }

        /// <summary>Vrai : la fenêtre se ferme après l'enregistrement (ou quand il n'y a rien à enregistrer).</summary>
        [DefaultValue(true)]
        public bool CloseWindowAfterSave { get; set; } = true;

        public override object GetActiveReference()
        {
            return _Reference;
        }

        public override void LoadData(object Reference, bool Clone = false)
        {
            _Reference = Reference;
            base.LoadData(Reference, Clone);
        }

        public override void EnCreation()
        {
            OnOpeningCreation();
        }

        protected sealed override void DataLoaded(object LoadedData, bool Clone = false)
        {
            if (Clone)
            {
                _Reference = null;
                OnOpeningCreation();
            }
            else
                OnOpeningUpdate();
            DataLoaded(LoadedData);
        }

        /// <summary>Données chargées (modification), sur le fil de l'interface.</summary>
        protected virtual void DataLoaded(object LoadedData)
        {
        }

        protected virtual void OnOpeningCreation()
        {
            _EnCreation = true;
            SetTitle(GetTitleOnCreate());
        }

        protected virtual void OnOpeningUpdate()
        {
            _EnCreation = false;
            SetTitle(GetTitleOnUpdate());
        }

        /// <summary>Table de l'enregistrement (pour relire la référence créée).</summary>
        protected virtual string GetSQLTableName()
        {
            return "";
        }

        protected virtual string GetTitleOnCreate()
        {
            return Text;
        }

        protected virtual string GetTitleOnUpdate()
        {
            return Text;
        }

        /// <summary>Faux : la saisie est refusée (les erreurs sont montrées par la fiche).</summary>
        protected virtual bool CheckData()
        {
            return true;
        }

        /// <summary>Reporte l'écran dans les données de la fiche.</summary>
        protected virtual void PrepareData()
        {
        }

        /// <summary>Données à écrire ; Cancel à vrai arrête l'enregistrement.</summary>
        protected virtual object PrepareSaving(ref bool Cancel)
        {
            return null;
        }

        /// <summary>Écrit Data (fil de travail).</summary>
        protected virtual void WritingData(Traitment WritingTraitment, object Data)
        {
        }

        /// <summary>Vrai : l'écran diffère de l'enregistrement.</summary>
        public override bool ContainHasBeenModified()
        {
            return false;
        }

        /// <summary>Vérifie, prépare et écrit l'enregistrement.</summary>
        public void Enregistrer()
        {
            if (!CheckData())
                return;
            PrepareData();
            bool annule = false;
            object donnees = PrepareSaving(ref annule);
            if (annule)
                return;
            Traitment t = new Traitment(LoadPack.Translate("Enregistrement..."));
            t.TraitmentProc += (Source, Stats) => WritingData(Source, donnees);
            t.TraitmentComplete += (Traitment Source, Exception Erreur, ref bool Traitee) =>
            {
                if (Erreur != null)
                    return;
                _EngOk = true;
                _No_Interne = _Reference;
                if (CloseWindowAfterSave)
                {
                    _Enregistre = true;
                    Close();
                }
                else
                    OnOpeningUpdate();
            };
            t.BeginExecute(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_Enregistre && ContainHasBeenModified()
                && MessageBox.Show(this, LoadPack.Translate("Abandonner les modifications ?"), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
