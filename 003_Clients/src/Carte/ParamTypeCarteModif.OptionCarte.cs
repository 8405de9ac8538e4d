/*
 * Moves the settings of a card type's selected option between the edit form's controls and the
 * TOptionCarte object, then saves them onto the TTypeCarte record. _Affecte fills the controls
 * from _OptionCarteSelect, branching on whether it is a TRemise, TFidelite or TPoint. The two
 * _Controle_ helpers pad or trim the threshold lists to the chosen level count. Implementation
 * takes the reverse path: it reads the same controls back into _OptionCarteSelect, serialises it
 * to XML in ParamObject, stores the selector lists and rebuilds the shop links. Both methods share
 * _OptionCarteSelect and _Selecteurs, so _OptionCarteSelect must be set before either runs.
 */
using Browse;
using GestionBase;
using GestionBase.ClassWrite;
using Parametrage;
using torbeZo;
using RepGestionBase.Replication;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TemplateRecord;

namespace Clients.Carte
{
    public partial class ParamTypeCarteModif : RecordTClassWrite
    {
        #region Procédures Privées

        /// <summary>
        /// Fills the form from _OptionCarteSelect; with no selected option it returns and leaves
        /// every control as it was. The common fields are set first, then only the block for the
        /// option's runtime type, so controls belonging to the other kinds keep their previous
        /// values.
        /// </summary>
        private void _Affecte()
        {
            if (_OptionCarteSelect == null)
                return;

            TOptionCarte c = _OptionCarteSelect;

            avTypeCarte.SelectedItem = c.ActionCarte;
            // The checkbox shows the inverse of EncodageDefaut, and Implementation inverts it
            // again when saving.
            vCheckCodage.Checked = !c.EncodageDefaut;
            vEncodage.Text = c.FormatCode;
            vCheckAutoEdite.Checked = c.AutoEditeEtiq;

            avValidite.SelectedItem = c.Validite;
            vNumericNbj.ValueInt = c.NbJour;
            vScriptDate.Text = c.ScriptDate;
            vMessageFin.Text = c.MessageFin;

            vCheckFiltre.Checked = c.Filtre;
            extractComponent1.XMLFilter = c.DonneeFiltre;
            vCheckSansSolde.Checked = c.SansSolde;
            vCheckSansRemise.Checked = c.SansRemise;
            vCheckCadeuxSup.Checked = c.GenerationBon;
            vCheckArtErr.Checked = c.ArtErr;

            vCheckAutoChange.Checked = c.AutoModifValidite;

            // The lock is taken on controlArrondi1 itself, so this assignment can't overlap with
            // other code locking the same control, such as the read in Implementation.
            lock (controlArrondi1)
            {
                controlArrondi1.Arrondi = c.Arrondi;
            }

            if (c is TRemise)
            {
                vNumericRemise.Value = (c as TRemise).PourcentageDefaut;
                vCheckForcedef.Checked = (c as TRemise).ForcerPourcentageDefaut;
            }
            else
                if (c is TFidelite)
                {
                    TFidelite f = (c as TFidelite);
                    avFideliteDeclancheur.SelectedItem = f.Declancheur;
                    vFideliteRepate.Checked = f.Repeat;
                    // NbPalier must reach vFidelitePaliers before the lists below are built,
                    // because _Controle_listeFidelite sizes each list from that control's value.
                    vFidelitePaliers.ValueInt = f.NbPalier;
                    vCheckCompteur.Checked = f.CompteurStrict;
                    vCheckResetFidelite.Checked = f.Reset;
                    vCheckdebitapresf.Checked = f.NoDebitEncours;

                    // Each row is {rank starting at 1, value}; Implementation reads the value back
                    // from column 1.
                    ListeFideliteSeuil.Items.Clear();
                    for (int i = 0; i < f.Paliers.Count; i++)
                        ListeFideliteSeuil.Items.Add(new Listes.BListViewItem(new object[]{(i+1),f.Paliers[i]}));

                    _Controle_listeFidelite(ListeFideliteSeuil);

                    vFideliteCadeaux.Checked = f.Cadeau;

                    avFideliteAvantage.SelectedItem = f.Avantage;
                    ListeFideliteCadeaux.Items.Clear();
                    for (int i = 0; i < f.PointCadeaux.Count; i++)
                        ListeFideliteCadeaux.Items.Add(new Listes.BListViewItem(new object[]{(i + 1), f.PointCadeaux[i]}));

                    _Controle_listeFidelite(ListeFideliteCadeaux);

                    // The widget receives the result of the _Selecteurs clone call and is
                    // regenerated synchronously; Implementation later hands its ClassWrites back
                    // to carte.Selecteurs.
                    TWListeFideliteCadeaux.ClassWrites = _Selecteurs.CloneCadeaux();
                    TWListeFideliteCadeaux.GeneListeNonThread();

                    ListFidelitePourcentage.Items.Clear();
                    for (int i = 0; i < f.ListPourcentage.Count; i++)
						ListFidelitePourcentage.Items.Add(new Listes.BListViewItem(new object[]{(i + 1), f.ListPourcentage[i]}));

                    _Controle_listeFidelite(ListFidelitePourcentage);

                    ListFideliteMontant.Items.Clear();
                    for (int i = 0; i < f.ListMontant.Count; i++)
						ListFideliteMontant.Items.Add(new Listes.BListViewItem(new object[]{(i + 1), f.ListMontant[i]}));

                    _Controle_listeFidelite(ListFideliteMontant);

                    vMessageTicket.Text = f.MessageTicket;

                    TWListeFideliteArticle.ClassWrites = _Selecteurs.CloneArticle();
                    TWListeFideliteArticle.GeneListeNonThread();
                    // A single Cheque flag is shown in whichever of two checkboxes matches the
                    // advantage: the amount box for Montant, the percentage box for the two point
                    // kinds, and neither otherwise. Implementation reads it back with the same
                    // mapping.
                    switch (f.Avantage)
                    {
                        case Avantage.Montant:
                            vEnChequeMontant.Checked = f.Cheque;
                            vEnChequeP100.Checked = false;
                            break;
                        case Avantage.PointsConvertis:
                        case Avantage.PointsCadeaux:
                            vEnChequeMontant.Checked = false;
                            vEnChequeP100.Checked = f.Cheque;
                            break;
                        default:
                            vEnChequeMontant.Checked = false;
                            vEnChequeP100.Checked = false;
                            break;
                    }
                }
                else
                    if (c is TPoint)
                    {
                        TPoint f = (c as TPoint);
                        avPointDeclancheur.SelectedItem = f.Declancheur;
                        vPointRepate.Checked = f.Repeat;
                        // Set before ListePointSeuil is built, because _Controle_listePoint sizes
                        // that list from vPointPaliers.
                        vPointPaliers.ValueInt = f.NbPalier;
                        vNCreationCarte.ValueInt = f.PointDefaut;
                        vCheckResetPoint.Checked = f.Reset;
                        vCheckResetPointPoint.Checked = f.ResetPoint;
                        vCheckdebitapresp.Checked = f.NoDebitEncours;
                        vCheckPointFlottant.Checked = f.PointFlottant;
                        vNumericMois.Value = f.NMoisPointFlottant;
                        vCheckVenteEnPoint.Checked = f.VenteEnPoint;
                        vAPoint.Value = f.APoint;
                        vPointMin.ValueInt = f.PointMin;
                        vCptMin.ValueInt = f.CptMin;
                        vVenteUniqueEnPoint.Checked = f.VenteUniquePoint;
                        
                        // Each threshold row is {rank, first value, second value}, taken from the
                        // two-entry inner lists of Paliers.
                        ListePointSeuil.Items.Clear();
                        for (int i = 0; i < f.Paliers.Count; i++)
                            ListePointSeuil.Items.Add(new Listes.BListViewItem(new object[] { (i + 1), f.Paliers[i][0], f.Paliers[i][1] }));
                        _Controle_listePoint(ListePointSeuil);

                        vPointCadeaux.Checked = f.Cadeau;
                        vPointMontant.Checked = f.Montant;
                        vPointPourcentage.Checked = f.Pourcentage;
                        // The one Cheque flag feeds both checkboxes; Implementation saves true if
                        // either is ticked.
                        vEnChequeCadeaux.Checked = f.Cheque;
                        vEnChequeCadeauxP.Checked =  f.Cheque;
                        
                        TWListePointCadeaux.ClassWrites = _Selecteurs.CloneCadeaux();
                        TWListePointCadeaux.GeneListeNonThread();

                        // Amount and percentage rows carry no rank column, so their two values sit
                        // in columns 0 and 1. Unlike the thresholds, these lists are not resized
                        // to the level count.
                        ListPointMontant.Items.Clear();
                        for (int i = 0; i < f.ListMontant.Count; i++)
                            ListPointMontant.Items.Add(new Listes.BListViewItem(new object[]{f.ListMontant[i][0], f.ListMontant[i][1]}));

                        ListPointPourcentage.Items.Clear();
                        for (int i = 0; i < f.ListPourcentage.Count; i++)
                            ListPointPourcentage.Items.Add(new Listes.BListViewItem(new object[] { f.ListPourcentage[i][0], f.ListPourcentage[i][1] }));
                    }
        }

