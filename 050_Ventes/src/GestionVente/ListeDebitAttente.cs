/*
 * Lists the waiting debits of one sale day, read straight from the database, and can limit them to
 * one seller. The caller sets No_EntVte and may call SetVendeur before the form loads, because the
 * query is built on Load. Valider or a double-click stores the chosen ligvte number in No_LigVte
 * and closes with OK; cancelling leaves it empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Débits en attente de la journée de vente (No_EntVte), ceux d'un vendeur si SetVendeur l'a
    /// donné : le débit choisi (double-clic ou Valider) est rendu dans No_LigVte (vide : aucun).
    /// </summary>
    public class ListeDebitAttente : VForm
    {
        private readonly ListView _Liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        /// <summary>
        /// Null until SetVendeur is called; once set, the query adds a seller filter.
        /// </summary>
        private long? _No_Vendeur;

        public string No_EntVte = "";
        public string No_LigVte { get; private set; } = "";

        public ListeDebitAttente()
        {
            Text = LoadPack.Translate("Débits en attente");
            Size = new Size(560, 360);
            StartPosition = FormStartPosition.CenterParent;
            foreach (string Colonne in new[] { "Débit", "Vendeur", "Total", "Libellé" })
                _Liste.Columns.Add(LoadPack.Translate(Colonne), 120);
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("Valider") };
            Valider.Click += (sender, e) => Choisir();
            Boutons.Controls.Add(Annuler);
            Boutons.Controls.Add(Valider);
            Controls.Add(_Liste);
            Controls.Add(Boutons);
            CancelButton = Annuler;
            _Liste.DoubleClick += (sender, e) => Choisir();
            Load += (sender, e) => Remplir();
        }

        /// <summary>Seuls les débits en attente du vendeur No_Vendeur sont montrés.</summary>
        public void SetVendeur(long No_Vendeur)
        {
            _No_Vendeur = No_Vendeur;
        }

        private void Remplir()
        {
            // The total sums pvt over the detail lines not in quarantine, 0 when there are none;
            // the waiting flag is tested as one bit of flag, and cancelled lines are left out.
            // Single quotes in No_EntVte are doubled so the value stays one SQL string literal,
            // and null counts as empty.
            string Requete = "SELECT l.no_ligvte, l.n_debit, COALESCE(v.nom, '') || ' ' || COALESCE(v.prenom, ''), (SELECT COALESCE(sum(d.pvt), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND COALESCE(d.quarantaine, 0) = 0), COALESCE(l.libelle, '')" +
                " FROM ligvte AS l LEFT JOIN vendeur AS v USING(no_vendeur) WHERE l.no_entvte = '" + (No_EntVte ?? "").Replace("'", "''") + "'" +
                " AND COALESCE(l.flag, 0) & " + (int)GestionBase.ClassWrite.TLigVte.Flag.DebitEnAttente + " <> 0 AND NOT COALESCE(l.annulation, false)" +
                (_No_Vendeur.HasValue ? " AND l.no_vendeur = " + _No_Vendeur.Value : "") + " ORDER BY l.n_debit";
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions, Requete);
            // Rows are added inside the result callback, so the handler must be attached before
            // Execute.
            Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
            {
                while (Result.DataReader.Read())
                {
                    // The debit number shows as its low 14 bits, a dash and the remaining high
                    // bits on six digits: 49157 (3 × 16384 + 5) shows as 5-000003, and a null
                    // number as 0-000000.
                    long NDebit = Result.DataReader.IsDBNull(1) ? 0 : Convert.ToInt64(Result.DataReader.GetValue(1));
                    ListViewItem Ligne = new ListViewItem(new[] {
                        string.Format("{0}-{1:000000}", NDebit & 0x3FFF, NDebit >> 14),
                        Convert.ToString(Result.DataReader.GetValue(2)).Trim(),
                        Convert.ToDecimal(Result.DataReader.GetValue(3)).ToString("n2"),
                        Convert.ToString(Result.DataReader.GetValue(4)) });
                    // Tag keeps the ligvte key as text, and Choisir hands it back unchanged.
                    Ligne.Tag = Convert.ToString(Result.DataReader.GetValue(0));
                    _Liste.Items.Add(Ligne);
                }
            };
            Reader.Execute();
            // The first debit is preselected once the rows are loaded.
            if (_Liste.Items.Count > 0) _Liste.Items[0].Selected = true;
        }

        private void Choisir()
        {
            if (_Liste.SelectedItems.Count == 0) return;
            No_LigVte = (string)_Liste.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
