/*
 * Gathers the paused debits of one sale day into a single list: first those held in memory by
 * MetierJourneeVente, then, when no seller filter is set, those stored as waiting in the database.
 * Each entry carries either the in-memory MetierDebit or a ligvte number, never both. Choisir
 * copies both fields to the public properties, so the caller can tell whether to resume the object
 * or reload the record. SetVendeur must come before the form loads, because OnLoad reads the
 * filter. Closing without a valid selection leaves both properties null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using AvForm;
using evroBex;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;
using RepGestionSQL;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Débits en attente de la journée de vente : ceux mis en pause sur ce poste (en mémoire, ceux
    /// d'un vendeur après SetVendeur) puis ceux enregistrés en attente (ligvte.flag bit 1). À la
    /// fermeture, MetierDebit (débit en mémoire) ou No_LigVte (débit à relire) désigne le choix ;
    /// les deux restent nuls sans choix.
    /// </summary>
    public class ListeDebitAttenteNF525 : VForm
    {
        /// <summary>
        /// One row of the list; memory entries fill MetierDebit and database entries fill
        /// No_LigVte.
        /// </summary>
        private class DebitAttente
        {
            public long NDebit;
            public string Caissier;
            public decimal Total;
            public string Libelle;
            public MetierDebit MetierDebit;
            public long? No_LigVte;
        }

        private readonly MetierJourneeVente _MetierJourneeVente;
        private readonly BrowseMem<DebitAttente> _Liste = new BrowseMem<DebitAttente> { Dock = DockStyle.Fill };
        /// <summary>
        /// Null means all sellers, and only then is the database part of the load run.
        /// </summary>
        private long? _No_Vendeur;

        public MetierDebit MetierDebit { get; private set; }
        public long? No_LigVte { get; private set; }

        public ListeDebitAttenteNF525(MetierJourneeVente MetierJourneeVente)
        {
            _MetierJourneeVente = MetierJourneeVente;
            Text = LoadPack.Translate("Débits en attente");
            Size = new System.Drawing.Size(560, 340);
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Débit"), Width = 90, FormatChamp = ColumnCasing.Entier });
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Caissier"), Width = 150 });
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Total"), Width = 90, FormatChamp = ColumnCasing.MONETAIRE, TextAlign = HorizontalAlignment.Right });
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Libellé"), Width = 200 });
            _Liste.AppelLigneParLigne += (Liste, Debit, Ligne) =>
            {
                Ligne.data[0].donnee = Debit.NDebit;
                Ligne.data[1].donnee = Debit.Caissier;
                Ligne.data[2].donnee = Debit.Total;
                Ligne.data[3].donnee = Debit.Libelle;
                // The fifth cell carries the entry itself, beyond the four titled columns.
                Ligne.data[4].donnee = Debit;
            };
            _Liste.DoubleClick += (sender, e) => Choisir();

            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            Button Choix = new Button { Text = LoadPack.Translate("&Reprendre") };
            // Annuler closes through this handler as well as through its DialogResult.
            Annuler.Click += (sender, e) => Close();
            Choix.Click += (sender, e) => Choisir();
            Boutons.Controls.AddRange(new Control[] { Annuler, Choix });
            Controls.Add(_Liste);
            Controls.Add(Boutons);
            AcceptButton = Choix;
            CancelButton = Annuler;
            FocusControl = _Liste;
        }

        /// <summary>Ne propose que les débits mis en pause par ce vendeur.</summary>
        public void SetVendeur(long? No_Vendeur)
        {
            _No_Vendeur = No_Vendeur;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            List<DebitAttente> Debits = new List<DebitAttente>();
            // Paused debits in memory come first, already limited to the seller when one is set.
            foreach (MetierDebit Debit in _MetierJourneeVente.GetDebitsPause(_No_Vendeur))
            {
                MetierDebit.Vendeur Caissier = Debit.GetCaissier();
                // The caissier is blank when the debit has none; the total is the debit's detail
                // total.
                Debits.Add(new DebitAttente { NDebit = Debit.GetLigVteNDebit(), Caissier = Caissier == null ? "" : (Caissier.Nom + " " + Caissier.Prenom).Trim(),
                    Total = Debit.GetTotalDetail(), Libelle = Debit.GetLigVteLibelle(), MetierDebit = Debit });
            }
            // With a seller filter the database is not read at all, so only memory debits appear;
            // otherwise the list is assigned in the completion callback of SGBDM.Action, after the
            // query has added its rows.
            if (_No_Vendeur == null)
                SGBDM.Action(this, c => c.SQLReader(delegate (SQLDirectReader Reader)
                {
                    // Waiting records have bit 1 of flag set and are not cancelled; the total sums
                    // pvt over the non-quarantined details, 0 when there are none.
                    IDbCommand Command = Reader.CreateCommand("SELECT l.no_ligvte, l.n_debit, COALESCE(v.nom, '') || ' ' || COALESCE(v.prenom, ''), (SELECT COALESCE(sum(d.pvt), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND COALESCE(d.quarantaine, 0) = 0), COALESCE(l.libelle, '') " +
                        "FROM ligvte l LEFT JOIN vendeur v ON (v.no_vendeur = l.no_vendeur) WHERE l.no_entvte = @entvte AND (l.flag & 1) = 1 AND l.annulation IS NOT TRUE ORDER BY l.n_debit");
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "entvte";
                    // The sale-day number goes in as a parameter rather than into the SQL text.
                    P.Value = _MetierJourneeVente.GetEntVteNoEntVte();
                    Command.Parameters.Add(P);
                    // Database rows get only No_LigVte, a null n_debit becoming 0, and they follow
                    // the memory debits in the same list.
                    using (IDataReader R = Command.ExecuteReader())
                        while (R.Read())
                            Debits.Add(new DebitAttente { No_LigVte = R.GetInt64(0), NDebit = R.IsDBNull(1) ? 0 : R.GetInt64(1), Caissier = R.GetString(2).Trim(), Total = R.GetDecimal(3), Libelle = R.GetString(4) });
                }), t => _Liste.Liste = Debits);
            else
                _Liste.Liste = Debits;
        }

        private void Choisir()
        {
            // Without a valid selection the properties keep their values and the form still
            // closes.
            if (_Liste.SelectValide())
            {
                DebitAttente Debit = (DebitAttente)_Liste.ChampDeReference;
                MetierDebit = Debit.MetierDebit;
                No_LigVte = Debit.No_LigVte;
            }
            Close();
        }
    }
}
