/*
 * Charts, per day of the week, the count of l.no_ligvte given to SDIV with the number of distinct
 * sale dates. Compute starts a Traitment. Its work handler runs the GetSqlQuery SQL through
 * SQLDirectReader, and the row handler accumulates day-number-to-value pairs in a dictionary
 * passed back via ContextReturnData. The completion handler sorts the day numbers, turns each into
 * a day name of the current culture and replaces the chart with that single series. Without a user
 * filter, only dates whose week number matches the current one are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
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
	/// Description résumée de FrequentationHebdo.
	/// </summary>
	public class FrequentationHebdo : FilteredStatistique
	{
		#region Initialisations 

        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		public FrequentationHebdo()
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
				if(components != null)
				{
					// InitializeComponent here creates the container, so this disposes it.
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
			// FindForm supplies the form handed to BeginExecute. The completion handler then
			// consumes the dictionary the work handler stored.
			getResult.BeginExecute(FindForm());
		}

		public SQLSelectQuery GetSqlQuery()
		{
			SQLSelectQuery qr = new SQLSelectQuery(0);			
            // The completion handler casts this number to DayOfWeek, so it must run from 0 for
            // Sunday to 6 for Saturday.
            qr.AddSelectField("EXTRACT(dow from e.date_vte)");
            // Each count is given to SDIV with the number of distinct dates in the group, so a
            // weekday seen on several dates is set against all of them.
            qr.AddSelectField("SDIV(COUNT(l.no_ligvte), COUNT(DISTINCT e.date_vte))");
			qr.FromClause = "detvte AS d LEFT JOIN article AS a ON (a.no_article = d.no_article) LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON (l.no_entvte = e.no_entvte)";

			this.frontEndFilterComponent1.FilterQuery(qr.Query);

			// The default test compares week numbers only, so the same week number in any year of
			// the data also matches. Both branches leave non-empty text for the AND suffix below.
			if (this.frontEndFilterComponent1.SQLFilter != "")					
				qr.WhereClause = this.frontEndFilterComponent1.SQLFilter;
			else						
                qr.WhereClause = "EXTRACT(week FROM e.date_vte) = EXTRACT(week FROM current_date) ";

			qr.WhereClause += " AND e.date_vte IS NOT NULL";
			
			return qr;
		}		

		private void getResult_TraitmentProc(Traitment Source,ProgressStats Stats)
		{
			// The query is built when the work runs, so the filter state at that moment is the one
			// used.
			SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions,GetSqlQuery().Query);
			reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			reader.Execute(Source);
			Source.ContextReturnData = reader.ContextReturnData;
		}

		private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			Dictionary<Int32,decimal> listeFrez = new Dictionary<int,decimal>();

			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				
				// noMois holds the day number from the first column here. Values for a repeated
				// day number are added below.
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
            // A failed run draws nothing and leaves ExceptionHandled as it was.
            if (Error == null)
            {
                Dictionary<Int32,decimal> listeFrez = (Dictionary<Int32,decimal>)Source.ContextReturnData;

                Serie laSerie = new Serie(LoadPack.Translate("Freq."),"#0.##");

                List<Int32> listeJour = new List<Int32>();

                foreach(Int32 no in listeFrez.Keys)
                    listeJour.Add(no);

                // An ascending sort puts Sunday (0) first and Saturday (6) last.
                listeJour.Sort(Comparaison);

                // GetDayName returns the full day name in the current culture. For example, key 1
                // gives Monday's name. A number outside 0 to 6 makes it throw
                // ArgumentOutOfRangeException.
                foreach(Int32 noMois in listeJour)
                    laSerie.Add(LoadPack.StringFormat("{0}",DateTimeFormatInfo.CurrentInfo.GetDayName((DayOfWeek)noMois).ToString()), listeFrez[noMois]);
				
                // EndGraph sits in finally so that every BeginGraph is closed even when Clear or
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
