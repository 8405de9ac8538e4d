/*
 * Lists store mapping records in an editable grid and keeps each row's record in step with what
 * the user types or ticks. Row filling puts the store code, name, city and company, plus the
 * active check, in column 0, and five editable store codes in columns 1 to 5. It stores the
 * RefMagasins record itself in cell 6, which the other handlers read to find the record behind a
 * row. Check decides whether any active store carries the codes an export type needs and, if so,
 * shows a hotspot marker. Every handler closes that marker first, so it lasts only until the next
 * change.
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
using ElneVel;
using Referencier.TableRef;
using AvForm.VirtualForms;
using AvForm;
using mellaNia.TacheCron;
using mellaNia;
using LienSGBDM;


namespace Referencier.Utilitaires
{
    class BMagasin : BrowseMem<RefMagasins>
    {

        /// <summary>
        /// Marker created by Check when it succeeds; null at any other time.
        /// </summary>
        VCtrlHotSpot _VCtrlHotSpot1;

        public BMagasin()
        {
            this.AppelLigneParLigne += new BrowseMem<RefMagasins>.TAppelLigneParLigne(BMagasin_AppelLigneParLigne);
            this.EvCheckBoxChange += new System.EventHandler<Listes.EventArgsCheckBox>(BMagasin_EvCheckBoxChange);
            this.ValideChampSaisie += new BListView.PEdit(BMagasin_ValideChampSaisie);
        }

        /// <summary>
        /// Writes the edited value straight into the record found in cell 6, choosing the field by
        /// the column's Index; columns outside 1 to 5 change nothing. The value is cast to string,
        /// so each editing control must supply one.
        /// </summary>
        void BMagasin_ValideChampSaisie(object sender, EventArgsEdit e)
        {
            RefMagasins donneeDansListe = (RefMagasins)Items[e.Ligne].data[6].donnee;
            switch (this.Columns[e.Colonne].Index)
            {
                case 1:

                    donneeDansListe.Magasin.IdentificationDuMagasin = (string)e.ControlSaisie.Donnee;

                    break;
                case 2:

                    donneeDansListe.Magasin.CodeInterne_API = (string)e.ControlSaisie.Donnee;

                    break;
                case 3:

                    donneeDansListe.Magasin.CodeArticle_ZZZ = (string)e.ControlSaisie.Donnee;


                    break;
                case 4:

                    donneeDansListe.Magasin.CodeVte_FG = (string)e.ControlSaisie.Donnee;


                    break;
                case 5:

                    donneeDansListe.Magasin.Code_X47 = (string)e.ControlSaisie.Donnee;

                    break;
            }

            if (this._VCtrlHotSpot1 != null)
                _VCtrlHotSpot1.Close();
            _VCtrlHotSpot1 = null;

        }

        void BMagasin_EvCheckBoxChange(object sender, EventArgsCheckBox e)
        {
            // Resyncs Actif for every row from its checkbox, not only for the row that was
            // clicked, so all records match the display after any click.
            for (int i = 0; i < this.Items.Count; i++)
            {
                ((RefMagasins)((BListViewItem)this.Items[i]).data[6].donnee).Magasin.Actif = (((BListViewItem)this.Items[i]).data[0].Check == CheckState.Checked);
            }

            if (this._VCtrlHotSpot1 != null)
                _VCtrlHotSpot1.Close();
            _VCtrlHotSpot1 = null;
        }

        void BMagasin_AppelLigneParLigne(List<RefMagasins> Liste, RefMagasins DonneeDansListe, BListViewItem Ligne)
        {
            Ligne.data[0].donnee = new object[] { DonneeDansListe.Code_Magasin, DonneeDansListe.Nom, DonneeDansListe.Ville, DonneeDansListe.Societe };
            // With a licence allowing at most one store, each store is forced active and ticked,
            // and the record itself is updated, not just the display.
            if (LienSGBDM.SGBDM.Replicateur.CurrentLicence.Magasins <= 1)
            {
                DonneeDansListe.Magasin.Actif = true;
                Ligne.data[0].Check = CheckState.Checked;
            }
            else
                if (DonneeDansListe.Magasin.Actif == true)
                    Ligne.data[0].Check = CheckState.Checked;
                else
                    Ligne.data[0].Check = CheckState.Unchecked;

            Ligne.data[1].donnee = DonneeDansListe.Magasin.IdentificationDuMagasin;
            Ligne.data[2].donnee = DonneeDansListe.Magasin.CodeInterne_API;
            Ligne.data[3].donnee = DonneeDansListe.Magasin.CodeArticle_ZZZ;
            Ligne.data[4].donnee = DonneeDansListe.Magasin.CodeVte_FG;
            Ligne.data[5].donnee = DonneeDansListe.Magasin.Code_X47;
            // Cell 6 must hold the record: the edit handler, the checkbox handler and Check all
            // cast it back to RefMagasins.
            Ligne.data[6].donnee = DonneeDansListe;


            if (this._VCtrlHotSpot1 != null)
                _VCtrlHotSpot1.Close();
            _VCtrlHotSpot1 = null;

        }

        /// <summary>
        /// Returns true if at least one active row has a non-empty identifier. For Commande, an
        /// active row with a non-empty API or ZZZ code also counts; for Facture, a non-empty FG or
        /// X47 code counts. Example: a single active row with an empty identifier and only
        /// CodeInterne_API set passes for Commande but fails for Facture.
        /// </summary>
        public bool Check(mellaNia.ExportationEDI.TypeExportEdit TypeExportEdit)
        {
            if (this._VCtrlHotSpot1 != null)
                _VCtrlHotSpot1.Close();
            _VCtrlHotSpot1 = null;
         
            bool Actif = false;

            foreach (BListViewItem iListBvItem in this.Items)
            {
                RefMagasins donnee = ((RefMagasins)iListBvItem.data[6].donnee);
                if(donnee.Magasin.Actif && donnee.Magasin.IdentificationDuMagasin != "")
                    Actif = true;

                switch (TypeExportEdit)
                {
                    case mellaNia.ExportationEDI.TypeExportEdit.Commande:
                        if (donnee.Magasin.Actif && (donnee.Magasin.CodeInterne_API != "" || donnee.Magasin.CodeArticle_ZZZ != ""))
                            Actif = true;
                    break;

                    case mellaNia.ExportationEDI.TypeExportEdit.Facture:
                         if (donnee.Magasin.Actif && (donnee.Magasin.CodeVte_FG != "" || donnee.Magasin.Code_X47!=""))
                            Actif = true;
                    break;
                }
            }

            // The marker is created only on success, attached to this list; a failed check leaves
            // none.
            if(Actif)
                _VCtrlHotSpot1 = new VCtrlHotSpot(
                                                this,
                                                0x09000001);

            return Actif;
        }
    }
}
