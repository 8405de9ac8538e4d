// Utilisé par l'écran de vente NF525 (050) : F5 et le bouton des réservations.
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;
using RepGestionSQL;

namespace GestionVteBis.Reservation
{
    /// <summary>
    /// Réservations, commandes et devis des clients (si_entcdecli) encore ouverts : ceux du type
    /// demandé, ou ceux d'un client. « Importer » rend les pièces cochées (OnSelect,
    /// ChampsDeSelection : leurs numéros) pour les reprendre dans la vente ; « Choisir » ferme sur
    /// la pièce sélectionnée (DialogResult OK : son numéro, son type, son total et son client).
    /// </summary>
    public class ListeReservation : VForm
    {
        /// <summary>
        /// Choisir sets the return type to Selection before closing with OK.
        /// </summary>
        public enum TypeRetour { Selection, ShowMessageFidelite }

        /// <summary>
        /// Filled only by Choisir, with the type and the selected order number; after cancelling or
        /// importing it keeps its defaults (Selection, "").
        /// </summary>
        public class Retour
        {
            public TypeRetour Type = TypeRetour.Selection;
            public string Value = "";
        }

        /// <summary>
        /// Each row is the object[] built in Lecture: number as text, date, type, client name,
        /// total, then the member number as a long. CheckBoxes let Importer take several rows at
        /// once.
        /// </summary>
        private readonly BrowseMem<object[]> _Liste = new BrowseMem<object[]> { Dock = DockStyle.Fill, CheckBoxes = true };
        private readonly string _Code;
        /// <summary>
        /// Null when built for one client; Lecture then sends -1, which switches the type filter
        /// off.
        /// </summary>
        private readonly TypeCdeClient? _Type;
        /// <summary>
        /// "" lists every client; Lecture sends 0 for it, which switches the client filter off.
        /// </summary>
        private readonly string _No_Membre = "";
        /// <summary>
        /// Orders cancelled before this date are left out.
        /// </summary>
        private readonly DateTime _DateVte = DateTime.Today;

        public event EventHandler<BrowseEventDataArgs> OnSelect;
        public readonly Retour Ret = new Retour();
        public TypeCdeClient TypeCommande { get; private set; }
        public string No_Si_EntCdeCli { get; private set; } = "";
        public decimal MontantTotal { get; private set; }
        public string No_MembreRet { get; private set; } = "";

        /// <summary>Pièces du type donné ; Code nomme la liste (« RES » : réservations de la caisse).</summary>
        public ListeReservation(string Code, TypeCdeClient Type) : this()
        {
            _Code = Code;
            _Type = Type;
        }

        /// <summary>Pièces ouvertes du client No_Membre (toutes sans client) à la date de la vente.</summary>
        public ListeReservation(string No_Magasin, string No_Membre, DateTime DateVte) : this()
        {
            _Code = No_Magasin;
            // A null client becomes "", so Lecture never converts null. Any other value must be
            // numeric, or Convert.ToInt64 fails when the list loads.
            _No_Membre = No_Membre ?? "";
            // Dropping the time keeps an order cancelled at 15:00 on the sale day, since its
            // cancellation date is still at or after midnight.
            _DateVte = DateVte.Date;
        }

