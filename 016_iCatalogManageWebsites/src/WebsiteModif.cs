/*
 * Part of the website edit form that keeps edited values in its configuration objects and converts
 * the site's redirections to a chosen PrestaShop site. Picking a PrestaShop site stores its
 * identifier and turns the convert button on or off. Clicking the button parses that identifier,
 * asks for confirmation, then runs the conversion through a progress window. Exceptions thrown in
 * the click handler are caught and sent to the application log.
 */
using System;
using System.Net.Mail;
using System.Windows.Forms;
using TemplateObjet;
using TemplateRecord;
using logger;
using RepGestionBase;
using RepGestionSQL;
using LienSGBDM;
using Browse;
using MelnoBex;
using AvTextBox;
using DesignProgress;
using GestionBase;
using iCatalog;
using VReport;
using Filters;
using ManagedReports;
using System.Security.Cryptography.X509Certificates;

using sydaZo.GestionSites;
using sydaZo.GestionCdes;
using Clients;

namespace iCatalog.ManageWebsites
{
	/// <summary>
	/// Formulaire de modification de page
	/// </summary>
	public partial class WebsiteModif : RecordSQLObject
	{
		private void vTextBoxPAYBOX_HMAC_TextChanged(object sender, EventArgs e)
		{
			// Runs on each text change, so the payment configuration follows the box's current
			// text.
			this._PayConfig.PAYBOX.HMAC = vTextBoxPAYBOX_HMAC.Text;
		}

		private void buttonConvertToPrestaShop_Click(object sender, EventArgs e)
		{
			try
			{
				// Récupération du n° de site PrestaShop sur lequel convertir
				long NoPrestaShop = 0;
				// An empty or non-numeric identifier fails to parse, and the exception thrown here
				// is caught and logged below, so no conversion starts.
				if (!long.TryParse(_SiteExtendedConfig.ConvertToPrestaShopId, out NoPrestaShop))
				{
					throw new Exception("Aucun site PrestaShop valide sélectionné");
				}

				if (MessageBox.Show("Vous êtes sur le point de recalculer vos redirections du site IPS vers le site PrestaShop, ce qui aura pour effet de réinitialiser ceux existants." +
					" " +
					"Etes-vous sûr de vouloir effectuer cette action ?","Etes-vous sûr ?",MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					string domainename = vTextBoxDomainName.Text;
					DesignProgress.Traitment FormProgressWeb = new DesignProgress.Traitment("Conversion en cours");
					FormProgressWeb.TraitmentProc += delegate(DesignProgress.Traitment src, TemplateObjet.ProgressStats stats)
					{
						// The conversion runs inside the progress window's processing callback,
						// with a front-end context built from that window and _Reference converted
						// to int.
						sydaZo.IPSIO.ipsSite.ConvertURL2PrestaShop(new LienSGBDM.ContexteFrontEnd(src), System.Convert.ToInt32(_Reference), NoPrestaShop);

					};
					// This completion handler leaves handled unchanged and does nothing with the
					// exception it receives.
					FormProgressWeb.TraitmentComplete += delegate(DesignProgress.Traitment trt, Exception ex, ref bool handled)
					{
					};
					// Owned by the form that contains this control, with no arguments.
					FormProgressWeb.BeginExecute(this.FindForm(), new object[] { });
				}
			}
			catch (Exception Ex)
			{
				ULog.AppLog.Error(Ex);
			}
		}

		private void avRechFilePrestaShopId_AvValidated(object sender, EventArgs e)
		{
			this._SiteExtendedConfig.ConvertToPrestaShopId = this.avRechFilePrestaShopId.Choix;
			// A null or empty choice turns the button off.
			this.buttonConvertToPrestaShop.Enabled = this._SiteExtendedConfig.ConvertToPrestaShopId != null && this._SiteExtendedConfig.ConvertToPrestaShopId != "";
		}

		#region Code généré par le Concepteur du site WEB
		/// <summary> 
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit dispose, not during
			// finalization.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion
	}
}
