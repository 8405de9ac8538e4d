/*
 * When the form is shown, it runs a background job that picks a shop number and looks up today's
 * sale header for the current till. The job and its completion handler share results through
 * captured local variables. On completion, a found sale either closes the form, if the closure
 * check asks for it, or opens that sale. Otherwise a new counter-sale record window opens, owned
 * by this form. The form sits at (-40,-40) with a 1x1 size, so it is not seen.
 */
using AvForm;
using DesignProgress;
using ExtractionWindow;
using Listes;
using RepGestionSQL;
using TemplateObjet;
using System;
using System.Drawing;
using System.Windows.Forms;


namespace Ventes
{
	public class AutoVente : AvForm.VForm
	{
		public AutoVente()
		{
			Shown += new System.EventHandler(this.AutoVente_Shown);
			SauvePos = false;
			Location = new Point(-40, -40);
			Size = new Size(1, 1);
		}

		private void AutoVente_Shown(object sender, System.EventArgs e)
		{
			// "0" marks that no single shop was found. An empty no_entvte marks that no sale
			// header exists for today.
			string no_magasin = "0";
			string no_entvte = "";
			DateTime datevte = DateTime.MinValue;
			int code_magasin = 0;
			int caisse = 0;
			bool cloture = false;
			bool findejournee = false;

			Traitment TraitmentEntVte = new Traitment();
			TraitmentEntVte.TraitmentProc += new Traitment.TraitmentEventHandler(delegate(Traitment Source, ProgressStats Stats) {
				// MIN gives one shop number and count(*) gives how many rows match, so a single
				// row always comes back.
				string requete = "SELECT COALESCE(MIN(no_magasin), '0'), count(*) FROM magasin";
				FrontEndFilterComponent filterMobileMagasin = new ExtractionWindow.FrontEndFilterComponent(requete);
				filterMobileMagasin.FilterQuery(requete);
				string filterMagasin = filterMobileMagasin.SQLFilter;
				if (filterMagasin != "")
				{
					requete += " WHERE " + filterMagasin;
				}
				SQLDirectReader ReaderMagasin = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, requete);
				ReaderMagasin.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						// The number is taken only when exactly one shop matches. For example, a
						// count of 3 leaves no_magasin at "0".
						if (SqlDataResult.DataReader.GetInt32(1) != 1)
						{
							break;
						}
						no_magasin = SqlDataResult.DataReader.GetString(0);
						break;
					}
				});
				ReaderMagasin.Execute(Source);

				// With zero or several matching shops, the shop of the current replication token
				// is used.
				if (no_magasin == "0")
				{
					no_magasin = LienSGBDM.SGBDM.Replicateur.CurrentToken.NoMagasin;
				}

				// Single quotes are doubled so the shop number stays inside its SQL literal.
				String Condition = String.Format("e.date_vte = '{0}' AND e.caisse ='{1}' AND e.no_magasin = '{2}'", RepCommon.StringSQL.FormatSQLDate(DateTime.Now), LienSGBDM.SGBDM.Replicateur.CurrentToken.CodeCaisse, no_magasin == null ? null : no_magasin.Replace("'", "''"));

				SQLDirectReader ReaderEntVte = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, "SELECT e.no_entvte, e.date_vte, m.code_magasin, e.caisse, m.no_magasin, e.cloture, e.findejournee FROM entvte AS e LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE " + Condition);
				ReaderEntVte.DatasTraitment += new RepGestionSQL.SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
					// Only the first matching header row is read.
					if (SqlDataResult.DataReader.Read())
					{

						no_entvte = SqlDataResult.DataReader.GetString(0);
						datevte = SqlDataResult.DataReader.GetDateTime(1);
						code_magasin = SqlDataResult.DataReader.GetInt32(2);
						caisse = SqlDataResult.DataReader.GetInt32(3);
						no_magasin = SqlDataResult.DataReader.GetString(4);
						cloture = SqlDataResult.DataReader.GetBoolean(5);
						findejournee = SqlDataResult.DataReader.GetBoolean(6);
					}
				});
				ReaderEntVte.Execute(Source);
			});
			TraitmentEntVte.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(delegate(Traitment Source, System.Exception Error, ref bool ExceptionHandled) {
				if (Error == null)
				{
					// An empty no_entvte means the query found no header for today, this till and
					// this shop.
					if (no_entvte != "")
					{
						if (ListeVentes.VerificationCloture(cloture, findejournee, this))
						{
							Close();
						}
						else
						{
							OVentes OpenVente = new OVentes();
							OpenVente.Run(no_entvte, this, datevte, code_magasin, no_magasin, caisse, null);
						}
					}
					else
					{
						IBrowseRecordFormTemplate IComptoir = new ModifVente();
						VForm IFormComptoir = IComptoir.CreateRecordWindow(this); 
						// If the record window does not end with OK, the form closes as well.
						IFormComptoir.ApresParentReactive += new System.EventHandler(delegate(object sender1, System.EventArgs e1) {
							if (((VForm)sender1).DialogResult != DialogResult.OK)
							{
								Close();
							}
						});
						IFormComptoir.Owner = this;
						IComptoir.LoadData("", false);
					}
				}
			});
			// The completion handler runs only after the job ends. Its Error is null when the job
			// succeeded.
			TraitmentEntVte.BeginExecute(this);
		}
		#region Composants Designer

		//Le designer nécessite la déclaration de InitializeComponent, ne pas modifier la méthode avec l'éditeur de code
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoVisible = false;
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "AutoVente";
			this.vToolTip.SetToolTip(this, "");
			this.ResumeLayout(false);
			
		}

		/// <summary>
		/// Same check as the anonymous handler attached to ApresParentReactive.
		/// </summary>
		private void hh(object sender1, System.EventArgs e1)
		{
			if (((VForm) sender1).DialogResult != DialogResult.OK)
			{
				Close();
			}
		}
		#endregion
	}
}
