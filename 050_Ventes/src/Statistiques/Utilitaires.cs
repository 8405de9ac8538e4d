using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes.Statistiques
{
    /// <summary>
    /// Statistiques de caisse (Ctrl+F8) pour une date, un magasin et une caisse : nombre de débits
    /// validés, total vendu, panier moyen, puis le total de chaque mode de règlement.
    /// </summary>
    public class Utilitaires : VForm
    {
        private readonly ListView _Liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private DateTime _Date;
        private string _No_Magasin = "";
        private int _Caisse;

        public Utilitaires()
        {
            Text = LoadPack.Translate("Statistiques de la caisse");
            Size = new Size(480, 400);
            StartPosition = FormStartPosition.CenterParent;
            _Liste.Columns.Add(LoadPack.Translate("Libellé"), 260);
            _Liste.Columns.Add(LoadPack.Translate("Valeur"), 160, HorizontalAlignment.Right);
            Controls.Add(_Liste);
        }

        /// <summary>Relit les statistiques de la caisse Caisse du magasin No_Magasin au jour Date.</summary>
        public void DataContextChange(DateTime Date, string No_Magasin, int Caisse)
        {
            _Date = Date.Date;
            _No_Magasin = No_Magasin ?? "";
            _Caisse = Caisse;
            _Liste.Items.Clear();
            string Journee = "e.date_vte = '" + _Date.ToString("yyyy-MM-dd") + "' AND e.no_magasin = '" + _No_Magasin.Replace("'", "''") + "' AND e.caisse = " + _Caisse;
            string Valides = " AND NOT COALESCE(l.annulation, false) AND COALESCE(l.flag, 0) & " + (int)GestionBase.ClassWrite.TLigVte.Flag.DebitEnAttente + " = 0";
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions,
                new SQLQuery(0, "SELECT count(*), COALESCE(sum(l.vente), 0) FROM ligvte AS l JOIN entvte AS e USING(no_entvte) WHERE " + Journee + Valides),
                new SQLQuery(1, "SELECT COALESCE(r.libelle, ''), sum(m.rg) FROM modreg AS m JOIN ligvte AS l USING(no_ligvte) JOIN entvte AS e USING(no_entvte) LEFT JOIN reglement AS r USING(no_reglement) WHERE " + Journee + Valides + " AND COALESCE(m.quarantaine, 0) = 0 GROUP BY r.libelle ORDER BY r.libelle"));
            Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
            {
                if (Result.Query.UID == 0)
                {
                    if (!Result.DataReader.Read()) return;
                    long Nombre = Convert.ToInt64(Result.DataReader.GetValue(0));
                    decimal Total = Convert.ToDecimal(Result.DataReader.GetValue(1));
                    _Liste.Items.Add(new ListViewItem(new[] { LoadPack.Translate("Débits validés"), Nombre.ToString() }));
                    _Liste.Items.Add(new ListViewItem(new[] { LoadPack.Translate("Total des ventes"), Total.ToString("n2") }));
                    _Liste.Items.Add(new ListViewItem(new[] { LoadPack.Translate("Panier moyen"), (Nombre == 0 ? 0m : Total / Nombre).ToString("n2") }));
                }
                else
                    while (Result.DataReader.Read())
                        _Liste.Items.Add(new ListViewItem(new[] { Convert.ToString(Result.DataReader.GetValue(0)), Convert.ToDecimal(Result.DataReader.GetValue(1)).ToString("n2") }));
            };
            Reader.Execute();
        }
    }
}
