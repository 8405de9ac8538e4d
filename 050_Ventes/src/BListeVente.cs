using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Listes;
using RepCommon;

namespace Ventes
{
    /// <summary>
    /// Liste de l'écran de vente NF525 (lignes ou règlements du débit) : chaque objet donne une ligne,
    /// remplie par Remplir ; la régénération lève ApresGenerationList (lignes vidées), puis
    /// ApresConstructionListe (lignes construites), resélectionne SelectReference et, si ActiveFocus,
    /// prend le focus et ouvre la saisie de la cellule ColSelect.
    /// </summary>
    public abstract class BListeVente<T> : BrowseMem<T> where T : class
    {
        public event EventHandler<EventBrowseArgs> ApresGenerationList, ApresConstructionListe;

        /// <summary>Objet dont la ligne est sélectionnée à la prochaine génération.</summary>
        public object SelectReference { get; set; }
        /// <summary>Vrai : à la prochaine génération, la liste prend le focus et ouvre la saisie de ColSelect.</summary>
        public bool ActiveFocus { get; set; }
        /// <summary>Vrai : la liste prend le focus à chaque génération, même sans saisie à ouvrir.</summary>
        public bool AutoFocus { get; set; }

        protected BListeVente()
        {
            Liste = new List<T>();
            AppelLigneParLigne += (Liste, Donnee, Ligne) => Remplir(Donnee, Ligne);
            SaisieBox = true;
            HideSelection = false;
            MultiSelect = false;
        }

        /// <summary>Cellules de la ligne de l'objet (la case de référence est remplie par la liste).</summary>
        protected abstract void Remplir(T Donnee, BListViewItem Ligne);

        /// <summary>Ajoute une colonne d'en-tête Texte, saisie par le contrôle Saisie (-1 : aucune).</summary>
        protected BColumnHeader Colonne(string Texte, int Largeur, ColumnCasing Format, int Saisie = -1)
        {
            BColumnHeader c = new BColumnHeader { Text = Texte, Width = Largeur, FormatChamp = Format };
            c.ColonneEdit = Saisie >= 0;
            c.TypeSaisie = (ColumnInputType)Saisie;
            if (Format != ColumnCasing.All && Format != ColumnCasing.Style) c.TextAlign = HorizontalAlignment.Right;
            Columns.Add(c);
            return c;
        }

        public object GetReference(int Ligne)
        {
            return GetChampDeReference(Ligne);
        }

