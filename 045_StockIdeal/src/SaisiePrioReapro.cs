using System.Windows.Forms;
using AvForm;
using LoadResources;
using StockIdeal;

namespace TransfertsAuto
{
    /// <summary>
    /// Fenêtre des priorités de réapprovisionnement : magasins émetteurs et récepteurs cochés.
    /// </summary>
    public class SaisiePrioReapro : VForm
    {
        private readonly BrowseMag bMagE;
        private readonly BrowseMag bMagR;

        public SaisiePrioReapro()
        {
            Text = LoadPack.Translate("Priorités réapprovisionnement");
            ClientSize = new System.Drawing.Size(520, 360);
            bMagE = new BrowseMag { MagR = false, Dock = DockStyle.Left, Width = 260, CheckBoxes = true, Name = "bMagE" };
            bMagE.Columns.Add(LoadPack.Translate("Magasins émetteurs"), 240);
            bMagR = new BrowseMag { MagR = true, Dock = DockStyle.Fill, CheckBoxes = true, Name = "bMagR" };
            bMagR.Columns.Add(LoadPack.Translate("Magasins récepteurs"), 240);
            Controls.Add(bMagR);
            Controls.Add(bMagE);
        }

        /// <summary>
        /// Magasins affichés dans les deux listes.
        /// </summary>
        public System.Collections.Generic.List<norteRo.StockMini.Magasin> Magasins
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
