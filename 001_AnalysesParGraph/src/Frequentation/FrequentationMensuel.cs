/*
 * Charts, for each calendar month, the count of l.no_ligvte given to SDIV with the number of
 * distinct years present. Compute launches a Traitment. Its work handler runs the query from
 * GetSqlQuery with SQLDirectReader, and the row handler sums the values per month into a
 * dictionary passed back through ContextReturnData. The completion handler sorts the months, names
 * each one with the "MMM" abbreviation of the current culture and replaces the chart series. The
 * current year is the default range when no filter is set.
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
	/// Description résumée de FrequentationMensuel.
	/// </summary> 	
	public class FrequentationMensuel : FilteredStatistique
	{
		#region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		public FrequentationMensuel()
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
				// InitializeComponent here assigns a new Container, so this disposes it.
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
            this.components = new System.ComponentModel.Container();
        }
        #endregion

		public override void Compute()
		{
			base.Compute();

			Traitment getResult = new Traitment();
			getResult.TraitmentProc += new Traitment.TraitmentEventHandler(getResult_TraitmentProc);
			getResult.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(getResult_TraitmentComplete);
			// BeginExecute receives the form found by FindForm. The chart is filled only in the
			// completion handler.
			getResult.BeginExecute(FindForm());
		}
		
		public SQLSelectQuery GetSqlQuery()
		{
			SQLSelectQuery qr = new SQLSelectQuery(0);
            qr.AddSelectField("EXTRACT(month FROM e.date_vte)");
            // With the default one-year clause the distinct-year count is 1, so SDIV receives each
            // month's count with 1.
            qr.AddSelectField("SDIV(COUNT(l.no_ligvte), COUNT(DISTINCT EXTRACT(year from e.date_vte)))");
			qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

			// The filter is given the query before any WHERE text exists. A non-empty SQLFilter
			// then replaces the year default completely.
			this.frontEndFilterComponent1.FilterQuery(qr.Query);
			
			if (this.frontEndFilterComponent1.SQLFilter != "")					
				qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;
			else { 				
				// The year is read from the local machine's clock, not from the database.
				int codeYear=DateTime.Now.Year;
                qr.WhereClause = string.Format("EXTRACT(year FROM e.date_vte) = {0} ", codeYear);
            }

			// Both branches leave a clause for this AND suffix to follow.
			qr.WhereClause += " AND e.date_vte IS NOT NULL";

			return qr;
		}		

		private void getResult_TraitmentProc(Traitment Source,ProgressStats Stats)
		{
			SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions,GetSqlQuery().Query);
			reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			reader.Execute(Source);
			// The reader's dictionary is moved onto the Traitment so that the completion handler
			// can read it.
			Source.ContextReturnData = reader.ContextReturnData;
		}

		private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// A month key repeated across rows gets its values added together rather than
			// overwritten.
			Dictionary<Int32,decimal> listeFrez = new Dictionary<int,decimal>();

			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				
				Int32 noMois = SqlDataResult.DataReader.GetInt32(0);
				decimal freq = SqlDataResult.DataReader.GetDecimal(1);

				if (!(listeFrez.ContainsKey(noMois)))
					listeFrez.Add(noMois, 0);

				listeFrez[noMois] += freq;
			}
			
			Reader.ContextReturnData = listeFrez; 
		}

		private void getResult_TraitmentComplete(Traitment Source,Exception Error,ref bool ExceptionHandled)
		{
			// A failed run leaves the previous chart in place and does not set ExceptionHandled.
			if (Error == null)
			{				
				Dictionary<Int32,decimal> listeFrez = (Dictionary<Int32,decimal>)Source.ContextReturnData;

				Serie laSerie = new Serie(LoadPack.Translate("Freq."),"#0.##");

				List<Int32> listeMois = new List<Int32>();

				foreach(Int32 no in listeFrez.Keys)
					listeMois.Add(no);

				// The months are sorted ascending, because dictionary keys come out unordered.
				listeMois.Sort(Comparaison);

				// The date built from 2000, the month and day 1 exists only to obtain the
				// abbreviated month name. Key 12 gives December's short name, while a key outside
				// 1 to 12 makes the constructor throw ArgumentOutOfRangeException.
				foreach(Int32 noMois in listeMois)
					laSerie.Add(LoadPack.StringFormat("{0}",new DateTime(2000,noMois,1).ToString("MMM")), listeFrez[noMois]);
				
				// EndGraph is placed in finally so that it closes BeginGraph even when Clear or
				// Add throws.
				BeginGraph();
				try
				{
					this.Stat.Clear();
					this.Stat.Add("Freq.",laSerie);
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