        public override void GeneListe()
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                if (ApresGenerationList != null) ApresGenerationList(this, new EventBrowseArgs(0));
                if (Liste != null)
                    foreach (T d in Liste)
                    {
                        BListViewItem ligne = NouvelleLigne();
                        Remplir(d, ligne);
                        ligne.data[Columns.Count].donnee = d;
                        ligne.MiseAJour(this);
                        Items.Add(ligne);
                    }
            }
            finally
            {
                EndUpdate();
            }
            if (ApresConstructionListe != null) ApresConstructionListe(this, new EventBrowseArgs(Items.Count));
            int Ligne = -1;
            for (int i = 0; SelectReference != null && i < Items.Count; i++)
                if (Equals(GetChampDeReference(i), SelectReference)) Ligne = i;
            if (Ligne >= 0) Selected = Ligne;
            if ((ActiveFocus || AutoFocus) && Items.Count > 0 && CanFocus)
            {
                Focus();
                if (ActiveFocus) EditCase(Ligne >= 0 ? Ligne : Items.Count - 1, ColSelect);
            }
            CaseEditActivate = true;
        }

        /// <summary>Régénère les lignes tout de suite, sur le fil de la fenêtre.</summary>
        public void GeneListeNonThread()
        {
            GeneListe();
        }
    }

    /// <summary>
    /// Lignes du débit NF525. Les contrôles de saisie sont ajoutés par le contrôleur dans cet ordre :
    /// quantité, remise %, montant, vendeur, statut, défectueux.
    /// </summary>
    public class BDetailVente : BListeVente<evroBex.MetierDebit.DetVte>
    {
        /// <summary>Place de chaque colonne (PosIndex) dans la ligne.</summary>
        public enum IDS { Code, Libelle, Qte, PU, RemSolde, PT, PVTHS, PVTT, PVTSM, Vendeur, Statut, Defectueux }

        public readonly BColumnHeader Code, Libelle, Qte, PVU, RemSolde, PVT, PVTHS, PVTT, PVTSM, Vendeur, Statut, Defectueux;

        public BDetailVente()
        {
            Code = Colonne("Code", 110, ColumnCasing.All);
            Libelle = Colonne("Libellé", 220, ColumnCasing.Style);
            Qte = Colonne("Qté", 50, ColumnCasing.Entier, 0);
            PVU = Colonne("P.U.", 70, ColumnCasing.MONETAIRE, 2);
            RemSolde = Colonne("Remise", 60, ColumnCasing.Decimalcomma, 1);
            PVT = Colonne("Total", 80, ColumnCasing.MONETAIRE, 2);
            PVTHS = Colonne("Hors solde", 0, ColumnCasing.MONETAIRE);
            PVTT = Colonne("Théorique", 0, ColumnCasing.MONETAIRE);
            PVTSM = Colonne("Remise €", 0, ColumnCasing.MONETAIRE);
            Vendeur = Colonne("Vendeur", 90, ColumnCasing.All, 3);
            Statut = Colonne("Statut", 70, ColumnCasing.All, 4);
            Defectueux = Colonne("Défectueux", 70, ColumnCasing.All, 5);
        }

        protected override void Remplir(evroBex.MetierDebit.DetVte Detvte, BListViewItem Ligne)
        {
            Ligne.data[(int)IDS.Code].donnee = Detvte.Code;
            Ligne.data[(int)IDS.Libelle].donnee = Detvte.FormatDescriptif();
            Ligne.data[(int)IDS.Qte].donnee = Detvte.GetQteVteMetrique();
            Ligne.data[(int)IDS.PU].donnee = Detvte.PV;
            Ligne.data[(int)IDS.RemSolde].donnee = Detvte.P100Solde;
            Ligne.data[(int)IDS.PT].donnee = Detvte.PVT;
            Ligne.data[(int)IDS.PVTHS].donnee = Detvte.PVHS;
            Ligne.data[(int)IDS.PVTT].donnee = Detvte.PVTTC_Theo;
            Ligne.data[(int)IDS.PVTSM].donnee = Detvte.PVSD;
            evroBex.MetierDebit.Vendeur v = Detvte.GetVendeur();
            Ligne.data[(int)IDS.Vendeur].donnee = v == null ? null : v.GetAffichage();
            Ligne.data[(int)IDS.Statut].donnee = new object[] { Detvte.Statut };
            Ligne.data[(int)IDS.Defectueux].donnee = new object[] { Detvte.Defectueux ? CarteDefaut.Defectueux : CarteDefaut.BonEtat };
        }

        /// <summary>Sélectionne la ligne et ouvre la saisie de la colonne donnée.</summary>
        public void SelectCell(int Ligne, IDS Colonne)
        {
            Selected = Ligne;
            EditCase(Ligne, (int)Colonne);
        }
    }

    /// <summary>
    /// Règlements du débit NF525. Contrôles de saisie : montant, puis donnée du règlement.
    /// </summary>
    public class BReglementVente : BListeVente<evroBex.MetierDebit.ModReg>
    {
        public readonly BColumnHeader Reglement, Montant, DonneeReg;

        public BReglementVente()
        {
            Reglement = Colonne("Règlement", 200, ColumnCasing.All);
            Montant = Colonne("Montant", 90, ColumnCasing.MONETAIRE, 0);
            DonneeReg = Colonne("Référence", 120, ColumnCasing.All, 1);
        }

        protected override void Remplir(evroBex.MetierDebit.ModReg ModReg, BListViewItem Ligne)
        {
            Ligne.data[Reglement.Index].donnee = ModReg.LibelleLongReg;
            Ligne.data[Montant.Index].donnee = ModReg.Rg;
            Ligne.data[DonneeReg.Index].donnee = ModReg.DataReg;
        }
    }
}
