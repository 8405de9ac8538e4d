/*
 * Shows one till's sales statistics for one day. DataContextChange must run before the form is
 * shown, because it stores the day, store and till that the queries read. The Shown event calls
 * Lecture, which runs two queries through SGBDM.Action. Both queries use the Tickets filter and
 * the parameters built by Commande. Their rows are collected and then handed to the two-column
 * list in one assignment.
 */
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

namespace Ventes.Statistiques
{
    /// <summary>
    /// Statistiques de la caisse pour une journée (Ctrl+F8 dans l'écran de vente) : nombre de
    /// tickets, total des ventes et panier moyen, puis le total de chaque mode de règlement. Les
    /// tickets annulés et les débits en attente ne comptent pas.
    /// </summary>
    public class Utilitaires : VForm
    {
        private DateTime _DateVte;
        private string _No_Magasin = "";
        private int _Caisse;
        /// <summary>
        /// Each row is an object[] of {label, value}; the value column is formatted as a decimal
        /// with a comma.
        /// </summary>
        private readonly BrowseMem<object[]> _Liste = new BrowseMem<object[]> { Dock = DockStyle.Fill };

        /// <summary>
        /// Shared filter for both queries: ticket lines of the chosen day, store and till that are
        /// not cancelled and have bit 1 of flag clear; a null flag counts as 0.
        /// </summary>
        private const string Tickets = "FROM ligvte AS l JOIN entvte AS e ON (e.no_entvte = l.no_entvte) " +
            "WHERE e.date_vte = @date AND e.no_magasin = @magasin AND e.caisse = @caisse AND l.annulation IS NOT TRUE AND COALESCE(l.flag, 0) & 1 = 0";

        public Utilitaires()
        {
            Size = new System.Drawing.Size(460, 360);
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Statistique"), Width = 260 });
            _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Valeur"), Width = 150, FormatChamp = ColumnCasing.Decimalcomma, TextAlign = HorizontalAlignment.Right });
            _Liste.AppelLigneParLigne += (Liste, Ligne, Item) =>
            {
                Item.data[0].donnee = Ligne[0];
                Item.data[1].donnee = Ligne[1];
            };
            Controls.Add(_Liste);
            Shown += (sender, e) => Lecture();
        }

        /// <summary>Journée, magasin et caisse dont les statistiques sont montrées.</summary>
        public void DataContextChange(DateTime DateVte, string No_Magasin, int Caisse)
        {
            // Only the day is kept, so @date carries no time of day.
            _DateVte = DateVte.Date;
            _No_Magasin = No_Magasin ?? "";
            _Caisse = Caisse;
            Text = LoadPack.StringFormat("Statistiques de la caisse {0} du {1:d}", Caisse, DateVte);
        }

        private IDbCommand Commande(SQLDirectReader Reader, string Sql)
        {
            IDbCommand Command = Reader.CreateCommand(Sql);
            foreach (KeyValuePair<string, object> Valeur in new Dictionary<string, object> { { "date", _DateVte }, { "magasin", Convert.ToInt64(_No_Magasin) }, { "caisse", (short)_Caisse } })
            {
                IDbDataParameter P = Command.CreateParameter();
                P.ParameterName = Valeur.Key;
                P.Value = Valeur.Value;
                Command.Parameters.Add(P);
            }
            return Command;
        }

        private void Lecture()
        {
            List<object[]> Lignes = new List<object[]>();
            SGBDM.Action(this, c => c.SQLReader(delegate (SQLDirectReader Reader)
            {
                // count(*) counts ticket lines; each line's total sums its detail pvt without
                // quarantined details, and the outer COALESCE gives 0 when no line matches.
                using (IDataReader R = Commande(Reader, "SELECT count(*), COALESCE(sum((SELECT sum(d.pvt) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND COALESCE(d.quarantaine, 0) = 0)), 0) " + Tickets).ExecuteReader())
                    if (R.Read())
                    {
                        long Nombre = R.GetInt64(0);
                        decimal Total = R.GetDecimal(1);
                        // The count is cast to decimal so it fits the decimal-formatted value
                        // column.
                        Lignes.Add(new object[] { LoadPack.Translate("Nombre de tickets"), (decimal)Nombre });
                        Lignes.Add(new object[] { LoadPack.Translate("Total des ventes"), Total });
                        // With zero tickets the average is 0 instead of a division by zero; for
                        // example, 100 over 3 tickets gives 33.33.
                        Lignes.Add(new object[] { LoadPack.Translate("Panier moyen"), Nombre == 0 ? 0M : Math.Round(Total / Nombre, 2) });
                    }
                // Sums the payments of the filtered lines per payment label, sorted by label; a
                // null label is shown as an empty string.
                using (IDataReader R = Commande(Reader, "SELECT COALESCE(r.libelle, ''), COALESCE(sum(m.rg), 0) FROM modreg AS m JOIN reglement AS r ON (r.no_reglement = m.no_reglement) " +
                    "WHERE m.no_ligvte IN (SELECT l.no_ligvte " + Tickets + ") GROUP BY r.libelle ORDER BY r.libelle").ExecuteReader())
                    while (R.Read())
                        Lignes.Add(new object[] { R.GetString(0), R.GetDecimal(1) });
            }), t => _Liste.Liste = Lignes);
        }
    }
}
