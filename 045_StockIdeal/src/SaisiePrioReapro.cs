using System.Collections.Generic;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;
using StockIdeal;

namespace TransfertsAuto
{
    /// <summary>
    /// Fenêtre des priorités de réapprovisionnement : magasins émetteurs et récepteurs, fournisseurs, cochés.
    /// Les magasins (non en quarantaine) et les fournisseurs sont lus de la base du poste à l'ouverture. Le code
    /// ne dit pas où les coches (ActifE, ActifR, Actif) sont gardées : elles partent décochées et rien ne les écrit.
    /// </summary>
    public class SaisiePrioReapro : VForm
    {
        private readonly BrowseMag bMagE;
        private readonly BrowseMag bMagR;
        private readonly BrowseFourn bFourn;

        public SaisiePrioReapro()
        {
            Text = LoadPack.Translate("Priorités réapprovisionnement");
            ClientSize = new System.Drawing.Size(520, 480);
            bMagE = new BrowseMag { MagR = false, Dock = DockStyle.Left, Width = 260, CheckBoxes = true, Name = "bMagE" };
            bMagE.Columns.Add(LoadPack.Translate("Magasins émetteurs"), 240);
            bMagR = new BrowseMag { MagR = true, Dock = DockStyle.Fill, CheckBoxes = true, Name = "bMagR" };
            bMagR.Columns.Add(LoadPack.Translate("Magasins récepteurs"), 240);
            bFourn = new BrowseFourn { Dock = DockStyle.Bottom, Height = 160, CheckBoxes = true, Name = "bFourn" };
            bFourn.Columns.Add(LoadPack.Translate("Fournisseurs"), 500);
            Controls.Add(bMagR);
            Controls.Add(bMagE);
            Controls.Add(bFourn);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            List<norteRo.StockMini.Magasin> Mags = new List<norteRo.StockMini.Magasin>();
            foreach (InfosReaders.InfosMagasin m in InfosReaders.InfosMagasin.CreateFromBase(null, SGBDM.ListeConnexions))
                if (!m.EnQuarantaine)
                    Mags.Add(new norteRo.StockMini.Magasin { FormattedName = m.ToString(Parametre.CurrentUser.Params) });
            Magasins = Mags;
            List<norteRo.StockMini.Fournisseur> Fourns = new List<norteRo.StockMini.Fournisseur>();
            new SQLDirectReader(SGBDM.ListeConnexions, "SELECT COALESCE(nom, '') FROM fournisseur ORDER BY nom").OnData((r, res) =>
            {
                while (res.DataReader.Read())
                    Fourns.Add(new norteRo.StockMini.Fournisseur { Nom = res.DataReader.GetString(0) });
            }).Execute();
            bFourn.Liste = Fourns;
        }

        /// <summary>
        /// Magasins affichés dans les deux listes.
        /// </summary>
        public List<norteRo.StockMini.Magasin> Magasins
        {
            get { return bMagE.Liste; }
            set
            {
                bMagE.Liste = value;
                bMagR.Liste = value;
            }
        }
    }
}
