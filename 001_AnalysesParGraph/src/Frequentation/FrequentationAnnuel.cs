/*
 * Charts, per year, the count of l.no_ligvte over the joined sale tables. Compute hands the work
 * to a Traitment. The work handler runs the SQL from GetSqlQuery through SQLDirectReader, and the
 * row handler sums the counts into a year-keyed dictionary returned via ContextReturnData. Once
 * the work completes without error, the years are sorted and drawn as one series between
 * BeginGraph and EndGraph. Unlike the other charts, no SDIV is applied, so each bar is a raw
 * count.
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

namespace AnalysesParGraph.Frequentation
{
	/// <summary>
	/// Description résumée de FrequentationAnnuel.
	/// </summary>
	public class FrequentationAnnuel : FilteredStatistique
	{
		#region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		public FrequentationAnnuel ()
		{
			// Cet appel est requis par le Concepteur de composants.
			InitializeComponent();
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// InitializeComponent here does not assign components, so it remains null and
				// nothing is disposed at this point.
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();
            // 
            // FrequentationAnnuel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Name = "FrequentationAnnuel";
            this.Size = new System.Drawing.Size(1228, 599);
            this.ResumeLayout(false);

		}
		#endregion

		public override void Compute()
		{
			base.Compute();

			Traitment getResult = new Traitment();
			getResult.TraitmentProc += new Traitment.TraitmentEventHandler(getResult_TraitmentProc);
			getResult.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(getResult_TraitmentComplete);
			// The Traitment is given the form found by FindForm. The completion handler reads the
			// result the work handler stored in ContextReturnData.
			getResult.BeginExecute(FindForm());
		}
		
		public SQLSelectQuery GetSqlQuery()
		{
			SQLSelectQuery qr = new SQLSelectQuery(0);

            qr.AddSelectField("EXTRACT(year from e.date_vte)");
            // COUNT ignores nulls, so detvte rows with no matching ligvte row add nothing to a
            // year's count. The value is read back with GetDecimal.
            qr.AddSelectField("COUNT(l.no_ligvte)");
			qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

			// The filter component is handed the query before its WHERE text is assigned.
			// SQLFilter is read immediately afterwards.
			this.frontEndFilterComponent1.FilterQuery(qr.Query);
			
			// There is no default here: without a filter every year is read.
			qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;		

			// Appended after the filter text, joined by AND when there is one.
			qr.WhereClause += (qr.WhereClause.Trim() != "" ? " AND " : "") + "e.date_vte IS NOT NULL";

			return qr;
		}		

		private void getResult_TraitmentProc(Traitment Source,ProgressStats Stats)
		{
			// GetSqlQuery is called at run time, so each Compute picks up the filter as it stands
			// then.
			SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions,GetSqlQuery().Query);
			reader.DatasTraitment +=new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			reader.Execute(Source);
			Source.ContextReturnData = reader.ContextReturnData;
		}

		private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// A year that occurs in several rows has its counts added. For example, rows (Y, 4)
			// and (Y, 6) leave 10 under Y.
			Dictionary<Int32,decimal> listeFrez = new Dictionary<int,decimal>();

			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				
				Int32 noAnnee = SqlDataResult.DataReader.GetInt32(0);
				decimal nb = SqlDataResult.DataReader.GetDecimal(1);

				if (!(listeFrez.ContainsKey(noAnnee)))
					listeFrez.Add(noAnnee, 0);

				listeFrez[noAnnee] += nb;
			}
			
			// The dictionary is left on the reader, and getResult_TraitmentProc copies it onto the
			// Traitment.
			Reader.ContextReturnData = listeFrez; 
		}

        private void getResult_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            // When Error is set, the chart keeps its previous content and ExceptionHandled is not
            // touched.
            if (Error == null)
            {
                Dictionary<Int32, decimal> listeFrez = (Dictionary<Int32, decimal>)Source.ContextReturnData;

                Serie laSerie = new Serie(LoadPack.Translate("Freq."), "#0.##");

                List<Int32> listeAnnee = new List<Int32>();

                foreach (Int32 no in listeFrez.Keys)
                    listeAnnee.Add(no);

                // Keys come out of the dictionary unordered, so they are sorted ascending to plot
                // years in order.
                listeAnnee.Sort(Comparaison);

                foreach (Int32 noAnnee in listeAnnee)
                    laSerie.Add(LoadPack.StringFormat("{0}", noAnnee), listeFrez[noAnnee]);

                // The finally block keeps EndGraph paired with BeginGraph even if Clear or Add
                // throws.
                BeginGraph();
                try
                {
                    this.Stat.Clear();
                    // The entry is stored under the literal key "Freq.", while the series title
                    // passed to Serie is the translated text.
                    this.Stat.Add("Freq.", laSerie);
                }
                finally
                {
                    EndGraph();
                }
            }
        }

		private int Comparaison(Int32 x,Int32 y)
		{
			return x.CompareTo(y);
		}
	}
}
