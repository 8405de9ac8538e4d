/*
 * Lists every debit of one sales day for the till, with its cashier, total and state. InfoVente
 * must be set before the form loads; if it is null, the list stays empty. Remplir runs one query
 * filtered on that day's header number and adds one ListView row per returned line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Outils de caisse (F8, hors débit) : l'historique des débits de la journée de vente (InfoVente)
    /// avec leur caissier, leur total et leur état (en attente, annulé).
    /// </summary>
    public class UtilitaireCaisse : VForm
    {
        private readonly ListView _Liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        public InfoVente InfoVente;

        public UtilitaireCaisse()
        {
            Text = LoadPack.Translate("Historique de la journée");
            Size = new Size(620, 420);
            StartPosition = FormStartPosition.CenterParent;
            foreach (string Colonne in new[] { "Débit", "Caissier", "Total", "État", "Libellé" })
                _Liste.Columns.Add(LoadPack.Translate(Colonne), 110);
            Controls.Add(_Liste);
            Load += (sender, e) => Remplir();
        }

        private void Remplir()
        {
            if (InfoVente == null) return;
            // Quotes in No_EntVte are doubled so the value stays a single SQL string literal; each
            // line's total excludes quarantined details.
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions,
                "SELECT l.n_debit, COALESCE(v.nom, '') || ' ' || COALESCE(v.prenom, ''), (SELECT COALESCE(sum(d.pvt), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND COALESCE(d.quarantaine, 0) = 0), COALESCE(l.annulation, false), COALESCE(l.flag, 0), COALESCE(l.libelle, '')" +
                " FROM ligvte AS l LEFT JOIN vendeur AS v USING(no_vendeur) WHERE l.no_entvte = '" + InfoVente.No_EntVte.Replace("'", "''") + "' ORDER BY l.n_debit");
            Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
            {
                while (Result.DataReader.Read())
                {
                    // A null debit number is treated as 0.
                    long NDebit = Result.DataReader.IsDBNull(0) ? 0 : Convert.ToInt64(Result.DataReader.GetValue(0));
                    bool Annule = Result.DataReader.GetBoolean(3);
                    bool Attente = (Convert.ToInt32(Result.DataReader.GetValue(4)) & (int)GestionBase.ClassWrite.TLigVte.Flag.DebitEnAttente) != 0;
                    // The debit number is shown as its low 14 bits, a dash, then the remaining
                    // high bits on six digits; for example, 16387 gives 3 and 1, so "3-000001". A
                    // cancelled line shows "Annulé" even when its pending bit is also set.
                    _Liste.Items.Add(new ListViewItem(new[] {
                        string.Format("{0}-{1:000000}", NDebit & 0x3FFF, NDebit >> 14),
                        Convert.ToString(Result.DataReader.GetValue(1)).Trim(),
                        Convert.ToDecimal(Result.DataReader.GetValue(2)).ToString("n2") + " " + InfoVente.SymboleMonetaire,
                        LoadPack.Translate(Annule ? "Annulé" : Attente ? "En attente" : "Validé"),
                        Convert.ToString(Result.DataReader.GetValue(5)) }));
                }
            };
            Reader.Execute();
        }
    }
}
