using System;
using System.Windows.Forms;
using Listes;

namespace AvSaisie.Lieur
{
    /// <summary>
    /// Contrôleur de l'écran de vente tel que les fenêtres de lancement (vente automatique, liste
    /// des ventes) l'appellent : ouverture d'une journée de vente, ou d'un débit existant.
    /// </summary>
    public interface IOVentes
    {
        void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse);
        void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste);
        void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste, string No_LigVte);
        void PluginRun(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste, string No_LigVte);
        /// <summary>Ouvre un nouveau débit (la fenêtre le demande après un code caissier refusé).</summary>
        void InitNewDebit(string No_Caissier = "");
    }

    /// <summary>
    /// Contrôleur de vente capable d'imprimer le débit validé (ticket, chèque, facture...).
    /// </summary>
    public interface IOVente
    {
        void Print();
    }
}
