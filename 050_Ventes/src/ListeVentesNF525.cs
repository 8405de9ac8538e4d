using System;
using System.Windows.Forms;
using AvControl;
using AvForm;
using evroBex;
using IOLicence;
using LienSGBDM;
using Listes;
using LoadResources;
using RepCommon;

namespace Ventes
{
    /// <summary>
    /// Liste des ventes NF525 (menu « Liste des ventes NF525 ») : les tickets enregistrés, les plus
    /// récents d'abord. Créer ouvre l'écran de vente sur la journée du jour ; Modifier ouvre le ticket
    /// choisi recopié en un nouveau débit (le ticket enregistré n'est jamais modifié : son
    /// annulation est écrite avec le nouveau) ; Supprimer annule le ticket par un ticket inverse,
    /// après le droit d'annulation. La liste est relue au retour de l'écran de vente.
    /// </summary>
    public class ListeVentesNF525 : VForm
    {
        private readonly ListeAvecBouton _Liste = new ListeAvecBouton { Dock = DockStyle.Fill };

        public ListeVentesNF525()
        {
            Text = LoadPack.Translate("Liste des ventes NF525");
            Size = new System.Drawing.Size(820, 520);
            _Liste.SqlAddTable = "ligvte AS l JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN vendeur AS v ON (v.no_vendeur = l.no_vendeur)";
            _Liste.SqlAddWhere = "COALESCE(l.flag, 0) & 1 = 0";
            _Liste.SqlChampDeReference = "l.no_ligvte";
            Colonne("Date", "e.date_vte", 90, ColumnCasing.All, true);
            Colonne("Caisse", "e.caisse", 60, ColumnCasing.Entier);
            Colonne("Débit", "l.n_debit", 90, ColumnCasing.Entier, true);
            Colonne("Caissier", "COALESCE(v.nom, '') || ' ' || COALESCE(v.prenom, '')", 160, ColumnCasing.Style);
            Colonne("Total", "(SELECT COALESCE(sum(d.pvt), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND COALESCE(d.quarantaine, 0) = 0)", 90, ColumnCasing.MONETAIRE);
            Colonne("Annulé", "CASE WHEN l.annulation THEN 'Oui' ELSE '' END", 70, ColumnCasing.All);
            Colonne("Libellé", "COALESCE(l.libelle, '')", 200, ColumnCasing.All);
            _Liste.EventCreation += (sender, e) => Vendre(null);
            _Liste.EventModification += (sender, e) => Vendre(Convert.ToInt64(e.Reference));
            _Liste.EventSuppression += (sender, e) => Annuler(Convert.ToInt64(e.Reference));
            Controls.Add(_Liste);
            Shown += (sender, e) => _Liste.GeneListe();
        }

        private void Colonne(string Titre, string Champ, int Largeur, ColumnCasing Format, bool Tri = false)
        {
            _Liste.Columns.Add(new Browse.BrowseColumnHeader { Text = LoadPack.Translate(Titre), ChampSQL = Champ, Width = Largeur, FormatChamp = Format, AutoTrie = Tri });
        }

        /// <summary>Écran de vente : sur la journée du jour (No_LigVte nul) ou sur la journée du ticket, recopié ; une journée close ou dont la fin de journée est faite est refusée.</summary>
        private void Vendre(long? No_LigVte)
        {
            MetierJourneeVente Journee = null;
            SGBDM.Action(this, c =>
            {
                if (No_LigVte == null)
                {
                    Journee = MetierJourneeVente.AutoCreateVente(c);
                    if (Journee.IsCreation())
                        Journee.Sauvegarde(c);
                }
                else
                    Journee = MetierJourneeVente.LoadLigVte(c, No_LigVte.Value);
            }, t =>
            {
                if (!ListeVentes.VerificationCloture(Journee.IsCloture, Journee.IsFinDeJournee, this))
                    new OVentesNF525().PluginRun(this, Journee, _Liste, No_LigVte, No_LigVte != null);
            });
        }

        /// <summary>Annule le ticket enregistré par son ticket inverse, écrit par le réplicateur.</summary>
        private void Annuler(long No_LigVte)
        {
            if (MessageBox.Show(this, LoadPack.Translate("Voulez-vous réellement annuler le débit?"), LoadPack.Translate("Attention"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.vente_debit_gestion, CSTRights.vente_debit_annulation, this, null,
                () => SGBDM.Action(this, c => MetierJourneeVente.AnnuleLigVte(c, No_LigVte), t => _Liste.GeneListe()));
        }
    }
}