        /// <summary>
        /// Makes the list hold exactly vFidelitePaliers.ValueInt rows, removing from the end or
        /// appending {next rank, 0}; existing rows keep their values. Example: with 3 levels, a
        /// 5-row list loses rows 5 and then 4, while a 1-row list gains {2, 0} and {3, 0}. A level
        /// count of 0 empties the list.
        /// </summary>
        private void _Controle_listeFidelite(Listes.BListView liste)
        {
            if (liste.Items.Count > vFidelitePaliers.ValueInt)
            {
                while (liste.Items.Count > vFidelitePaliers.ValueInt)
                    liste.Items.RemoveAt(liste.Items.Count - 1);
            }
            else
                if (liste.Items.Count < vFidelitePaliers.ValueInt)
                {
                    while (liste.Items.Count < vFidelitePaliers.ValueInt)
                        liste.Items.Add(new Listes.BListViewItem(new object[] { liste.Items.Count + 1, 0 }));
                }
        }
		/// <summary>
		/// Same sizing rule for the point thresholds, measured against vPointPaliers and padded
		/// with three-column rows {next rank, 0, 0}.
		/// </summary>
		private void _Controle_listePoint(Listes.BListView liste)
		{
			if(liste.Items.Count>vPointPaliers.ValueInt)
			{
				while(liste.Items.Count>vPointPaliers.ValueInt)
                    liste.Items.RemoveAt(liste.Items.Count-1);
			}
			else
				if(liste.Items.Count<vPointPaliers.ValueInt)
				{
					while(liste.Items.Count<vPointPaliers.ValueInt)
                        liste.Items.Add(new Listes.BListViewItem(new object[] { liste.Items.Count + 1, 0, 0 }));
				}
		}

