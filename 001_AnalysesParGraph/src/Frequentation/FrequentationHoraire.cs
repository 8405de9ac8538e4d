/*
 * Charts, for each hour of the day, the count of l.no_ligvte given to SDIV with the number of
 * distinct sale dates. Compute sets up a Traitment. The work handler executes the SQL from
 * GetSqlQuery via SQLDirectReader, and the row handler gathers hour-to-value pairs in a dictionary
 * returned through ContextReturnData. Only after a run without error are the hours sorted,
 * labelled with the pattern "{0} h" and drawn as one series. The default window, used when no
 * filter is set, is the database's current date.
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
	/// Description résumée de FrequentationHoraire.
	/// </summary>
	public class FrequentationHoraire : FilteredStatistique
	{
		#region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		public FrequentationHoraire()
		{
			// Cet appel est requis par le Concepteur de composants.
			InitializeComponent();
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Since InitializeComponent creates components in this class, this branch disposes it.
			if( disposing )
			{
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
			// Both handlers must be attached before BeginExecute runs the work for the form
			// returned by FindForm.
			getResult.BeginExecute(FindForm());
		}

		public SQLSelectQuery GetSqlQuery()
		{
			SQLSelectQuery qr = new SQLSelectQuery(0);
            // The hour is taken from the unqualified heure column and read back with GetInt32.
            qr.AddSelectField("EXTRACT(hour from heure)");
            // Counts and the distinct-date count are both passed to SDIV. The result is read with
            // GetDecimal.
            qr.AddSelectField("SDIV(COUNT(l.no_ligvte), COUNT(DISTINCT e.date_vte))");
			qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

			this.frontEndFilterComponent1.FilterQuery(qr.Query);
			
			// An empty SQLFilter selects the default clause. In that clause, rows with a null
			// heure fail the >= 0 comparison, and current_date is evaluated by the database.
			if (this.frontEndFilterComponent1.SQLFilter != "")					
				qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;
			else
				qr.WhereClause = "EXTRACT(hour from heure) >= 0 AND e.date_vte = current_date ";
			
			// The suffix begins with AND, and both branches above supply non-empty text for it to
			// follow.
			qr.WhereClause += " AND e.date_vte IS NOT NULL";

			return qr;
		}		

		private void getResult_TraitmentProc(Traitment Source,ProgressStats Stats)
		{
			SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions,GetSqlQuery().Query);
			reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			reader.Execute(Source);
			// Copying the reader's ContextReturnData onto the Traitment is what makes the
			// dictionary reachable in getResult_TraitmentComplete.
			Source.ContextReturnData = reader.ContextReturnData;
		}

		private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// When an hour occurs in more than one row, its values are summed. For example, (9,
			// 1.5) and (9, 2) leave 3.5 under 9.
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
			// When the work failed, the chart is not redrawn and ExceptionHandled is left
			// unchanged.
			if (Error == null)
			{				
				Dictionary<Int32,decimal> listeFrez = (Dictionary<Int32,decimal>)Source.ContextReturnData;

				Serie laSerie = new Serie(LoadPack.Translate("Freq."),"#0.##");

				List<Int32> listeMois = new List<Int32>();

				foreach(Int32 no in listeFrez.Keys)
					listeMois.Add(no);

				// The dictionary keys have no set order, so the hours are sorted ascending before
				// plotting.
				listeMois.Sort(Comparaison);

				foreach(Int32 noMois in listeMois)
					laSerie.Add(LoadPack.StringFormat("{0} h",noMois), listeFrez[noMois]);
				
				// The try/finally guarantees EndGraph after BeginGraph even if the Stat update
				// throws.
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
