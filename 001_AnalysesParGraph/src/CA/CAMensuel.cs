/*
 * Charts, for each calendar month, the sum of d.pvt - d.remise, given to SDIV with the number of
 * distinct years that have sales. Compute runs the work through a Traitment. The work handler
 * executes the query from GetSqlQuery with SQLDirectReader, and the row handler collects
 * month-to-amount pairs in a dictionary. The completion handler reads that dictionary back from
 * ContextReturnData, orders the months and labels each one with its abbreviated name in the
 * current culture before redrawing the chart. Without a user filter, only the current year is
 * read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using GraphStat;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;
using VReport;
using VReport.Graphs;
using VReport.Graphs.TypeDonnees;
using TemplateObjet;
using DesignProgress;
using AvForm;

namespace AnalysesParGraph.CA
{
    /// <summary>
    /// Description résumée de CAMensuel.
    /// </summary> 	
    public class CAMensuel : FilteredStatistique
    {
        #region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public CAMensuel()
        {

            // Cet appel est requis par le Concepteur de composants.
            InitializeComponent();
        }

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // InitializeComponent in this class creates the container, so here it is not null
                // and gets disposed.
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        public override void Compute()
        {
            base.Compute();

            Traitment getResult = new Traitment();
            getResult.TraitmentProc += new Traitment.TraitmentEventHandler(getResult_TraitmentProc);
            getResult.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(getResult_TraitmentComplete);
            // BeginExecute gets the hosting form from FindForm. The chart is only filled later, in
            // getResult_TraitmentComplete, not when Compute returns.
            getResult.BeginExecute(FindForm());
        }

        public SQLSelectQuery GetSqlQuery()
        {
            SQLSelectQuery qr = new SQLSelectQuery(0);
            qr.AddSelectField("EXTRACT(month FROM e.date_vte)");
            // Under the default clause only one year is read, so the distinct-year count is 1 and
            // SDIV receives the plain monthly total with 1.
            qr.AddSelectField("SDIV(SUM(d.pvt - d.remise), COUNT(DISTINCT EXTRACT(year from e.date_vte)))");
            qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

            // The filter sees the query before a WHERE clause exists. Its SQLFilter, when
            // non-empty, replaces the default year test entirely.
            this.frontEndFilterComponent1.FilterQuery(qr.Query);

            if (this.frontEndFilterComponent1.SQLFilter != "")
                qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;
            else
            {
                // The default year comes from the clock of the machine running this code, not from
                // the database.
                int codeYear = DateTime.Now.Year;
                qr.WhereClause = string.Format("EXTRACT(year FROM e.date_vte) = {0} ", codeYear);
            }

            // Each branch leaves a non-empty clause ending in a space, so this suffix always joins
            // with a valid AND.
            qr.WhereClause += " AND e.date_vte IS NOT NULL";

            return qr;
        }

        private void getResult_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions, GetSqlQuery().Query);
            reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
            reader.Execute(Source);
            // The dictionary the row handler left on the reader is moved onto the Traitment, where
            // the completion handler picks it up.
            Source.ContextReturnData = reader.ContextReturnData;
        }

        private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            // Month numbers are the keys. A month that appears in more than one row has its
            // amounts added rather than replaced.
            Dictionary<Int32, decimal> listeCa = new Dictionary<int, decimal>();

            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                Int32 noMois = SqlDataResult.DataReader.GetInt32(0);
                decimal montant = SqlDataResult.DataReader.GetDecimal(1);

                if (!(listeCa.ContainsKey(noMois)))
                    listeCa.Add(noMois, 0);

                listeCa[noMois] += montant;
            }

            Reader.ContextReturnData = listeCa;
        }

        private void getResult_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            // On failure nothing is drawn, the previous chart stays, and ExceptionHandled is left
            // as received.
            if (Error == null)
            {
                Dictionary<Int32, decimal> listeCA = (Dictionary<Int32, decimal>)Source.ContextReturnData;

                Serie laSerie = new Serie(LoadPack.Translate("C.A moyen"), "#0.00");

                List<Int32> listeMois = new List<Int32>();

                foreach (Int32 no in listeCA.Keys)
                    listeMois.Add(no);

                // The months are sorted ascending, since the dictionary gives no key order.
                listeMois.Sort(Comparaison);

                // The year 2000 and day 1 only make a valid date so that "MMM" yields the month
                // abbreviation. For example, key 3 gives the current culture's short name for
                // March. A key outside 1 to 12 makes the DateTime constructor throw
                // ArgumentOutOfRangeException.
                foreach (Int32 noMois in listeMois)
                    laSerie.Add(LoadPack.StringFormat("{0}", new DateTime(2000, noMois, 1).ToString("MMM")), listeCA[noMois]);

                // EndGraph runs in finally, so it pairs with BeginGraph even when updating Stat
                // throws.
                BeginGraph();
                try
                {
                    this.Stat.Clear();
                    this.Stat.Add("C.A", laSerie);
                }
                finally
                {
                    EndGraph();
                }
            }
        }

        private int Comparaison(Int32 x, Int32 y)
        {
            return x.CompareTo(y);
        }
    }
}