        #endregion

		#region Procédures Héritées

		/// <summary>
		/// Writes the form back into _OptionCarteSelect and then onto TModule. The cast to
		/// TTypeCarte throws InvalidCastException for any other type. _OptionCarteSelect must be
		/// non-null here, because its fields are assigned without a check.
		/// </summary>
		protected override void Implementation(TClassWrite TModule)
		{
		    TTypeCarte carte = (TTypeCarte) TModule;

			TOptionCarte f = _OptionCarteSelect;

            f.ActionCarte = (TypeCarte)avTypeCarte.SelectedItem;
			// Inverse of the checkbox, matching the load in _Affecte.
			f.EncodageDefaut = !vCheckCodage.Checked;
			f.FormatCode = vEncodage.Text;
			f.AutoEditeEtiq = vCheckAutoEdite.Checked;

			f.Validite = (Validite)avValidite.SelectedItem;
			f.NbJour = vNumericNbj.ValueInt;
			f.ScriptDate = vScriptDate.Text;
			f.MessageFin = vMessageFin.Text;

			f.Filtre = vCheckFiltre.Checked;
			f.DonneeFiltre = extractComponent1.XMLFilter;
			f.SansSolde = vCheckSansSolde.Checked;
			f.SansRemise = vCheckSansRemise.Checked;
			f.GenerationBon = vCheckCadeuxSup.Checked;
			f.ArtErr = vCheckArtErr.Checked;
			f.AutoModifValidite = vCheckAutoChange.Checked;

			lock (controlArrondi1)
			{
				f.Arrondi = controlArrondi1.Arrondi;
			}


			// Only one branch runs: a TRemise stores its default percentage and whether that
			// percentage is forced.
			if(f is TRemise)
			{
				(f as TRemise).PourcentageDefaut = vNumericRemise.Value;
				(f as TRemise).ForcerPourcentageDefaut = vCheckForcedef.Checked;
			}
			else
				if(f is TFidelite)
			{
                TFidelite d = (f as TFidelite);
				d.Declancheur = (Declancheur)avFideliteDeclancheur.SelectedItem;
				d.Repeat = vFideliteRepate.Checked;
				d.NbPalier = vFidelitePaliers.ValueInt;
				d.CompteurStrict = vCheckCompteur.Checked;
				d.Reset = vCheckResetFidelite.Checked;
				d.NoDebitEncours = vCheckdebitapresf.Checked;

                // Each list is cleared and refilled from the grid's column 1. Convert.ToDecimal
                // turns a null cell into 0 and throws FormatException on text that is not a
                // number, which leaves the option partly updated.
                d.Paliers.Clear();
				for(int i=0;i<ListeFideliteSeuil.Items.Count;i++)
					d.Paliers.Add(Convert.ToDecimal(ListeFideliteSeuil.Items[i].data[1].donnee));

				d.Cadeau = vFideliteCadeaux.Checked;

				d.Avantage = (Avantage)avFideliteAvantage.SelectedItem;
				d.PointCadeaux.Clear();
				for (int i = 0; i < ListeFideliteCadeaux.Items.Count; i++)
					d.PointCadeaux.Add(Convert.ToDecimal(ListeFideliteCadeaux.Items[i].data[1].donnee));

				d.ListPourcentage.Clear();
				for (int i = 0; i < ListFidelitePourcentage.Items.Count; i++)
					d.ListPourcentage.Add(Convert.ToDecimal(ListFidelitePourcentage.Items[i].data[1].donnee));

				d.ListMontant.Clear();
				for (int i = 0; i < ListFideliteMontant.Items.Count; i++)
					d.ListMontant.Add(Convert.ToDecimal(ListFideliteMontant.Items[i].data[1].donnee));

				d.MessageTicket = vMessageTicket.Text;

                // Hands the edited gift and article lists back to the card's selectors; the card
                // number is stamped on them further down.
                carte.Selecteurs.Implementation(TWListeFideliteCadeaux.ClassWrites, TWListeFideliteArticle.ClassWrites);

				// Only the checkbox matching the chosen advantage is kept, so a box ticked under
				// another advantage is ignored, and any other advantage forces Cheque to false.
				switch(d.Avantage)
				{
                        case Avantage.Montant:
					    d.Cheque = vEnChequeMontant.Checked;
						break;
                    case Avantage.PointsCadeaux:
                    case Avantage.PointsConvertis:
						d.Cheque = vEnChequeP100.Checked;
						break;
					default:
						d.Cheque = false;
						break;
				}
			}
					else
						if(f is TPoint)
					{
					TPoint p = (f as TPoint);
					p.Declancheur = (Declancheur)avPointDeclancheur.SelectedItem;
					p.Repeat = vPointRepate.Checked;
					p.NbPalier = vPointPaliers.ValueInt;
					p.PointDefaut = vNCreationCarte.ValueInt;
					p.Reset = vCheckResetPoint.Checked;
					p.ResetPoint = vCheckResetPointPoint.Checked;
					p.NoDebitEncours = vCheckdebitapresp.Checked;
					p.PointFlottant = vCheckPointFlottant.Checked;
					p.NMoisPointFlottant = vNumericMois.ValueInt;
					p.VenteEnPoint = vCheckVenteEnPoint.Checked;
					p.APoint = vAPoint.Value;
					p.PointMin = vPointMin.ValueInt;
					p.CptMin = vCptMin.ValueInt;
					p.VenteUniquePoint = vVenteUniqueEnPoint.Checked;

                    // Each grid row becomes a two-entry list [first value, second value]; the rank
                    // in column 0 is dropped.
                    p.Paliers.Clear();
					for(int i=0;i<ListePointSeuil.Items.Count;i++)
					{
						List<decimal> l = new List<decimal>();
						l.Add(Convert.ToDecimal(ListePointSeuil.Items[i].data[1].donnee));
						l.Add(Convert.ToDecimal(ListePointSeuil.Items[i].data[2].donnee));
                        p.Paliers.Add(l);
					}

					p.Cadeau = vPointCadeaux.Checked;
					p.Montant = vPointMontant.Checked;
					p.Pourcentage = vPointPourcentage.Checked;

					// Either checkbox counts, since _Affecte shows the one flag in both.
					p.Cheque = vEnChequeCadeaux.Checked || vEnChequeCadeauxP.Checked;

					p.ListMontant.Clear();
					for(int i=0;i<ListPointMontant.Items.Count;i++)
					{
						List<decimal> l = new List<decimal>();
						// These grids have no rank column, so values come from columns 0 and 1.
						l.Add(Convert.ToDecimal(ListPointMontant.Items[i].data[0].donnee));
						l.Add(Convert.ToDecimal(ListPointMontant.Items[i].data[1].donnee));
						p.ListMontant.Add(l);
					}

					p.ListPourcentage.Clear();

					for(int i=0;i<ListPointPourcentage.Items.Count;i++)
					{
						List<decimal> l = new List<decimal>();
						l.Add(Convert.ToDecimal(ListPointPourcentage.Items[i].data[0].donnee));
						l.Add(Convert.ToDecimal(ListPointPourcentage.Items[i].data[1].donnee));
						p.ListPourcentage.Add(l);
					}

                    // Only the gift list is passed for points; this branch has no article list.
                    carte.Selecteurs.Implementation(TWListePointCadeaux.ClassWrites);
					}

		    // These card fields are set after the option branch, whatever the option's kind.
		    carte.Libelle = vLibelle.Text;
            carte.FormatDefUID = customReportDefParam1.SelectedUID;
		    // Serialised only after every option field above is assigned, so the XML holds the
		    // edited values; moving this line earlier would store the old ones.
		    carte.ParamObject = new SerialiseurOption(f).ToXml();
            var noInterne = carte.No_Interne;
            // Stamps every selector, including those just handed in by Selecteurs.Implementation,
            // with this card's internal number.
            foreach (TSelecteur s in carte.Selecteurs)
		    {
		        s.No_TypeCarte = noInterne;
		    }

            // The shop links are rebuilt from scratch, with one TCarteMagasin for each value from
            // GetListMags, each pointing at this card. An empty selection leaves the card with no
            // shop links.
            carte.CarteMagasins.Clear();
            foreach (var m in avMultiMagasin.GetListMags())
            {
                var cm = new TCarteMagasin
                {
                    No_Magasin = m,
                    No_TypeCarte = noInterne
                };
                carte.CarteMagasins.Add(cm);
            }
		}

        /// <summary>
        /// Builds the delete instruction for this card type by reference, passing the quarantine
        /// argument straight to Delete.TypeCarte.
        /// </summary>
        protected override Instruction InstructionDelete(string reference, string Quarantaine)
        {
            return Delete.TypeCarte(reference, Quarantaine);
        }

        #endregion
    }
}