        private ListeReservation()
        {
            Text = LoadPack.Translate("Réservations et commandes des clients");
            Size = new System.Drawing.Size(680, 400);
            foreach (object[] c in new object[][] { new object[] { "Pièce", 90 }, new object[] { "Date", 90 }, new object[] { "Type", 100 }, new object[] { "Client", 200 }, new object[] { "Total", 90 } })
                _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate((string)c[0]), Width = (int)c[1] });
            // The fifth column, the total, is formatted as money.
            _Liste.Columns[4].FormatChamp = ColumnCasing.MONETAIRE;
            _Liste.AppelLigneParLigne += (Liste, Ligne, Item) =>
            {
                Item.data[0].donnee = Ligne[0];
                // A null order date was read as DateTime.MinValue, so it shows as the first day of
                // year 1.
                Item.data[1].donnee = ((DateTime)Ligne[1]).ToString("d");
                Item.data[2].donnee = TemplateObjet.EnumDescription.ReturnDescription((TypeCdeClient)Ligne[2]);
                Item.data[3].donnee = Ligne[3];
                Item.data[4].donnee = Ligne[4];
                // The sixth cell keeps the whole row, and Importer reads the order number back
                // from it.
                Item.data[5].donnee = Ligne;
            };
            _Liste.DoubleClick += (sender, e) => Choisir();
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            Button Choix = new Button { Text = LoadPack.Translate("&Choisir"), AutoSize = true };
            Button Import = new Button { Text = LoadPack.Translate("&Importer dans la vente"), AutoSize = true };
            Annuler.Click += (sender, e) => Close();
            Choix.Click += (sender, e) => Choisir();
            Import.Click += (sender, e) => Importer();
            Boutons.Controls.AddRange(new Control[] { Annuler, Choix, Import });
            Controls.Add(_Liste);
            Controls.Add(Boutons);
            CancelButton = Annuler;
            // Loading waits for Shown because this constructor runs before the public ones set
            // _Type, _No_Membre and _DateVte. A read started here would use their defaults.
            Shown += (sender, e) => Lecture();
        }

        private void Lecture()
        {
            List<object[]> Lignes = new List<object[]>();
            // Rows are gathered inside the first delegate and handed to the list only in the
            // second one, all at once.
            SGBDM.Action(this, c => c.SQLReader(delegate (SQLDirectReader Reader)
            {
                // Each total is the sum of qty × price incl. tax over the detail lines, plus
                // shipping, minus the discount. For example, 2×10 + 1×5 + 4 shipping − 3 discount
                // gives 26. Quarantined orders are excluded, and an order with no client gets
                // member 0 and an empty name.
                IDbCommand Command = Reader.CreateCommand("SELECT e.no_si_entcdecli, e.date_cde, COALESCE(e.type_cde, 0), COALESCE(e.no_membre, 0), " +
                    "TRIM(COALESCE(m.nom, '') || ' ' || COALESCE(m.prenom, '')), " +
                    "COALESCE((SELECT sum(d.qte * d.pvuttc) FROM si_ligcdecli AS l JOIN si_detcdecli AS d ON (d.no_si_ligcdecli = l.no_si_ligcdecli) WHERE l.no_si_entcdecli = e.no_si_entcdecli), 0) + COALESCE(e.frais_port, 0) - COALESCE(e.remise, 0) " +
                    "FROM si_entcdecli AS e LEFT JOIN membre AS m ON (m.no_membre = e.no_membre) " +
                    "WHERE COALESCE(e.quarantaine, 0) = 0 AND (e.date_annulation IS NULL OR e.date_annulation >= @date) " +
                    "AND (@type < 0 OR e.type_cde = @type) AND (@membre = 0 OR e.no_membre = @membre) ORDER BY e.date_cde DESC");
                // The parameters are bound by name. Type -1 and member 0 are the "no filter"
                // values tested in the WHERE clause.
                foreach (KeyValuePair<string, object> v in new Dictionary<string, object> { { "date", _DateVte }, { "type", _Type == null ? -1 : (int)_Type.Value }, { "membre", _No_Membre == "" ? 0L : Convert.ToInt64(_No_Membre) } })
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = v.Key;
                    P.Value = v.Value;
                    Command.Parameters.Add(P);
                }
                using (IDataReader R = Command.ExecuteReader())
                    while (R.Read())
                        Lignes.Add(new object[] { R.GetInt64(0).ToString(), R.IsDBNull(1) ? DateTime.MinValue : R.GetDateTime(1), (TypeCdeClient)R.GetInt32(2), R.GetString(4), R.GetDecimal(5), R.GetInt64(3) });
            }), t => _Liste.Liste = Lignes);
        }

        private void Choisir()
        {
            // With no valid selection the dialog simply stays open.
            if (!_Liste.SelectValide()) return;
            object[] Ligne = (object[])_Liste.ChampDeReference;
            No_Si_EntCdeCli = (string)Ligne[0];
            TypeCommande = (TypeCdeClient)Ligne[2];
            MontantTotal = (decimal)Ligne[4];
            // Member 0 means the order has no client, so the caller gets "".
            No_MembreRet = (long)Ligne[5] == 0 ? "" : Ligne[5].ToString();
            Ret.Type = TypeRetour.Selection;
            Ret.Value = No_Si_EntCdeCli;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Importer()
        {
            List<object> Numeros = new List<object>();
            foreach (BListViewItem Item in _Liste.Items)
                if (Item.Checked) Numeros.Add(((object[])Item.data[5].donnee)[0]);
            // With no box ticked, the highlighted row is imported instead.
            if (Numeros.Count == 0 && _Liste.SelectValide()) Numeros.Add(((object[])_Liste.ChampDeReference)[0]);
            // Nothing is raised and the window stays open if no row was ticked or highlighted.
            if (Numeros.Count == 0) return;
            // The caller learns of the import only through OnSelect, because DialogResult is never
            // set to OK on this path.
            if (OnSelect != null) OnSelect(this, new BrowseEventDataArgs(null) { ChampsDeSelection = Numeros.ToArray() });
            Close();
        }
    }
}
