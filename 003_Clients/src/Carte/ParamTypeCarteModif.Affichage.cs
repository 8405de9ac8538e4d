/*
 * Keeps the card-type editing form's controls in step with its current selections.
 * _ControlAffichage reads the encoding, validity, filter, card type, trigger and advantage
 * choices, then enables, shows, checks or moves controls and tab pages to match. Each handler
 * below either calls it directly or, for a card type change, first swaps the object in
 * _OptionCarteSelect, clears _Selecteurs and calls _Affecte before recomputing the layout. Tab
 * pages are added or removed only after an IndexOf check, so the method can run any number of
 * times without duplicating a page or removing one that is absent. The remaining handlers rerun
 * list checks or pass a context to list browses being created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RepGestionBase;
using RepCommon;
using TemplateRecord;
using RepClient;
using AvControl;
using VReport;
using LoadResources;
using torbeZo;
using Browse;

namespace Clients.Carte
{
	public partial class ParamTypeCarteModif : TemplateRecord.RecordTClassWrite
	{
		#region<<Affichage>>
        /// <summary>
        /// Derives every enable, visibility and tab state from the current selections alone, so two
        /// calls in a row leave the same form. The enum casts expect each combo to hold a selected
        /// item of its enum; unboxing a null SelectedItem throws.
        /// </summary>
        private void _ControlAffichage()
        {
            // Only Enabled follows the checkbox; the encoding value itself is left untouched, so a
            // previous choice survives unticking and ticking again.
            if (vCheckCodage.Checked)
            {
                vEncodage.Enabled = true;
            }
            else
            {
                vEncodage.Enabled = false;
            }
            // Absolu shows the fixed-date controls and hides the day count; Relatif and FixRelatif
            // do the reverse. FixRelatif also forces auto change on and locks it, while any other
            // value unchecks it, locks it and hides every date control.
            switch ((Validite)avValidite.SelectedItem)
            {
                case Validite.Absolu:
                    vFix.Visible = true;
                    vNbj.Visible = false;
                    vNumericNbj.Visible = false;
                    vScriptDate.Visible = true;
                    // Absolu and Relatif unlock the checkbox but keep whatever value it had,
                    // including a tick forced earlier by FixRelatif.
                    vCheckAutoChange.Enabled = true;
                    break;
                case Validite.Relatif:
                    vCheckAutoChange.Enabled = true;
                    vFix.Visible = false;
                    vNbj.Visible = true;
                    vNumericNbj.Visible = true;
                    vScriptDate.Visible = false;
                    break;
                case Validite.FixRelatif:
                    vCheckAutoChange.Checked = true;
                    vCheckAutoChange.Enabled = false;
                    vFix.Visible = false;
                    vNbj.Visible = true;
                    vNumericNbj.Visible = true;
                    vScriptDate.Visible = false;
                    break;
                default:
                    // Unchecked as well as disabled so no auto-change setting stays on for an
                    // unrecognised validity.
                    vCheckAutoChange.Checked = false;
                    vCheckAutoChange.Enabled = false;
                    vFix.Visible = false;
                    vNbj.Visible = false;
                    vNumericNbj.Visible = false;
                    vScriptDate.Visible = false;
                    break;
            }
            // Unticking disables the filter button and the related checkbox but leaves their
            // values as they were.
            if (vCheckFiltre.Checked)
            {
                filtreBouton1.Enabled = true;
                vCheckArtErr.Enabled = true;
            }
            else
            {
                filtreBouton1.Enabled = false;
                vCheckArtErr.Enabled = false;
            }
            // Each card type owns one of the vFidelite, vPoint and vRemise pages: the matching
            // page is added, the other two are removed, and the default removes all three.
            // TabPages.Add appends, so a page removed and then added again moves to the end of the
            // tab strip.
            switch ((TypeCarte)avTypeCarte.SelectedItem)
            {
                case TypeCarte.Fidelite:
                    // Enabled up front so that Quantite and Montant are the only triggers below
                    // that disable and uncheck it; Article, Passage, Solde and the default leave
                    // it enabled.
                    vCheckdebitapresf.Enabled = true;
                    if (vTabTypeCarte.TabPages.IndexOf(vRemise) >= 0)
                        vTabTypeCarte.TabPages.Remove(vRemise);
                    if (vTabTypeCarte.TabPages.IndexOf(vPoint) >= 0)
                        vTabTypeCarte.TabPages.Remove(vPoint);
                    if (vTabTypeCarte.TabPages.IndexOf(vFidelite) < 0)
                        vTabTypeCarte.TabPages.Add(vFidelite);
                    // The trigger sets the threshold column's caption and format: article and
                    // passage counts use whole numbers, Montant and Solde a decimal comma. Any
                    // other trigger disables the threshold and advantage controls and blanks the
                    // caption.
                    switch ((Declancheur)avFideliteDeclancheur.SelectedItem)
                    {
                        case Declancheur.Quantite:
                            vCheckdebitapresf.Enabled = false;
                            vCheckdebitapresf.Checked = false;
                            bFideliteSeuil.Text = LoadPack.Translate("Nombre d'articles");
                            bFideliteSeuil.FormatChamp = ColumnCasing.Entier;
                            // Invalidate makes the list repaint so the new caption and number
                            // format show at once.
                            ListeFideliteSeuil.Invalidate();
                            vFideliteRepate.Enabled = true;
                            vFidelitePaliers.Enabled = true;
                            ListeFideliteSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            break;
                        case Declancheur.Article:
                            // Article shares the Quantite caption and format but, unlike Quantite,
                            // leaves vCheckdebitapresf enabled.
                            bFideliteSeuil.Text = LoadPack.Translate("Nombre d'articles");
                            bFideliteSeuil.FormatChamp = ColumnCasing.Entier;
                            ListeFideliteSeuil.Invalidate();
                            vFideliteRepate.Enabled = true;
                            vFidelitePaliers.Enabled = true;
                            ListeFideliteSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            break;
                        case Declancheur.Passage:
                            bFideliteSeuil.Text = LoadPack.Translate("Nombre de passages");
                            bFideliteSeuil.FormatChamp = ColumnCasing.Entier;
                            ListeFideliteSeuil.Invalidate();
                            vFideliteRepate.Enabled = true;
                            vFidelitePaliers.Enabled = true;
                            ListeFideliteSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            break;
                        case Declancheur.Montant:
                            vCheckdebitapresf.Enabled = false;
                            vCheckdebitapresf.Checked = false;
                            bFideliteSeuil.Text = LoadPack.Translate("Montant");
                            bFideliteSeuil.FormatChamp = ColumnCasing.Decimalcomma;
                            ListeFideliteSeuil.Invalidate();
                            vFideliteRepate.Enabled = true;
                            vFidelitePaliers.Enabled = true;
                            ListeFideliteSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            break;
                        case Declancheur.Solde:
                            // Solde uses the same caption and decimal format as Montant but keeps
                            // vCheckdebitapresf enabled.
                            bFideliteSeuil.Text = LoadPack.Translate("Montant");
                            bFideliteSeuil.FormatChamp = ColumnCasing.Decimalcomma;
                            ListeFideliteSeuil.Invalidate();
                            vFideliteRepate.Enabled = true;
                            vFidelitePaliers.Enabled = true;
                            ListeFideliteSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            break;
                        default:
                            vFideliteRepate.Enabled = false;
                            vFidelitePaliers.Enabled = false;
                            ListeFideliteSeuil.Enabled = false;
                            vFideliteAvantage.Enabled = false;
                            // Only the caption is cleared; FormatChamp keeps whatever format the
                            // last trigger set.
                            bFideliteSeuil.Text = "";
                            break;
                    }
                    // The counter option is unlocked only for Passage or Article; for any other
                    // trigger, including none, it is also unchecked so an earlier tick does not
                    // persist while locked.
                    if ((Declancheur)avFideliteDeclancheur.SelectedItem == Declancheur.Passage
                        || (Declancheur)avFideliteDeclancheur.SelectedItem == Declancheur.Article)
                    {
                        vCheckCompteur.Enabled = true;
                    }
                    else
                    {
                        vCheckCompteur.Enabled = false;
                        vCheckCompteur.Checked = false;
                    }
                    // The gifts page follows this checkbox alone, whatever advantage is chosen
                    // below.
                    if (vFideliteCadeaux.Checked)
                    {
                        if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabCadeaux) < 0)
                        {
                            vFideliteTabAvantage.TabPages.Add(vFideliteTabCadeaux);
                        }
                    }
                    else
                    {
                        if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabCadeaux) >= 0)
                        {
                            vFideliteTabAvantage.TabPages.Remove(vFideliteTabCadeaux);
                        }
                    }
                    // At most one of the message, fixed-amount, percentage and article pages stays
                    // on vFideliteTabAvantage: each case adds its own and removes the other three.
                    // Only Cadeaux and Bonpromotion, which share the percentage page, add the
                    // rounding page vTArrondi; every other advantage removes it.
                    switch ((Avantage)avFideliteAvantage.SelectedItem)
                    {
                        case Avantage.Cadeaux:
                        case Avantage.Bonpromotion:
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMessage) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMessage);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMontanFix) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMontanFix);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabP100) < 0)
                            {
                                vFideliteTabAvantage.TabPages.Add(vFideliteTabP100);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabSArticle) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabSArticle);
                            }
                            // vTArrondi sits on the outer vTabTypeCarte control, not on
                            // vFideliteTabAvantage, so it is checked against that collection.
                            if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) < 0)
                            {
                                vTabTypeCarte.TabPages.Add(vTArrondi);
                            }
                            break;
                        // Fixed amount swaps in its own page and drops vTArrondi, so rounding is
                        // offered only alongside the percentage page.
                        case Avantage.MontantFix:
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMessage) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMessage);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMontanFix) < 0)
                            {
                                vFideliteTabAvantage.TabPages.Add(vFideliteTabMontanFix);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabP100) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabP100);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabSArticle) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabSArticle);
                            }
                            if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                            {
                                vTabTypeCarte.TabPages.Remove(vTArrondi);
                            }
                            break;
                        case Avantage.ArticleRemise:
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMessage) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMessage);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMontanFix) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMontanFix);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabP100) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabP100);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabSArticle) < 0)
                            {
                                vFideliteTabAvantage.TabPages.Add(vFideliteTabSArticle);
                            }
                            if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                            {
                                vTabTypeCarte.TabPages.Remove(vTArrondi);
                            }
                            break;
                        case Avantage.Message:
                            // Message is the only advantage that shows the message page.
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMessage) < 0)
                            {
                                vFideliteTabAvantage.TabPages.Add(vFideliteTabMessage);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMontanFix) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMontanFix);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabP100) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabP100);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabSArticle) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabSArticle);
                            }
                            if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                            {
                                vTabTypeCarte.TabPages.Remove(vTArrondi);
                            }
                            break;
                        // An unrecognised advantage removes all four pages, leaving only the gifts
                        // page, when ticked, on the inner tab control.
                        default:
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMessage) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMessage);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabMontanFix) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabMontanFix);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabP100) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabP100);
                            }
                            if (vFideliteTabAvantage.TabPages.IndexOf(vFideliteTabSArticle) >= 0)
                            {
                                vFideliteTabAvantage.TabPages.Remove(vFideliteTabSArticle);
                            }
                            if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                            {
                                vTabTypeCarte.TabPages.Remove(vTArrondi);
                            }
                            break;
                    }
                    break;
                // Point cards show only vPoint and start by removing vTArrondi; it is added back
                // below only when the percentage option is ticked, so with percentage ticked every
                // call moves vTArrondi to the end of the tabs.
                case TypeCarte.Point:
                    if (vTabTypeCarte.TabPages.IndexOf(vRemise) >= 0)
                        vTabTypeCarte.TabPages.Remove(vRemise);
                    if (vTabTypeCarte.TabPages.IndexOf(vPoint) < 0)
                        vTabTypeCarte.TabPages.Add(vPoint);
                    if (vTabTypeCarte.TabPages.IndexOf(vFidelite) >= 0)
                        vTabTypeCarte.TabPages.Remove(vFidelite);
                    if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                        vTabTypeCarte.TabPages.Remove(vTArrondi);
                    // Enabled here and disabled again only by the Quantite and Montant triggers,
                    // the same rule as vCheckdebitapresf on fidelity cards.
                    vCheckdebitapresp.Enabled = true;
                    // Same caption and format rules as the fidelity trigger, applied to the point
                    // threshold column; each case also sets vFideliteAvantage along with
                    // vPointAvantage.
                    switch ((Declancheur)avPointDeclancheur.SelectedItem)
                    {
                        case Declancheur.Quantite:
                            vCheckdebitapresp.Enabled = false;
                            vCheckdebitapresp.Checked = false;
                            bPointSeuil.Text = LoadPack.Translate("Nombre d'articles");
                            bPointSeuil.FormatChamp = ColumnCasing.Entier;
                            ListePointSeuil.Invalidate();
                            vPointRepate.Enabled = true;
                            vPointPaliers.Enabled = true;
                            ListePointSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            vPointAvantage.Enabled = true;
                            break;
                        case Declancheur.Article:
                            bPointSeuil.Text = LoadPack.Translate("Nombre d'articles");
                            bPointSeuil.FormatChamp = ColumnCasing.Entier;
                            ListePointSeuil.Invalidate();
                            vPointRepate.Enabled = true;
                            vPointPaliers.Enabled = true;
                            ListePointSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            vPointAvantage.Enabled = true;
                            break;
                        case Declancheur.Passage:
                            bPointSeuil.Text = LoadPack.Translate("Nombre de passages");
                            bPointSeuil.FormatChamp = ColumnCasing.Entier;
                            ListePointSeuil.Invalidate();
                            vPointRepate.Enabled = true;
                            vPointPaliers.Enabled = true;
                            ListePointSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            vPointAvantage.Enabled = true;
                            break;
                        case Declancheur.Montant:
                            vCheckdebitapresp.Enabled = false;
                            vCheckdebitapresp.Checked = false;
                            bPointSeuil.Text = LoadPack.Translate("Montant");
                            bPointSeuil.FormatChamp = ColumnCasing.Decimalcomma;
                            ListePointSeuil.Invalidate();
                            vPointRepate.Enabled = true;
                            vPointPaliers.Enabled = true;
                            ListePointSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            vPointAvantage.Enabled = true;
                            break;
                        case Declancheur.Solde:
                            bPointSeuil.Text = LoadPack.Translate("Montant");
                            bPointSeuil.FormatChamp = ColumnCasing.Decimalcomma;
                            ListePointSeuil.Invalidate();
                            vPointRepate.Enabled = true;
                            vPointPaliers.Enabled = true;
                            ListePointSeuil.Enabled = true;
                            vFideliteAvantage.Enabled = true;
                            vPointAvantage.Enabled = true;
                            break;
                        default:
                            vPointRepate.Enabled = false;
                            vPointPaliers.Enabled = false;
                            ListePointSeuil.Enabled = false;
                            vFideliteAvantage.Enabled = false;
                            bPointSeuil.Text = "";
                            vPointAvantage.Enabled = false;
                            break;
                    }
                    // Point advantages are three independent checkboxes, so any combination of the
                    // gifts, amount and percentage pages can be shown at once.
                    if (vPointCadeaux.Checked)
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabCadeaux) < 0)
                        {
                            vPointTabAvantage.TabPages.Add(vPointTabCadeaux);
                        }
                    }
                    else
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabCadeaux) >= 0)
                        {
                            vPointTabAvantage.TabPages.Remove(vPointTabCadeaux);
                        }
                    }
                    if (vPointMontant.Checked)
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabMontant) < 0)
                        {
                            vPointTabAvantage.TabPages.Add(vPointTabMontant);
                        }
                    }
                    else
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabMontant) >= 0)
                        {
                            vPointTabAvantage.TabPages.Remove(vPointTabMontant);
                        }
                    }
                    // Percentage is the only point advantage that brings the rounding page:
                    // ticking amount and percentage, for example, gives the amount and percentage
                    // pages plus vTArrondi.
                    if (vPointPourcentage.Checked)
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabPourcentage) < 0)
                        {
                            vPointTabAvantage.TabPages.Add(vPointTabPourcentage);
                        }
                        if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) < 0)
                        {
                            vTabTypeCarte.TabPages.Add(vTArrondi);
                        }
                    }
                    else
                    {
                        if (vPointTabAvantage.TabPages.IndexOf(vPointTabPourcentage) >= 0)
                        {
                            vPointTabAvantage.TabPages.Remove(vPointTabPourcentage);
                        }
                        if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                        {
                            vTabTypeCarte.TabPages.Remove(vTArrondi);
                        }
                    }
                    break;
                // Discount cards always show the rounding page alongside vRemise; no trigger or
                // advantage controls are updated for them.
                case TypeCarte.Remise:
                    if (vTabTypeCarte.TabPages.IndexOf(vRemise) < 0)
                        vTabTypeCarte.TabPages.Add(vRemise);
                    if (vTabTypeCarte.TabPages.IndexOf(vPoint) >= 0)
                        vTabTypeCarte.TabPages.Remove(vPoint);
                    if (vTabTypeCarte.TabPages.IndexOf(vFidelite) >= 0)
                        vTabTypeCarte.TabPages.Remove(vFidelite);
                    if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) < 0)
                        vTabTypeCarte.TabPages.Add(vTArrondi);
                    break;
                // With no recognised card type every type page and the rounding page are removed,
                // leaving only the pages this method never touches.
                default:
                    if (vTabTypeCarte.TabPages.IndexOf(vRemise) >= 0)
                        vTabTypeCarte.TabPages.Remove(vRemise);
                    if (vTabTypeCarte.TabPages.IndexOf(vPoint) >= 0)
                        vTabTypeCarte.TabPages.Remove(vPoint);
                    if (vTabTypeCarte.TabPages.IndexOf(vFidelite) >= 0)
                        vTabTypeCarte.TabPages.Remove(vFidelite);
                    if (vTabTypeCarte.TabPages.IndexOf(vTArrondi) >= 0)
                        vTabTypeCarte.TabPages.Remove(vTArrondi);
                    break;
            }
            // vSModele is locked while _Reference equals the empty string; any other value unlocks
            // it.
            if (_Reference == "")
            {
                vSModele.Enabled = false;
            }
            else
            {
                vSModele.Enabled = true;
            }
        }
		#endregion

        #region<<Ecouteurs>>
        /// <summary>
        /// Shared handler for controls whose change only affects the layout; it does nothing beyond
        /// a full recompute.
        /// </summary>
        void _DataChanged(object sender, EventArgs e)
        {
            _ControlAffichage();
        }
        /// <summary>
        /// On a card type change the option object must match the new type: a new TFidelite, TPoint
        /// or TRemise replaces it and _Selecteurs is emptied, but reselecting the type the object
        /// already has keeps both. An unrecognised selection always replaces it with a TOptionCarte
        /// and clears _Selecteurs.
        /// </summary>
        private void avTypeCarte_DataChanged(object sender, EventArgs e)
        {
            switch ((TypeCarte)avTypeCarte.SelectedItem)
            {
                case TypeCarte.Fidelite:
                    // Reads _OptionCarteSelect.ActionCarte, so the field must already hold an
                    // object the first time this handler runs.
                    if (_OptionCarteSelect.ActionCarte != (TypeCarte)avTypeCarte.SelectedItem)
                    {
                        _OptionCarteSelect = new TFidelite();
                        _Selecteurs.Clear();
                    }
                    break;
                case TypeCarte.Point:
                    if (_OptionCarteSelect.ActionCarte != (TypeCarte)avTypeCarte.SelectedItem)
                    {
                        _OptionCarteSelect = new TPoint();
                        _Selecteurs.Clear();
                    }
                    break;
                case TypeCarte.Remise:
                    if (_OptionCarteSelect.ActionCarte != (TypeCarte)avTypeCarte.SelectedItem)
                    {
                        _OptionCarteSelect = new TRemise();
                        _Selecteurs.Clear();
                    }
                    break;
                default:
                    _OptionCarteSelect = new TOptionCarte();
                    _Selecteurs.Clear();
                    break;
            }
            // _Affecte runs on the new or kept option object before the layout is recomputed, so
            // _ControlAffichage sees the form as _Affecte leaves it.
            _Affecte();
            _ControlAffichage();
        }

        /// <summary>
        /// Whenever vFidelitePaliers changes, reruns _Controle_listeFidelite once per list: the
        /// threshold list, then the gifts, percentage and amount lists.
        /// </summary>
        private void vFidelitePaliers_DataChanged(object sender, EventArgs e)
        {
            _Controle_listeFidelite(ListeFideliteSeuil);
            _Controle_listeFidelite(ListeFideliteCadeaux);
            _Controle_listeFidelite(ListFidelitePourcentage);
            _Controle_listeFidelite(ListFideliteMontant);
        }

        /// <summary>
        /// The point variant has no gifts list here, so only the threshold, amount and percentage
        /// lists go through _Controle_listePoint.
        /// </summary>
        private void vPointPaliers_DataChanged(object sender, EventArgs e)
        {
            _Controle_listePoint(ListePointSeuil);
            _Controle_listePoint(ListPointMontant);
            _Controle_listePoint(ListPointPourcentage);
        }

        /// <summary>
        /// Supplies the browse being created with a two-item context: the list's ClassWrites first,
        /// then the selector kind. Both gift lists pass TypeSelecteur.Arrondi.
        /// </summary>
        private void TWListeFideliteCadeaux_EventCreation(object sender, Listes.BrowseEventDataArgs e)
        {
            e.BrowseContext = new object[] { TWListeFideliteCadeaux.ClassWrites, TypeSelecteur.Arrondi };
        }

        /// <summary>
        /// Same context shape as the gift list, differing only in the selector kind,
        /// TypeSelecteur.Article.
        /// </summary>
        private void TWListeFideliteArticle_EventCreation(object sender, Listes.BrowseEventDataArgs e)
        {
            e.BrowseContext = new object[] { TWListeFideliteArticle.ClassWrites, TypeSelecteur.Article };
        }

        /// <summary>
        /// Point gifts pass the same selector kind as fidelity gifts, with this list's own
        /// ClassWrites.
        /// </summary>
        private void TWListePointCadeaux_EventCreation(object sender, Listes.BrowseEventDataArgs e)
        {
            e.BrowseContext = new object[] { TWListePointCadeaux.ClassWrites, TypeSelecteur.Arrondi };
        }
        #endregion


    }

}
