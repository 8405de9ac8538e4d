/*
 * Shows the marketplace orders web page in an embedded browser. On load, it resolves credentials
 * the same way PluginParametrage.Calcul does and navigates to the URL that the marketplace object
 * builds for that account.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;
using AvForm;
using LoadResources;

namespace Velvovel
{
    public partial class WebVelvovel : VForm
    {                             
        public WebVelvovel()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }




        private void WebVelvovel_Load(object sender, EventArgs e)
        {

            galreTo.AdherentSync adherent = new galreTo.AdherentSync();
            adherent.URL = Parametre.CurrentUser.Params.GetString("ParamsAdresseServeur");
            adherent.UserName = Parametre.CurrentUser.Params.GetString("ParamsLogin");
            adherent.Password = Parametre.CurrentUser.Params.GetString("ParamsPW");
            if (adherent.UserName == "")
            {
                adherent.UserName = Parametre.CurrentUser.Params.GetString("ParamsKeyMagasin");
                adherent.Password = "";
            }

            // With neither a login nor a store key, no navigation happens and the browser stays
            // empty.
            if (adherent.UserName != "")
            {

                galreTo.MarketPlace interfaceVelvovel = new galreTo.MarketPlace(logger.ULog.AppLog, adherent);

                this.vWebBrowser1.Navigate(interfaceVelvovel.URLWebCommand());
            }
        }

    }
}
