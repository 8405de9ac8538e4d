/*
 * Builds the day sheet report. OnBuild declares a PAGE level (day, store and till), a TYPE level,
 * and quantity, amount and hidden sort columns, then reads every sold detail line that matches the
 * filter. TypeLigne classifies each row, which is labelled with the translated Description of its
 * FeuilleJourneeTypeLigne member and added under its page and type. Rows arrive through the
 * SQLDirectReader callback, so the dataset is filled during Execute and returned afterwards.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Filters;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using VReport.Configuration;
using VReport.Constantes;
using VReport.ReportDatas;

namespace EditionsSpec.FeuilleJournee
{
    /// <summary>
    /// Feuille de journée : les lignes vendues du filtre (Filter, sur les ventes), par journée, magasin et caisse,
    /// puis par sorte de ligne (FeuilleJourneeTypeLigne : annulée, retour, défectueux, gratuit, soldée, en
    /// promotion, remisée, normale) ; colonnes : quantité et montant.
    /// </summary>
    public class FeuilleJournee : VReport.VReport
    {
        public FilterComponent Filter;

        public FeuilleJournee(ContexteMetier Ctx)
            : base(Ctx.UserParam)
        {
            SetName(LoadPack.Translate("Feuille de journée"));
        }

        public override string ToString()
        {
            return LoadPack.Translate("Feuille de journée");
        }

        /// <summary>La sorte d'une ligne vendue, dans l'ordre où elles se reconnaissent.</summary>
        internal static FeuilleJourneeTypeLigne TypeLigne(bool Annulation, int Qte, bool Defectueux, decimal Pv, decimal Pvt, StatutVte Statut, decimal Remise)
        {
            // Tests run in order and the first match wins: a cancelled return line is Annule, a
            // defective return is Retour, and a free line on promotion is Gratuit.
            if (Annulation) return FeuilleJourneeTypeLigne.Annule;
            if (Qte < 0) return FeuilleJourneeTypeLigne.Retour;
            if (Defectueux) return FeuilleJourneeTypeLigne.Defectueux;
            // Free means a unit price with a zero line total; a line where both are zero falls
            // through to the later tests.
            if (Pvt == 0 && Pv != 0) return FeuilleJourneeTypeLigne.Gratuit;
            if (Statut == StatutVte.Solde) return FeuilleJourneeTypeLigne.Solde;
            if (Statut == StatutVte.Promo) return FeuilleJourneeTypeLigne.Promotion;
            if (Remise != 0) return FeuilleJourneeTypeLigne.Remise;
            return FeuilleJourneeTypeLigne.Normale;
        }

        protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            // Both lists are cleared so that building again does not append a second set of levels
            // and columns.
            LevelsDesc.Clear();
            ColumnsDesc.Clear();
            LevelParameter page = new LevelParameter { UID = "PAGE", Order = 0 };
            // The type level sorts on the hidden ORDRE column, which holds the enum value on two
            // digits so that text order matches numeric order: "02" sorts before "10".
            LevelParameter type = new LevelParameter { UID = "TYPE", Order = 1, SortDescription = new DataSetSorter(new[] { new DataSetSorter.Descriptor("ORDRE", ReportSortOrder.soAscent) }) };
            LevelsDesc.Add(page);
            LevelsDesc.Add(type);
            ColumnsDesc.Add(new ColumnParameter { UID = "QTE", Order = 0 });
            ColumnsDesc.Add(new ColumnParameter { UID = "MONTANT", Order = 1, Type = ElementFieldType.ftCurrency });
            ColumnsDesc.Add(new ColumnParameter { UID = "ORDRE", Order = 2, Visible = false });
            // Titles are set by index, which relies on the Add order just above: 0 is QTE and 1 is
            // MONTANT.
            ColumnsDesc[0].Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Quantité");
            ColumnsDesc[1].Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Montant");
            RefTitle[RenderCulture] = LoadPack.Translate(RenderCulture, "Lignes");

            // COALESCE gives every value except the sale date a default, so the typed reads below
            // (GetBoolean, GetString) do not meet NULL. Fields 3 to 9 are TypeLigne's inputs in
            // its parameter order.
            string sql = "SELECT e.date_vte, COALESCE(m.nom, ''), e.caisse, COALESCE(l.annulation, false), COALESCE(d.qt_vte, 0), COALESCE(d.defectueux, false), " +
                "COALESCE(d.pv, 0), COALESCE(d.pvt, 0), COALESCE(d.statutvte, 0), COALESCE(d.remise, 0) " +
                "FROM detvte AS d LEFT JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) " +
                "LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin)";
            string where = "";
            if (Filter != null)
            {
                // The filter is pointed at this query's magasin and entvte tables before it builds
                // its SQL condition. A WHERE clause is appended only when that condition is not
                // empty.
                Filter.PreciseTableToUse("magasin", "entvte");
                Filter.FilterQuery(sql);
                where = Filter.SQLFilter;
            }
            DataSet ds = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);
            SQLDirectReader r = new SQLDirectReader(SQLLink, sql + (where != "" ? " WHERE " + where : ""));
            r.DatasTraitment += (Reader, Res) =>
            {
                while (Res.DataReader.Read())
                {
                    // Checked on each row so that a cancelled build stops while reading.
                    Reader.CancelCheck();
                    var d = Res.DataReader;
                    // Quantity is field 4, and the amount is the line total pvt (field 7), not the
                    // unit price.
                    FeuilleJourneeTypeLigne t = TypeLigne(d.GetBoolean(3), Convert.ToInt32(d.GetValue(4)), d.GetBoolean(5), Convert.ToDecimal(d.GetValue(6)), Convert.ToDecimal(d.GetValue(7)),
                        (StatutVte)Convert.ToInt32(d.GetValue(8)), Convert.ToDecimal(d.GetValue(9)));
                    // The type label is the Description attribute of the enum member, translated
                    // into the render culture.
                    DescriptionAttribute desc = typeof(FeuilleJourneeTypeLigne).GetField(t.ToString()).GetCustomAttribute<DescriptionAttribute>();
                    // Five values in the order PAGE, TYPE, QTE, MONTANT, ORDRE. The page key reads
                    // "date - store - Caisse n", with the date in the culture's short format.
                    ds.AddData(new object[] { LoadPack.StringLangFormat(RenderCulture, "{0} - {1} - Caisse {2}", Convert.ToDateTime(d.GetValue(0)).ToString("d", RenderCulture), d.GetString(1), d.GetValue(2)),
                        LoadPack.Translate(RenderCulture, desc.Description), Convert.ToDecimal(d.GetValue(4)), Convert.ToDecimal(d.GetValue(7)), ((int)t).ToString("00") });
                }
            };
            // Execute runs the query and the callback; ds is complete only once it returns.
            r.Execute(BuildTraitment);
            return ds;
        }
    }
}
