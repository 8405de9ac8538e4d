using System;
using System.ComponentModel;
using System.Windows.Forms;
using Filters;
using LoadResources;

namespace ExtractionWindow
{
    /// <summary>
    /// Bouton qui ouvre la saisie des filtres (FenetreFiltre) de son FilterComponent.
    /// </summary>
    public class FiltreBouton : Button
    {
        public FiltreBouton()
        {
            Text = LoadPack.Translate("Filtres...");
        }

        /// <summary>Filtre saisi par le bouton.</summary>
        [DefaultValue(null)]
        public FilterComponent Filtre { get; set; }

        /// <summary>Levé quand les filtres ont été validés.</summary>
        public event EventHandler FiltreChange;

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Filtre == null) return;
            using (FenetreFiltre f = new FenetreFiltre(Filtre))
                if (f.ShowDialog(FindForm()) == DialogResult.OK && FiltreChange != null)
                    FiltreChange(this, EventArgs.Empty);
        }
    }
}
