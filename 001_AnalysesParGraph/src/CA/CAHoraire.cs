/*
 * Charts, for each hour of the day, the sum of d.pvt - d.remise, given to SDIV together with the
 * number of distinct sale dates. Compute starts a Traitment. Its work handler builds the SQL
 * through GetSqlQuery and runs it with SQLDirectReader. The reader's row handler folds the rows
 * into an hour-to-amount dictionary and hands it back through ContextReturnData. The completion
 * handler then sorts the hours and replaces the chart content with one series. With no user
 * filter, only rows dated today are read.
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
	/// Description résumée de CAHoraire.
	/// </summary>
	public class CAHoraire : FilteredStatistique
	{
		#region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public CAHoraire()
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
				// InitializeComponent in this class never assigns components, so it stays null and
				// this check skips the disposal.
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
            // CAHoraire
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "CAHoraire";
            this.Size = new System.Drawing.Size(1444, 744);
            this.ResumeLayout(false);

        }
		#endregion

		public override void Compute()
		{
			base.Compute();

			// Both handlers are attached before BeginExecute, which receives the form found by
			// FindForm. The completion handler relies on the ContextReturnData that the work
			// handler sets.
			Traitment getResult = new Traitment();
			getResult.TraitmentProc += new Traitment.TraitmentEventHandler(getResult_TraitmentProc);
			getResult.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(getResult_TraitmentComplete);
			getResult.BeginExecute(FindForm());
		}

		public SQLSelectQuery GetSqlQuery()
		{
			SQLSelectQuery qr = new SQLSelectQuery(0);
            // The hour comes from the unqualified column heure and is read back with GetInt32, so
            // the provider must return it as a 32-bit integer.
            qr.AddSelectField("EXTRACT(hour from heure)");
            qr.AddSelectField("SDIV(SUM(d.pvt - d.remise), COUNT(DISTINCT e.date_vte))");
			qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

			// The filter component receives the query before any WHERE text is set, and its
			// SQLFilter is read right after.
			this.frontEndFilterComponent1.FilterQuery(qr.Query);

			// Both branches leave a non-empty clause, which the fixed suffix below needs so that
			// it can join with AND. In the default branch, rows whose heure is null fail the >= 0
			// test, and "today" comes from the database's current_date.
			if (this.frontEndFilterComponent1.SQLFilter != "")					
				qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;
			else
				qr.WhereClause = "EXTRACT(hour from heure) >= 0 AND e.date_vte = current_date ";
			
			qr.WhereClause += " AND e.date_vte IS NOT NULL";
			
			return qr;
		}		

		private void getResult_TraitmentProc(Traitment Source,ProgressStats Stats)
		{
			SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions, GetSqlQuery().Query);
			reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
            reader.Execute(Source);
            Source.ContextReturnData = reader.ContextReturnData;
		}

		private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// A new dictionary is built for each result set. If one hour appears in several rows,
			// their amounts are added: rows (10, 5.00) and (10, 2.50) leave 7.50 under key 10.
			Dictionary<Int32,decimal> listeCa = new Dictionary<int,decimal>();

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

		private void getResult_TraitmentComplete(Traitment Source,Exception Error,ref bool ExceptionHandled)
		{
			if (Error == null)
			{				
				Dictionary<Int32, decimal> listeCA = (Dictionary<Int32, decimal>)Source.ContextReturnData;

				Serie laSerie = new Serie(LoadPack.Translate("C.A moyen"), "#0.00");

				List<Int32> listeMois = new List<Int32>();

				foreach(Int32 no in listeCA.Keys)
					listeMois.Add(no);

				// Dictionary key order is not guaranteed, so the hours are sorted ascending to
				// keep the x-axis in time order.
				listeMois.Sort(Comparaison);

				foreach(Int32 noMois in listeMois)
				    laSerie.Add(LoadPack.StringFormat("{0} h",noMois), listeCA[noMois]);
				
				// EndGraph is in finally so that it still follows BeginGraph when Clear or Add
				// throws.
				BeginGraph();
				try
				{
					this.Stat.Clear();
					this.Stat.Add("C.A",laSerie);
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
