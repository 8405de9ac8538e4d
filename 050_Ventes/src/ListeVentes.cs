/*
 * Lists the store's sale days and opens the sale screen on one, or creates a new day first.
 * ListeVentes fills a browse list from entvte joined to magasin. Modifying a row reads that day in
 * a background Traitment and runs OVentes on it, unless the day is closed or its end of day is
 * done. Creating opens ModifVente, which prefills from the replicator token and sends the new day
 * to the replicator. Once the form is saved and closed, it runs OVentes on the returned day number
 * for its owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using Browse;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;
using RepGestionBase.Replication;
using TemplateRecord;

namespace Ventes
{
    /// <summary>
    /// Journées de vente (entvte) du magasin, les plus récentes d'abord. Créer ouvre la fiche d'une
    /// nouvelle journée (ModifVente) ; Modifier ouvre l'écran de vente sur la journée choisie, sauf si
    /// elle est clôturée. La liste est relue au retour de l'écran de vente.
    /// </summary>
    public class ListeVentes : VForm
    {
        /// <summary>
        /// Its creation and modification events drive this form.
        /// </summary>
        private readonly ListeAvecBouton _Liste = new ListeAvecBouton { Dock = DockStyle.Fill };

        public ListeVentes()
        {
            Text = LoadPack.Translate("Liste des journées de vente");
            Size = new Size(760, 480);
            // The LEFT JOIN keeps days with no matching store row, whose store code then shows
            // empty. Quarantined days are hidden, and a null quarantaine counts as 0.
            _Liste.SqlAddTable = "entvte AS e LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin)";
            _Liste.SqlAddWhere = "COALESCE(e.quarantaine, 0) = 0";
            // The day number is each row's reference, returned as e.Reference on modification.
            _Liste.SqlChampDeReference = "e.no_entvte";
            Colonne("Date", "e.date_vte", 90);
            Colonne("Magasin", "m.code_magasin", 70);
            Colonne("Caisse", "e.caisse", 60);
            Colonne("Libellé", "COALESCE(e.libelle, '')", 220);
            Colonne("Clôturée", "CASE WHEN e.cloture THEN 'Oui' ELSE '' END", 70);
            Colonne("Fin de journée", "CASE WHEN e.findejournee THEN 'Oui' ELSE '' END", 90);
            // ModifVente receives the list so that the sale screen it opens can refresh it, then
            // loads empty in creation mode.
            _Liste.EventCreation += (sender, e) =>
            {
                ModifVente Fiche = new ModifVente { Liste = _Liste };
                Fiche.CreateRecordWindow(this);
                Fiche.LoadData("", false);
            };
            // Modifying a row opens the sale screen on that row's day number.
            _Liste.EventModification += (sender, e) => Vendre(Convert.ToString(e.Reference));
            Controls.Add(_Liste);
            // The list is queried once the form is shown, not in the constructor.
            Shown += (sender, e) => _Liste.GeneListe();
        }

        private void Colonne(string Titre, string Champ, int Largeur)
        {
            _Liste.Columns.Add(new BrowseColumnHeader { Text = LoadPack.Translate(Titre), ChampSQL = Champ, Width = Largeur });
        }

        /// <summary>Écran de vente sur la journée No_EntVte, si elle n'est pas clôturée.</summary>
        private void Vendre(string No_EntVte)
        {
            // Captured locals: the reader lambda sets them and the completion handler reads them.
            // The defaults stay in place when no row is found.
            DateTime Date = DateTime.MinValue;
            int Code_Magasin = 0, Caisse = 0;
            string No_Magasin = "";
            bool Cloture = false, FinDeJournee = false;
            Traitment Lecture = new Traitment();
            Lecture.TraitmentProc += (Source, Stats) =>
            {
                RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions,
                    "SELECT e.date_vte, m.code_magasin, e.caisse, e.no_magasin, COALESCE(e.cloture, false), COALESCE(e.findejournee, false) FROM entvte AS e LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) WHERE e.no_entvte = '" + No_EntVte.Replace("'", "''") + "'");
                Reader.DatasTraitment += (RepGestionSQL.SQLDirectReader r, RepGestionSQL.SQLReaderResult Result) =>
                {
                    // With no row nothing is set, and the handler below opens the sale screen with
                    // the defaults: date MinValue, not closed.
                    if (!Result.DataReader.Read()) return;
                    Date = Result.DataReader.GetDateTime(0);
                    // A missing store row from the left join reads as code 0.
                    Code_Magasin = Result.DataReader.IsDBNull(1) ? 0 : Convert.ToInt32(Result.DataReader.GetValue(1));
                    Caisse = Convert.ToInt32(Result.DataReader.GetValue(2));
                    No_Magasin = Convert.ToString(Result.DataReader.GetValue(3));
                    Cloture = Result.DataReader.GetBoolean(4);
                    FinDeJournee = Result.DataReader.GetBoolean(5);
                };
                Reader.Execute(Source);
            };
            Lecture.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                // The sale screen opens only if reading raised no error and the day is neither
                // closed nor ended. Otherwise VerificationCloture has already warned the user.
                if (Error == null && !VerificationCloture(Cloture, FinDeJournee, this))
                    new OVentes().Run(No_EntVte, this, Date, Code_Magasin, No_Magasin, Caisse, _Liste);
            };
            Lecture.BeginExecute(this);
        }

        /// <summary>Vrai (et l'utilisateur averti) quand la journée est clôturée ou sa fin de journée faite : on n'y vend plus.</summary>
        public static bool VerificationCloture(bool Cloture, bool FinDeJournee, Form Owner)
        {
            // A day both closed and ended shows the closed message.
            if (!Cloture && !FinDeJournee)
                return false;
            MessageBox.Show(Owner, LoadPack.Translate(Cloture ? "Cette journée de vente est clôturée." : "La fin de journée de cette journée de vente est faite."),
                LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return true;
        }
    }

    /// <summary>
    /// Fiche d'une nouvelle journée de vente : date, caisse et magasin du poste, libellé et fond de
    /// caisse. Validée, la journée est écrite par le réplicateur (entvte, gestioncaisse) puis l'écran
    /// de vente s'ouvre dessus.
    /// </summary>
    public class ModifVente : RecordObjectControl
    {
        private readonly DateTimePicker _Date = new DateTimePicker { Format = DateTimePickerFormat.Short };
        private readonly NumericUpDown _Caisse = new NumericUpDown { Maximum = 9999 };
        private readonly TextBox _Libelle = new TextBox { Width = 240 };
        /// <summary>
        /// Amounts go up to 1,000,000 with two decimals. Zero means no opening float is sent.
        /// </summary>
        private readonly NumericUpDown _FondCaisse = new NumericUpDown { Maximum = 1000000, DecimalPlaces = 2 };
        /// <summary>
        /// The store number, currency and store code are filled in OnOpeningCreation. They are used
        /// when saving and when opening the sale screen.
        /// </summary>
        private string _No_Magasin = "";
        private string _No_Monnaies = "";
        private int _Code_Magasin;

        /// <summary>Liste relue au retour de l'écran de vente (null : aucune).</summary>
        public ListeAvecBouton Liste;

        public ModifVente()
        {
            Text = LoadPack.Translate("Nouvelle journée de vente");
            TableLayoutPanel Grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
            Grille.Controls.Add(new Label { Text = LoadPack.Translate("Date"), AutoSize = true }); Grille.Controls.Add(_Date);
            Grille.Controls.Add(new Label { Text = LoadPack.Translate("Caisse"), AutoSize = true }); Grille.Controls.Add(_Caisse);
            Grille.Controls.Add(new Label { Text = LoadPack.Translate("Libellé"), AutoSize = true }); Grille.Controls.Add(_Libelle);
            Grille.Controls.Add(new Label { Text = LoadPack.Translate("Fond de caisse"), AutoSize = true }); Grille.Controls.Add(_FondCaisse);
            Controls.Add(Grille);
            Grille.BringToFront();
        }

        protected override string GetSQLTableName()
        {
            return "entvte";
        }

        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            _Date.Value = DateTime.Today;
            // The register and store default to the replicator's current token.
            _Caisse.Value = SGBDM.Replicateur.CurrentToken.CodeCaisse;
            _No_Magasin = SGBDM.Replicateur.CurrentToken.NoMagasin;
            RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions,
                "SELECT COALESCE(code_magasin, 0), COALESCE(no_monnaies::text, '') FROM magasin WHERE no_magasin = '" + (_No_Magasin ?? "").Replace("'", "''") + "'");
            Reader.DatasTraitment += (RepGestionSQL.SQLDirectReader r, RepGestionSQL.SQLReaderResult Result) =>
            {
                if (!Result.DataReader.Read()) return;
                _Code_Magasin = Convert.ToInt32(Result.DataReader.GetValue(0));
                _No_Monnaies = Convert.ToString(Result.DataReader.GetValue(1));
            };
            Reader.Execute();
        }

        protected override object PrepareSaving(ref bool Cancel)
        {
            List<GestionBase.ChampsFondCaisse> Fonds = new List<GestionBase.ChampsFondCaisse>();
            // An opening float of 0 sends an empty list, so the day is created without one.
            if (_FondCaisse.Value != 0)
                Fonds.Add(new GestionBase.ChampsFondCaisse { No_Monnaies = _No_Monnaies, FondCaisse = _FondCaisse.Value });
            // A single instruction creates the day. .Date drops any time from the picker, so a
            // time of 14:30 is cut to midnight.
            return new Instructions { GestionBase.Add.EntVte(_Date.Value.Date, _No_Magasin, (int)_Caisse.Value, _Libelle.Text, Fonds) };
        }

        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            RepClient.RepMessage Reponse = SGBDM.SendToReplicateur(WritingTraitment, RepCommon.Constantes.RepPriorities.HighPriority, (Instructions)Data, _No_Magasin);
            // Any answer code other than 250 throws RepException with the reply, so the save fails
            // and _Reference is not set.
            if ((int)Reponse.AnswerCode != 250)
                throw new RepGestionBase.RepException(Reponse);
            // On success StrErr holds the XML of the new internal numbers. The entvte number
            // becomes the record reference that OnClosed opens.
            NoReturns Retours = TemplateObjet.SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr);
            _Reference = Retours.ReturnNo_Interne("entvte");
        }

        /// <summary>La journée écrite, la fiche se ferme validée (OK) et l'écran de vente s'ouvre dessus, pour le propriétaire de la fiche.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A validated record closes with OK.
            if (GetIfRecordValidated())
                DialogResult = DialogResult.OK;
            base.OnFormClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Owner is kept before base.OnClosed runs and becomes the sale screen's owner.
            Form Proprietaire = Owner;
            base.OnClosed(e);
            string No_EntVte = Convert.ToString(_Reference);
            // The sale screen opens only after a validated save that returned a day number. Liste
            // may be null.
            if (GetIfRecordValidated() && No_EntVte != "")
                new OVentes().Run(No_EntVte, Proprietaire, _Date.Value.Date, _Code_Magasin, _No_Magasin, (int)_Caisse.Value, Liste);
        }
    }
}
