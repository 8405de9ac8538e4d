/*
 * Edits one TPromoGroup held in _PromoGroup. The PromoGroup setter copies the group into the
 * controls, and InstructionWrite copies the controls back into it before asking it for its writes.
 * The unit buttons change _PromoGroup.PromoUnites directly, while the list shows only units that
 * are not in quarantine. As a result, a stored unit that is deleted stays in the group and is
 * written with its quarantine flag. LoadPromoGroup reads a group through SQLDirectReader and hands
 * it to the setter, and Annulation hands the setter an empty group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GestionVte.Lot.GestionPromo.ClassWrites;
using Listes;
using LoadResources;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionVte.Lot.GestionPromo
{
    /// <summary>
    /// Saisie d'un ensemble promotionnel (PromoGroup) d'un plan : libellé, remise (pourcentage ou prix fixe),
    /// options, et ses unités (quantité, filtre des articles en XML).
    /// </summary>
    public class SaisiePromo : UserControl
    {
        private readonly TextBox vLibelle = new TextBox(), vFiltre = new TextBox();
        /// <summary>
        /// The percentage is shown from 0 to 100 with two decimals. vQte keeps the quantity of each
        /// new unit between 1 and 1000.
        /// </summary>
        private readonly NumericUpDown vPourcentage = new NumericUpDown { DecimalPlaces = 2, Maximum = 100 }, vPvFixe = new NumericUpDown { DecimalPlaces = 2, Maximum = 1000000 },
            vQte = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = 1 };
        private readonly CheckBox vIsFixe = new CheckBox(), vIsNonLimite = new CheckBox(), vIsDernier = new CheckBox(), vSolde = new CheckBox(), vVteRFS = new CheckBox(), vIsRoundEuro = new CheckBox();
        private readonly Button vAjoutUnite = new Button(), vSupUnite = new Button();
        private readonly BrowseMem<TPromoUnite> vUnites = new BrowseMem<TPromoUnite> { Height = 120 };
        /// <summary>
        /// This is the group being edited. It starts empty and is replaced only through PromoGroup.
        /// </summary>
        private TPromoGroup _PromoGroup = new TPromoGroup();

        public SaisiePromo()
        {
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            vAjoutUnite.Text = LoadPack.Translate("Ajouter l'unité");
            vSupUnite.Text = LoadPack.Translate("Supprimer l'unité");
            // The pairs fill two columns. The "" and " " labels are blank captions beside the two
            // unit buttons.
            object[] champs = { "Libellé", vLibelle, "Pourcentage", vPourcentage, "Prix fixe", vIsFixe, "PV fixe", vPvFixe, "Non limité", vIsNonLimite,
                "Sur le dernier article", vIsDernier, "Soldes", vSolde, "Vente RFS", vVteRFS, "Arrondi à l'euro", vIsRoundEuro,
                "Quantité de l'unité", vQte, "Filtre de l'unité (XML)", vFiltre, "", vAjoutUnite, " ", vSupUnite };
            for (int i = 0; i < champs.Length; i += 2)
            {
                t.Controls.Add(new Label { Text = LoadPack.Translate((string)champs[i]), AutoSize = true });
                t.Controls.Add((Control)champs[i + 1]);
            }
            vUnites.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Quantité"), Width = 70 });
            vUnites.Columns.Add(new BColumnHeader { Text = LoadPack.Translate("Filtre"), Width = 300 });
            // The unit object goes in the slot after the two visible columns, and the delete
            // button reads it back through ChampDeReference.
            vUnites.AppelLigneParLigne += (Liste, u, Ligne) => { Ligne.data[0].donnee = u.Qte; Ligne.data[1].donnee = u.FiltreXML; Ligne.data[2].donnee = u; };
            t.Controls.Add(vUnites);
            t.SetColumnSpan(vUnites, 2);
            vAjoutUnite.Click += (s, e) =>
            {
                // The filter text is stored exactly as typed. A new unit starts out of quarantine,
                // so AfficheUnites shows it.
                _PromoGroup.PromoUnites.Add(new TPromoUnite { Qte = (int)vQte.Value, FiltreXML = vFiltre.Text, Quarantaine = RepCommon.TypeQuarantaine.PAS });
                AfficheUnites();
            };
            vSupUnite.Click += (s, e) =>
            {
                if (!vUnites.SelectValide()) return;
                TPromoUnite u = (TPromoUnite)vUnites.ChampDeReference;
                // Une unité en base passe en quarantaine ; une unité nouvelle est simplement retirée.
                if (u.No_Interne == "") _PromoGroup.PromoUnites.Remove(u);
                else u.Quarantaine = RepCommon.TypeQuarantaine.Quarantaine;
                // Either way the refresh hides the unit, because the list shows only units that
                // are not in quarantine.
                AfficheUnites();
            };
            Controls.Add(t);
        }

        private void AfficheUnites()
        {
            // The filter runs on a copy, so the list never holds the group's own collection. Units
            // in quarantine stay in _PromoGroup so that they can be written.
            vUnites.Liste = new List<TPromoUnite>(_PromoGroup.PromoUnites).FindAll(u => u.Quarantaine == RepCommon.TypeQuarantaine.PAS);
        }

        /// <summary>L'ensemble saisi : l'affecter l'affiche.</summary>
        public TPromoGroup PromoGroup
        {
            get { return _PromoGroup; }
            set
            {
                // A null value gives an empty group, so the controls are always filled from a real
                // object.
                _PromoGroup = value ?? new TPromoGroup();
                vLibelle.Text = _PromoGroup.Libelle ?? "";
                // Stored fractions are scaled back to percent and capped at 100, the control's
                // maximum. For example, 0.125 shows as 12.50 and 1.5 shows as 100.
                vPourcentage.Value = Math.Min(100, _PromoGroup.Pourcentage * 100);
                vPvFixe.Value = _PromoGroup.PvFixe;
                vIsFixe.Checked = _PromoGroup.IsFixe; vIsNonLimite.Checked = _PromoGroup.IsNonLimite; vIsDernier.Checked = _PromoGroup.IsDernier;
                vSolde.Checked = _PromoGroup.Solde; vVteRFS.Checked = _PromoGroup.VteRFS; vIsRoundEuro.Checked = _PromoGroup.IsRoundEuro;
                AfficheUnites();
            }
        }

        /// <summary>
        /// Les écritures de l'ensemble saisi, rattaché au plan No_LotPlan (vide : la clé de l'insertion du plan
        /// qui les porte) ; rien sans libellé ni unité.
        /// </summary>
        public Instructions InstructionWrite(object No_LotPlan)
        {
            // The count includes units in quarantine. A group with no label whose units were all
            // deleted therefore still produces writes.
            if (vLibelle.Text.Trim() == "" && _PromoGroup.PromoUnites.Count == 0)
                return new Instructions();
            _PromoGroup.Libelle = vLibelle.Text.Trim();
            // Le pourcentage est gardé en fraction (10 % : 0,1).
            _PromoGroup.Pourcentage = vPourcentage.Value / 100;
            _PromoGroup.PvFixe = vPvFixe.Value;
            _PromoGroup.IsFixe = vIsFixe.Checked; _PromoGroup.IsNonLimite = vIsNonLimite.Checked; _PromoGroup.IsDernier = vIsDernier.Checked;
            _PromoGroup.Solde = vSolde.Checked; _PromoGroup.VteRFS = vVteRFS.Checked; _PromoGroup.IsRoundEuro = vIsRoundEuro.Checked;
            // A null plan key gives "", the case where the key comes from the insertion of the
            // plan itself.
            _PromoGroup.No_LotPlan = Convert.ToString(No_LotPlan) ?? "";
            return _PromoGroup.InstructionWrite();
        }

        /// <summary>Lit et affiche l'ensemble No_PromoGroup.</summary>
        public void LoadPromoGroup(string No_PromoGroup)
        {
            TPromoGroup g = null;
            SQLDirectReader r = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
            // g stays null when the reader never calls back, and the setter then shows an empty
            // group.
            r.RawTraitement += Reader => g = TPromoGroup.CreatePromoGroup(No_PromoGroup, Reader);
            r.Execute();
            PromoGroup = g;
        }

        /// <summary>Abandonne la saisie : un ensemble vide.</summary>
        public void Annulation()
        {
            PromoGroup = new TPromoGroup();
        }
    }
}
