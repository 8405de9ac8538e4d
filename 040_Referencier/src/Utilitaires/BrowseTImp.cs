/*
 * Shows the available import file types as a two-column list: the description of each import kind
 * and its file type, which can be edited. Rows whose kind has no description for the current
 * culture are hidden by the row filter. When not in design mode and the licence has the TestCaseId
 * option, a grey text style is registered and EDI_SIPARG rows are drawn with it.
 */
using System.Collections.Generic;
using LoadResources;
using Listes;
using System.Windows.Forms;
using System.Drawing.Design;
using DesignProgress;
using AvControl;
using Parametre;
using Referencier.Parametrages;
using IOLicence;
using AvTextBox;
using GestionBase;
using System.Drawing;
using ElneVel;
using static mellaNia.TacheCron.CronArgsImportation;
using TemplateObjet;
using TemplateRecord;
using LienSGBDM;


namespace Referencier.Utilitaires
{
    public class BrowseTImp : BrowseMem<ImportFile>
    {
        /// <summary>
        /// Index of the grey style in StyleCase; -1 means it was never registered and rows keep the
        /// default look.
        /// </summary>
        int _IndexStyleGray = -1;

        public BrowseTImp()
        {
            this.AppelLigneParLigne += new TAppelLigneParLigne(BrowseTImp_AppelLigneParLigne);
            this.ControleLigneParLigne += new TControleLigneParLigne(BrowseTImp_ControleLigneParLigne);
            // The licence is not queried in design mode, so the grey style is never added there.
            if (!Parametre.Params.DesignMode)
            {
                if(SGBDM.Replicateur.CurrentLicence.HaveOption(IOLicenceOptions.TestCaseId))
                {
                    BStyle b = new BStyle(this);
                    b.EcritureStyleDefaut = false;
                    b.FixFont = false;
                    b.ForeColor = Color.DarkGray;
                    this._IndexStyleGray = this.StyleCase.Add(b);
                }
            }

            // Column 0 carries the row checkbox and column 1 is the only editable one. Both
            // columns use the same 8.25 point font for all three font settings and start 100 wide.
            BColumnHeader colHead1 = new BColumnHeader();
            colHead1.CheckBox = true;
            colHead1.ColFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead1.ColForeColor = System.Drawing.Color.Black;
            colHead1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead1.ForeColor = SystemColors.ControlText;
            colHead1.IconPackImg = null;
            colHead1.ListView = this;
            colHead1.MargeColumn = new Rectangle(0, 0, 0, 0);
            colHead1.PosIndex = 0;
            colHead1.SFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead1.Text = LoadPack.Translate("Types importations");
            colHead1.Width = 100;
            BColumnHeader colHead2 = new BColumnHeader();
            colHead2.CheckBox = false;
            colHead2.ColFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead2.ColForeColor = System.Drawing.Color.Black;
            colHead2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead2.ForeColor = SystemColors.ControlText;
            colHead2.IconPackImg = null;
            colHead2.ListView = this;
            colHead2.MargeColumn = new Rectangle(0, 0, 0, 0);
            colHead2.PosIndex = 1;
            colHead2.SFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            colHead2.Text = LoadPack.Translate("Types de fichier");
            colHead2.Width = 100;
            colHead2.ColonneEdit = true;
            this.Columns.AddRange(new BColumnHeader[] { colHead1, colHead2 });
        }

        /// <summary>
        /// A row is shown only when its import kind has a description in the current culture; an
        /// empty result hides it.
        /// </summary>
        void BrowseTImp_ControleLigneParLigne(List<ImportFile> Liste, ImportFile DonneeDansListe, ref bool AfficherLigne)
        {
            if(EnumDescription.ReturnDescriptionIfExists(LoadPack.CurrentCulture, DonneeDansListe.TImp)!="")
                AfficherLigne = true;
            else
                AfficherLigne = false;
        }

        void BrowseTImp_AppelLigneParLigne(List<ImportFile> Liste, ImportFile DonneeDansListe, BListViewItem Ligne)
        {
            Ligne.data[0].donnee = EnumDescription.ReturnDescription(DonneeDansListe.TImp);
            Ligne.data[1].donnee = DonneeDansListe.TypeFile;
            // The ImportFile itself is kept in cell 2, after the two displayed columns.
            Ligne.data[2].donnee = DonneeDansListe;
            // Greying needs both the registered style and the EDI_SIPARG kind; all three cells
            // then get the same appearance.
            if (this._IndexStyleGray >= 0)
                if(DonneeDansListe.TImp == ImportFile.TypeImport.EDI_SIPARG)
                {
                     Ligne.data[0].Apparence = this._IndexStyleGray;
                     Ligne.data[1].Apparence = this._IndexStyleGray;
                     Ligne.data[2].Apparence = this._IndexStyleGray;
                }
        }
    }
}
