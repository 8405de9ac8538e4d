/*
 * Shows a dialog that lists several search results so the user can pick one. The constructor gives
 * the list to a BrowseInfo grid, which builds each row through its per-line callback. Column 0
 * gets the result's type, column 1 gets a text built from the concrete result class, and a slot
 * past the last column keeps the result object itself. Sélectionner, Enter or a double-click raise
 * EventSelect with the selected result when the selection is valid, and Annuler or Escape just
 * close the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using AvForm;
using norteRo;
using RepCommon;
using static norteRo.QueVeuxTu;

namespace LectureCodeBarres
{
    public class Ambiguite : VForm
    {
        private System.Collections.Generic.List<norteRo.QueVeuxTu.RetourRecherche> _Informations;

        /// <summary>
        /// Raised by vSelect_Click with the selected RetourRecherche, and only when the grid
        /// reports a valid selection; cancelling or clicking with no row selected closes the dialog
        /// without raising it.
        /// </summary>
        public event EventHandler<norteRo.EventArgsSelect> EventSelect;

        private System.ComponentModel.IContainer components = null;
        private BrowseInfo bList;
        private Listes.BColumnHeader bType;
        private Listes.BColumnHeader bInfo;
        private MelnoBex.Templates.VButtonTemplate vAnnuler;
        private MelnoBex.Templates.VButtonTemplate vSelect;

        public Ambiguite(List<RetourRecherche> Informations)
        {
            InitializeComponent();
            _Informations = Informations;

            // Assignation des procédures de formatage des colonnes
            bType.procStyle = new RepCommon.ProcedureFormatage.PTransform(ProcedureFormatage.PEnum);
            bList.Liste = Informations;
        }


        private void vAnnuler_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void vSelect_Click(object sender, EventArgs e)
        {
            // SelectValide guards the read and cast of ChampDeReference below.
            if (bList.SelectValide())
            {
                RetourRecherche param = (RetourRecherche)bList.ChampDeReference;
                if (this.EventSelect != null)
                    this.EventSelect(this, new EventArgsSelect(param));
            }
            // The form closes whether or not a row was selected, so a double-click with no valid
            // selection also dismisses it.
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.bList = new LectureCodeBarres.BrowseInfo();
            this.bType = new Listes.BColumnHeader();
            this.bInfo = new Listes.BColumnHeader();
            this.vAnnuler = new MelnoBex.Templates.VButtonTemplate();
            this.vSelect = new MelnoBex.Templates.VButtonTemplate();
            this.SuspendLayout();
            // 
            // bList
            // 
            this.bList.AllowDrop = true;
            this.bList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bList.BackColor_ligne1 = System.Drawing.Color.FromArgb(( (int)( (byte)( 220 ) ) ), ( (int)( (byte)( 232 ) ) ), ( (int)( (byte)( 255 ) ) ) );
            this.bList.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.bList.BCreer = null;
            this.bList.BModifier = null;
            this.bList.BSelect = null;
            this.bList.BSupprimer = null;
            this.bList.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.bList.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.bList.ColorGrille = System.Drawing.Color.LightGray;
            this.bList.ColorPreSelectFond = System.Drawing.Color.FromArgb(( (int)( (byte)( 233 ) ) ), ( (int)( (byte)( 242 ) ) ), ( (int)( (byte)( 250 ) ) ) );
            this.bList.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.bList.ColorSelectFond = System.Drawing.Color.FromArgb(( (int)( (byte)( 189 ) ) ), ( (int)( (byte)( 219 ) ) ), ( (int)( (byte)( 248 ) ) ) );
            this.bList.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.bList.Columns.AddRange( new Listes.BColumnHeader[] {
            this.bType,
            this.bInfo} );
            this.bList.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.bList.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.bList.Location = new System.Drawing.Point(12, 12);
            this.bList.Name = "bList";
            this.bList.SelectNiveauTree = 0;
            this.bList.Size = new System.Drawing.Size(375, 215);
            this.bList.TabIndex = 0;
            this.bList.TailleHeader = 20;
            this.bList.Tailleligne = 18;
            this.bList.TailleSupHeader = 20;
            this.bList.Text = "bListView1";
            this.vToolTip.SetToolTip(this.bList, "");
            this.bList.TreeColumn = null;
            this.bList.TypeFormSaisie = "";
            this.bList.DoubleClick += new System.EventHandler(this.vSelect_Click);
            // 
            // bType
            // 
            this.bType.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bType.ColForeColor = System.Drawing.Color.Black;
            this.bType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bType.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bType.FormatChamp = RepCommon.ColumnCasing.Style;
            this.bType.IconPackImg = null;
            this.bType.InfoToolTip = "Type des éléments";
            this.bType.ListView = this.bList;
            this.bType.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bType.PosIndex = 0;
            this.bType.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bType.Text = "Type";
            this.bType.Width = 64;
            // 
            // bInfo
            // 
            this.bInfo.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bInfo.ColForeColor = System.Drawing.Color.Black;
            this.bInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bInfo.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bInfo.FormatChamp = RepCommon.ColumnCasing.DBStyle;
            this.bInfo.IconPackImg = null;
            this.bInfo.ImageIndex = 0;
            this.bInfo.InfoToolTip = "Informations sur les éléments";
            this.bInfo.ListView = this.bList;
            this.bInfo.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bInfo.PosIndex = 1;
            this.bInfo.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.bInfo.Text = "Informations";
            this.bInfo.Width = 285;
            // 
            // vAnnuler
            // 
            this.vAnnuler.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right) ) );
            this.vAnnuler.ButtonTemplate = MelnoBex.Templates.VButtonTemplateType.Annuler;
            this.vAnnuler.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.vAnnuler.IconSize = 32;
            this.vAnnuler.Image = null;
            this.vAnnuler.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vAnnuler.ImageFromIconPack = "Annuler";
            this.vAnnuler.Location = new System.Drawing.Point(312, 233);
            this.vAnnuler.MultiLineLabel = true;
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new System.Drawing.Size(75, 23);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = "&Annuler";
            this.vToolTip.SetToolTip(this.vAnnuler, "Annule la modification des données et revient aux valeurs précédentes");
            this.vAnnuler.UseVisualStyleBackColor = true;
            this.vAnnuler.Click += new System.EventHandler(this.vAnnuler_Click);
            // 
            // vSelect
            // 
            this.vSelect.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right) ) );
            this.vSelect.ButtonTemplate = MelnoBex.Templates.VButtonTemplateType.Selectionner;
            this.vSelect.IconSize = 32;
            this.vSelect.Image = null;
            this.vSelect.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vSelect.ImageFromIconPack = "Ok";
            this.vSelect.Location = new System.Drawing.Point(215, 233);
            this.vSelect.MultiLineLabel = true;
            this.vSelect.Name = "vSelect";
            this.vSelect.Size = new System.Drawing.Size(91, 23);
            this.vSelect.TabIndex = 1;
            this.vSelect.Text = "Sé&lectionner";
            this.vToolTip.SetToolTip(this.vSelect, "Sélectionne l\'élément");
            this.vSelect.UseVisualStyleBackColor = true;
            this.vSelect.Click += new System.EventHandler(this.vSelect_Click);
            // 
            // Ambiguite
            // 
            this.AcceptButton = this.vSelect;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new System.Drawing.Size(399, 266);
            this.Controls.Add(this.vSelect);
            this.Controls.Add(this.vAnnuler);
            this.Controls.Add(this.bList);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Ambiguite";
            this.Text = "Le résultat de la recherche est ambigu. Que cherchez-vous?";
            this.vToolTip.SetToolTip(this, "");
            this.ResumeLayout(false);

        }

        #endregion
    }

    /// <summary>
    /// Grid of RetourRecherche items that fills its two columns from the concrete result type
    /// during row building.
    /// </summary>
    public class BrowseInfo : Listes.BrowseMem<RetourRecherche>
    {
        public BrowseInfo() : base()
        {
            AppelLigneParLigne += new TAppelLigneParLigne(BrowseInfo_AppelLigneParLigne);
        }

        void BrowseInfo_AppelLigneParLigne(List<RetourRecherche> Liste, RetourRecherche DonneeDansListe, Listes.BListViewItem Ligne)
        {
            TypeInformation Type;


            Type = DonneeDansListe.TypeInformation;
            // The slot just after the visible columns (index 2, with Type and Informations) keeps
            // the result object so the row can be traced back to it.
            Ligne.data[this.Columns.Count].donnee = DonneeDansListe;
            Ligne.data[0].donnee = new object[] { Type };

            // A TypeInformation not handled below leaves column 1 without text; only the type
            // column and the reference slot are set.
            switch (Type)
            {
                case TypeInformation.Article:
                    var Art = ((RetourArticle)DonneeDansListe);
                    string LibArt = "";
                    // Parts are appended in a fixed order: model code; model label in parentheses
                    // with no space before it, added only when Code is non-empty; each Niveau the
                    // user's settings enable (UNiveauN not -1); criterion in parentheses; size
                    // upper-cased in brackets; then brand. For example, model "M1", label "Shirt",
                    // an enabled Niveau1 "Blue" and size "xl" give "M1(Shirt) Blue [XL]", leaving
                    // aside what Style does to each part.
                    LibArt = TemplateObjet.API.FormatString.Style(Art.Code_Modele);
                    if (Art.Code != "")
                        LibArt += string.Format("({0})", TemplateObjet.API.FormatString.Style(Art.LibelleModele));
                    if (Parametre.CurrentUser.Params.Comportement.UNiveau1 != -1 && Art.Niveau1 != "")
                        LibArt += " " + TemplateObjet.API.FormatString.Style(Art.Niveau1);
                    if (Parametre.CurrentUser.Params.Comportement.UNiveau2 != -1 && Art.Niveau2 != "")
                        LibArt += " " + TemplateObjet.API.FormatString.Style(Art.Niveau2);
                    if (Parametre.CurrentUser.Params.Comportement.UNiveau3 != -1 && Art.Niveau3 != "")
                        LibArt += " " + TemplateObjet.API.FormatString.Style(Art.Niveau3);
                    if (Parametre.CurrentUser.Params.Comportement.UNiveau4 != -1 && Art.Niveau4 != "")
                        LibArt += " " + TemplateObjet.API.FormatString.Style(Art.Niveau4);
                    if (Art.LibelleCrit != "")
                        LibArt += string.Format(" ({0})", TemplateObjet.API.FormatString.Style(Art.LibelleCrit));
                    if (Art.LibelleTaille != "")
                        LibArt += string.Format(" [{0}]", Art.LibelleTaille.ToUpper());
                    if (Art.Marque != "")
                        LibArt += string.Format(" {0}", TemplateObjet.API.FormatString.Style(Art.Marque));
                    Ligne.data[1].donnee = LibArt;
                    break;
                case TypeInformation.Client:
                    RetourClient Carteu = (RetourClient)DonneeDansListe;
                    // The layout depends on which numbers are filled. No card number gives "name
                    // (town)", a card but no member number gives only "Carte : code", and both
                    // give "name (town) Carte : code".
                    if (Carteu.No_Carte == null || Carteu.No_Carte == "")
                        Ligne.data[1].donnee = string.Format("{0} ({1})", ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, (IDonneeTransform)null, new string[] { Carteu.Nom, Carteu.Premon }), Carteu.Ville);
                    else if (Carteu.No_Membre == null || Carteu.No_Membre == "")
                        Ligne.data[1].donnee = string.Format("Carte : {0}", new string[] { Carteu.Code });
                    else 
                        Ligne.data[1].donnee = string.Format("{0} ({1}) Carte : {2}", ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, (IDonneeTransform)null, new string[] { Carteu.Nom, Carteu.Premon }), Carteu.Ville, Carteu.Code);
                    break;
                case TypeInformation.Reglement:
                    RetourReglement ret = (RetourReglement)DonneeDansListe;
                    Ligne.data[1].donnee = TemplateObjet.API.FormatString.Style(ret.Libelle);
                    break;
                case TypeInformation.SousFamille:
                    RetourSousFamille ssf = (RetourSousFamille)DonneeDansListe;
                    Ligne.data[1].donnee = ProcedureFormatage.PSousFamille(Parametre.CurrentUser.Params, (IDonneeTransform)null, ssf.Code_RFS, ssf.Libelle);
                    break;
                case TypeInformation.Vendeur:
                    RetourVendeur Vend = (RetourVendeur)DonneeDansListe;
                    Ligne.data[1].donnee = ProcedureFormatage.NomVendeur(Parametre.CurrentUser.Params, (IDonneeTransform)null, Convert.ToString(Vend.Code_Vendeur), Vend.Nom, Vend.Premon);
                    break;
                case TypeInformation.Bon:
                    RetourBon Bon = (RetourBon)DonneeDansListe;
                    // CurrentInfo is read-only, so a clone is changed instead: the symbol comes
                    // from the voucher, grouping is removed and the decimal count follows
                    // TailleDecimal. With TailleDecimal 2, 1234.5 is shown as 1234 and 50 without
                    // a thousands separator, with the symbol placed by the culture's currency
                    // pattern, and {2:D} uses the long date pattern.
                    System.Globalization.NumberFormatInfo infobon = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
                    infobon.CurrencySymbol = Bon.Symbole.Trim();
                    infobon.CurrencyGroupSeparator = "";
                    infobon.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                    Ligne.data[1].donnee = string.Format(infobon, "{0} d'un montant de {1:c} valable jusqu'au {2:D}", new object[] { TemplateObjet.EnumDescription.ReturnDescription(Bon.Type_Bon), Bon.Montant, Bon.Date_Validite });
                    break;
                case TypeInformation.CarteInterne:
                    RetourCarteInterne CarteInterne = (RetourCarteInterne)DonneeDansListe;
                    // Same formatting rule as the voucher case, using the card's own currency
                    // symbol.
                    System.Globalization.NumberFormatInfo info = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
                    info.CurrencySymbol = CarteInterne.SymboleMonataire.Trim();
                    info.CurrencyGroupSeparator = "";
                    info.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                    Ligne.data[1].donnee = string.Format(info, "Carte pré-payée d'une valeur de {0:c} valable jusqu'au {1:D}", new object[] { CarteInterne.Valeur, CarteInterne.Date_Validite });
                    break;
            }
        }
    }
}
