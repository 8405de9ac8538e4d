using System;
using System.Windows.Forms;
using evroBex;
using Listes;

namespace AvSaisie.Lieur
{
    /// <summary>
    /// Contrôleur de l'écran de vente NF525 tel que ses fenêtres de lancement (vente NF525, liste
    /// des ventes NF525) l'appellent : ouverture d'une journée de vente, ou d'un débit existant
    /// (No_LigVte), éventuellement recopié en un nouveau débit (clone).
    /// </summary>
    public interface IOVentesNF525 : IOVente
    {
        void PluginRun(Form Form, MetierJourneeVente MetierJourneeVente, ListeAvecBouton Liste = null, Int64? No_LigVte = null, bool clone = false);
    }
}
