/*
 * Builds the alert panel for a sale as an HTML table: a blinking title cell on the left, then one
 * row per alert. Alerts cover the customer's phone numbers, loyalty card validity, personal dates
 * near the sale date, loyalty points or bonuses, a configured gift code, and open credit or
 * deferred cheques. AddCSS supplies colour rules for the element ids these rows use, taken from
 * the current user's theme. Both Generation overloads write rows through a MiniHtmlWriter while
 * counting them, then patch the title cell to span that count, and return an empty list when no
 * alert row was counted. EventDate writes the row for one day/month event and reports whether it
 * did, so the caller can add it to the count.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using GestionBase.ClassWrite;
using Parametre;
using RepCommon;
using TemplateObjet;
using API = TemplateObjet.API;
using evroBex;
using LoadResources;
using torbeZo;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// The class declares no fields; each Generation call creates its own MiniHtmlWriter and row
    /// counter, so nothing carries over from one call to the next.
    /// </summary>
    class HTMLAlerte
    {
        /// <summary>
        /// Element names double as element ids: rows use the lowercased name (FidelisationActive
        /// gives fidelisationactive), and the title header adds a tha_ prefix. The Description
        /// attribute on Titre is what ReturnDescription reads for the title text.
        /// </summary>
        enum eAlerte
        {
            [System.ComponentModel.Description("Alerte")]
            Titre,
            DateEventMois,
            DateEventSemaine,
            DateEventJour,
            Credit,
            Avoir,
            ChDiff,
            Acompte,
            Arrhes,
            InvalideA,
            PerimeA,
            FidelisationActive,
            [System.ComponentModel.Description("Cadeaux")]
            bCadeaux,
        }

        /// <summary>
        /// Appends one CSS rule per alert id to the caller's list without clearing it, so calling
        /// it twice appends every rule twice. Alert1 colours same-day events, credit and expired or
        /// invalid cards. Alert2 colours events within a week. Alert3 colours events within a month
        /// and the remaining account and loyalty ids. The title background is a fixed red.
        /// </summary>
        public void AddCSS(List<string> CSS)
        {
            CSS.Add(string.Format("#dateeventmois {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#dateeventsemaine {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert2Html)));
            CSS.Add(string.Format("#dateeventjour {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));

            // The selector uses the lowercase id tha_titre, which is the id Generation writes when
            // it rewrites the title cell for several rows.
            CSS.Add("#tha_titre {background-color: #ff0000;}");
            CSS.Add(string.Format("#credit {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#avoir {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#chdiff {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#acompte {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));

            CSS.Add(string.Format("#arrhes {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#perimea {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#invalidea {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#fidelisation {{color: {0};}}", API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
        }

        /// <summary>
        /// Builds the alert table from a MetierDebit, reading sale day data from its
        /// MetierJourneeVente and the card holder from its MetierCarteClient. Only the card and
        /// loyalty checks depend on IsMembre; the account rows are checked for every debit. Returns
        /// the writer's lines, or an empty list when no alert row was counted, so a caller can test
        /// Count to decide whether to show the panel.
        /// </summary>
        public List<string> Generation(MetierDebit MetierDebit)
        {
            // A null debit gives the same empty result as a sale without alerts.
            if (MetierDebit == null) return new List<string>();
            MetierJourneeVente MJrnVte = MetierDebit.MetierJourneeVente;
            MetierCarteClient MCarteClient = MetierDebit.MetierCarteClient;

            // CptLigne counts alert rows only, not the title row; it drives both the rowspan of
            // the title cell and whether anything is returned.
            int FirstLigne = 0, CptLigne = 0;
            MiniHtmlWriter html = new MiniHtmlWriter();

            html.Table();
            html.Tr();
            // FirstLigne records the Body index where the title cell opens, so that this entry can
            // be replaced and the entry three places after it removed once all rows are known. Any
            // writer call added between Th and TrFin shifts these positions.
            FirstLigne = html.Body.Count;
            html.Th("tha_" + eAlerte.Titre.ToString());
            // The title text comes from the Description attribute on eAlerte.Titre, wrapped in a
            // blink element.
            html.AddBody("<blink>" + TemplateObjet.EnumDescription.ReturnDescription(eAlerte.Titre) + "</blink>");
            html.ThFin();
            html.TrFin();

            if (MetierDebit.IsMembre())
            {
                // A ?! marker anywhere in either stored phone number is reported as a phone error.
                // Both numbers are searched, so each getter has to return a non-null string or
                // IndexOf throws.
                if (MCarteClient.GetMembreTel1().IndexOf("?!") >= 0 || MCarteClient.GetMembreTel2().IndexOf("?!") >= 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#carte\" id=\"perimea\">");
                    html.AddBody(LoadPack.Translate("Erreur sur le numéro de téléphone portable"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                // A missing validity date skips the expiry check. The card counts as expired only
                // when its date is strictly earlier than the sale date, so a date equal to the
                // sale date raises no alert.
                if (MCarteClient.GetCarteClientDateValidite() != null)
                {
                    if (MCarteClient.GetCarteClientDateValidite() < MJrnVte.GetEntVteDateVte())
                    {
                        CptLigne++;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#carte\" id=\"perimea\">");
                        html.AddBody(LoadPack.Translate("La carte fidélisation est périmée"));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                }
                // The card type holds the stores where the card is valid; the sale's store number
                // must be one of them.
                if (!MCarteClient.MetierTypeCarteClient.IsMagasin(MJrnVte.GetEntVteNoMagasin()))
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#carte\" id=\"invalidea\">");
                    html.AddBody(LoadPack.Translate("La carte de fidélisation n'est pas valide dans ce magasin"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }

                // Each of the three member dates is checked on its own and may add its own row.
                // The birthday label is translated, while the two other labels are taken as set in
                // the behaviour parameters. The link targets date0 to date2 tell the rows apart.
                if (EventDate((int)MCarteClient.GetMembreJJ1(), (int)MCarteClient.GetMembreMM1(), MJrnVte.GetEntVteDateVte(), LoadPack.Translate("Anniversaire"), html, "date0"))
                {
                    CptLigne++;
                }
                if (EventDate((int)MCarteClient.GetMembreJJ2(), (int)MCarteClient.GetMembreMM2(), MJrnVte.GetEntVteDateVte(), Parametre.CurrentUser.Params.Comportement.EvtClient1, html, "date1"))
                {
                    CptLigne++;
                }
                if (EventDate((int)MCarteClient.GetMembreJJ3(), (int)MCarteClient.GetMembreMM3(), MJrnVte.GetEntVteDateVte(), Parametre.CurrentUser.Params.Comportement.EvtClient2, html, "date2"))
                {
                    CptLigne++;
                }

                // A Remise payment already on the debit means a loyalty discount is being applied;
                // the result is null when there is none.
                MetierDebit.ModReg MModRegFid = MetierDebit.RechercherReg(ComportementReglement.Remise, null);
                bool ErrFid = false;
                // LePoint starts from the card's floating points still valid at the sale date, and
                // LeFPoint from the debit's FPoint. Only the one that matches the card type's
                // option is reduced below.
                int LePoint = MCarteClient.GetPointFlottantRestant(MJrnVte.GetEntVteDateVte()), LeFPoint = MetierDebit.FPoint;
                // Point cards spend floating points and fidelity cards spend FPoint, so
                // GetTotalPointCadeaux is asked for the matching kind. The point option is tested
                // first, so a type with both options is handled as a point card. Example: 120
                // points left and gifts worth 150 give LePoint -30, which flags an error.
                if (MCarteClient.MetierTypeCarteClient.GetOptionPoint() != null)
                {
                    LePoint -= MetierDebit.GetTotalPointCadeaux(false);
                    if (LePoint < 0)
                        ErrFid = true;
                }
                else if (MCarteClient.MetierTypeCarteClient.GetOptionFidelite() != null)
                {
                    LeFPoint -= MetierDebit.GetTotalPointCadeaux(true);
                    if (LeFPoint < 0)
                        ErrFid = true;
                }
                // At most one loyalty row is written, since the first matching branch wins. A gift
                // or discount already in the sale comes before the prompts about available
                // advantages, and a bare error row is the fallback when no other branch applies.
                if (MetierDebit.IsCadeauxEnCours() || MModRegFid != null)
                {
                    // A discount larger than the detail total is also an error; for example, a
                    // discount of 25 on a total of 20.
                    if (MModRegFid != null && MModRegFid.Rg > MetierDebit.GetTotalDetail())
                    {
                        ErrFid = true;
                    }
                    // The row is counted as soon as gifts or a discount are present, whether it
                    // reports a bonus or an error.
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    if (ErrFid)
                        html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                    else
                        html.AddBody(LoadPack.Translate("Bonus activé"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                else if (MCarteClient.MetierTypeCarteClient.GetOptionPoint() != null && LePoint >= MCarteClient.MetierTypeCarteClient.MinPoint)
                {
                    // Reached only for point cards with no gift or discount applied yet and a
                    // balance at or above the card type's MinPoint, so the row tells that the
                    // points can be used.
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    if (ErrFid)
                        html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                    else if (LePoint >= MCarteClient.MetierTypeCarteClient.MinPoint)
                        html.AddBody("<blink>" + LoadPack.Translate("Le client peut disposer d'avantages") + "</blink>");
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                else if (MCarteClient.MetierTypeCarteClient.GetOptionFidelite() != null && LeFPoint >= MCarteClient.MetierTypeCarteClient.MinPoint && (MCarteClient.MetierTypeCarteClient.GetOptionFidelite() as TFidelite).Cadeau)
                {
                    // Fidelity cards prompt for a gift only when their TFidelite option allows
                    // gifts and the FPoint balance reaches MinPoint.
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    if (ErrFid)
                        html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                    else if (LeFPoint >= MCarteClient.MetierTypeCarteClient.MinPoint)
                        html.AddBody("<blink>" + LoadPack.Translate("Le client peut choisir un cadeaux") + "</blink>");
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                else if (ErrFid)
                {
                    // Shows the error alone when a balance went negative but none of the branches
                    // above was taken.
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }

                // The gift code row requires three things: the feature switch on, a card whose
                // title equals the configured card name ignoring case and surrounding spaces, and
                // a non-null expired_at that differs from the customer's third_id.
                if (CurrentUser.Params.GetBool("FidelisaCodeCadeauxActif") && MCarteClient.Card != null)
                    if (MCarteClient.Card.title.Trim().ToLower() == CurrentUser.Params.GetString("FidelisaCodeNomCarte").Trim().ToLower() &&
                        MCarteClient.Card.expired_at != null && MCarteClient.Card.expired_at != MCarteClient.Customer.third_id)
                    {
                        int Cpt = 0;
                        // Adds up the quantities of sale lines that carry the configured gift code
                        // at a zero price, so a gift already given in this sale suppresses the
                        // row. Codes are compared exactly here, without trimming.
                        foreach (MetierDebit.DetVte DetVte in MetierDebit.GetDetVtes())
                        {
                            if (DetVte.Code == CurrentUser.Params.GetString("FidelisaCodeCadeaux") && DetVte.PVT == 0)
                                Cpt += DetVte.QT_Vte;
                        }
                        // Example: one free line with quantity 1 gives Cpt 1 and no row, while a
                        // priced line with the same code adds nothing to Cpt.
                        if (Cpt < 1)
                        {
                            CptLigne++;
                            html.Table();
                            html.Tr();
                            // The cell classes come from bCadeaux as written, with tr_bCadeaux on
                            // the header cell and bCadeaux on the data cell, keeping their case.
                            html.ThClass("tr_" + HTMLAlerte.eAlerte.bCadeaux.ToString());
                            html.AddBody(LoadPack.Translate("Cadeau(x)"));
                            html.ThFin();
                            html.TdClass(eAlerte.bCadeaux.ToString());
                            // The gift code is placed in the link target after a coderemise:
                            // prefix, and the configured label is the visible text.
                            html.AddBody(string.Format("<a href=\"coderemise:{0}\" id=\"codebarre\">", CurrentUser.Params.GetString("FidelisaCodeCadeaux")));
                            html.AddBody(CurrentUser.Params.GetString("FidelisaCodeCadeauxlibelle"));
                            html.AddBody("</a>");
                            html.TdFin();
                            html.TrFin();
                        }
                    }

            }

            // Account rows do not depend on membership; a null or empty account list skips both.
            if (MetierDebit.Comptes != null && MetierDebit.Comptes.Count > 0)
            {
                // The sale day's NumberFormatInfo governs how the {0:c} placeholders below render
                // the amounts.
                NumberFormatInfo NumFormatCredit = MJrnVte.GetNumberFormatInfo();

                if (MetierDebit.Comptes.TotalCredit > 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#idcredit\" id=\"credit\">");
                    // The translated sentence keeps the {0:c} placeholder, so a translation has to
                    // keep it for the amount to appear.
                    html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Le client a un crédit de {0:c}"), MetierDebit.Comptes.TotalCredit));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                if (MetierDebit.Comptes.TotalCheDifRestant > 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#idchdif\" id=\"chdiff\">");
                    // The wording depends on the number of deferred cheques: more than one uses
                    // the plural sentence, otherwise the singular. Either way the amount shown is
                    // the remaining total.
                    if (MetierDebit.Comptes.NBChequeDif > 1)
                        html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Des chèques différés sont en cours pour un montant de {0:c}"), MetierDebit.Comptes.TotalCheDifRestant));
                    else
                        html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Un chèque différé est en cours pour un montant de {0:c}"), MetierDebit.Comptes.TotalCheDifRestant));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
            }

            html.TableFin();
            // Drops the Body entry at FirstLigne + 3, which belongs to the title row written at
            // the start. It sits after FirstLigne, so the removal does not shift the index used by
            // the rewrite below.
            html.Body.RemoveAt(FirstLigne + 3);
            // With two or more alert rows, the title cell is replaced by one spanning them, using
            // the lowercase id that the CSS targets. Example: a credit and a deferred cheque give
            // rowspan="2". With a single row, the cell written by Th stays unchanged.
            if (CptLigne > 1)
                html.Body[FirstLigne] = string.Format("<th rowspan=\"{1}\" id =\"{0}\">", "tha_" + eAlerte.Titre.ToString().ToLower(), CptLigne);
            // Nothing is returned when no alert row was counted, even though the table and title
            // were already written.
            if (CptLigne > 0)
                return html.GenerationBody();
            return new List<string>();
        }

        /// <summary>
        /// Builds the same table from separate card, account, sale info and sale line objects
        /// instead of a MetierDebit. InfoVente is read on every path, so it must not be null. The
        /// loyalty part runs only when LigVte is set, and its minimum comes from InfoVente.MinPoint
        /// instead of the card type.
        /// </summary>
        [Obsolete()]
        public List<string> Generation(GestionBase.ClassWrite.LCarte Carte, OComptes OComptes, InfoVente InfoVente, TLigVte LigVte, decimal TotalDetVte)
        {
            int FirstLigne = 0, CptLigne = 0;
            MiniHtmlWriter html = new MiniHtmlWriter();

            html.Table();
            html.Tr();
            FirstLigne = html.Body.Count;
            html.Th("tha_" + eAlerte.Titre.ToString());
            html.AddBody("<blink>" + TemplateObjet.EnumDescription.ReturnDescription(eAlerte.Titre) + "</blink>");
            html.ThFin();
            html.TrFin();

            // The phone check reads the member held by InfoVente, which is separate from the
            // card's member used below, and runs only when that member was read successfully.
            if (InfoVente.Membre != null && InfoVente.Membre.ReadOk())
            {
                if (InfoVente.Membre.Tel1.IndexOf("?!") >= 0 || InfoVente.Membre.Tel2.IndexOf("?!") >= 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#carte\" id=\"perimea\">");
                    html.AddBody(LoadPack.Translate("Erreur sur le numéro de téléphone portable"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
            }
            // All card checks require the card's member record to have been read.
            if (Carte != null && Carte.Membre.ReadOk())
            {
                // DateTime.MinValue is treated as a card without a validity date, so it never
                // counts as expired.
                if (Carte.Date_Validite < InfoVente.Date_Vte && Carte.Date_Validite != DateTime.MinValue)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#carte\" id=\"perimea\">");
                    html.AddBody(LoadPack.Translate("La carte fidélisation est périmée"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }

                // Store validity is looked up by the sale's store number in the card type's store
                // list.
                if (!Carte.TypeCarte.CarteMagasins.MagasinExist(InfoVente.No_Magasin))
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#carte\" id=\"invalidea\">");
                    html.AddBody(LoadPack.Translate("La carte de fidélisation n'est pas valide dans ce magasin"));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }

                // The member's date fields are passed as they are; this EventDate overload
                // compares them with InfoVente.Date_Vte.
                if (EventDate(Carte.Membre.JJ1, Carte.Membre.MM1, InfoVente, LoadPack.Translate("Anniversaire"), html, "date0"))
                {
                    CptLigne++;
                }
                if (EventDate(Carte.Membre.JJ2, Carte.Membre.MM2, InfoVente, Parametre.CurrentUser.Params.Comportement.EvtClient1, html, "date1"))
                {
                    CptLigne++;
                }
                if (EventDate(Carte.Membre.JJ3, Carte.Membre.MM3, InfoVente, Parametre.CurrentUser.Params.Comportement.EvtClient2, html, "date2"))
                {
                    CptLigne++;
                }

                if (LigVte != null)
                {
                    // A discount payment whose quarantine state is Supprime is ignored, as if
                    // there were none.
                    TModReg MModRegFid = LigVte.ModRegs.RechercherRemise(ComportementReglement.Remise);
                    if (MModRegFid != null && MModRegFid.Quarantaine == RepCommon.TypeQuarantaine.Supprime)
                    {
                        MModRegFid = null;
                    }
                    bool ErrFid = false;
                    // LePoint is the balance GetNPoint returns for the sale date and LigVteAvant,
                    // plus the points this line earns. LeFPoint is this line's FPoint less that of
                    // LigVteAvant when it exists. Example: a balance of 100 with N_Point 10 gives
                    // LePoint 110.
                    int LePoint = Carte.GetNPoint(InfoVente.Date_Vte, LigVte.LigVteAvant), LeFPoint = LigVte.FPoint;
                    if (LigVte != null)
                        LePoint += LigVte.N_Point;
                    if (LigVte.LigVteAvant != null)
                        LeFPoint -= LigVte.LigVteAvant.FPoint;
                    // point holds the smallest threshold at which an advantage can be used. It
                    // starts at decimal.MaxValue, so when no source supplies a value, the
                    // advantage or gift message cannot appear.
                    decimal point = 0;

                    // For point cards, the threshold is the lowest second entry among the amount
                    // tiers and among the percentage tiers, each when its option is on. With gifts
                    // on, the Donnee of SeuilFidelisaCadeaux selectors with Quarantaine 0 also
                    // counts. Example: amount tiers ending in 50 and 100 plus a percentage tier
                    // ending in 80 give point 50.
                    if (Carte.TypeCarte.OptionCarte is TPoint)
                    {
                        TPoint MTPoint = (TPoint)Carte.TypeCarte.OptionCarte;
                        point = decimal.MaxValue;
                        if (MTPoint.Montant)
                            foreach (List<decimal> vMontant in MTPoint.ListMontant)
                                if (vMontant[1] < point)
                                    point = vMontant[1];
                        if (MTPoint.Pourcentage)
                            foreach (List<decimal> vPourcentage in MTPoint.ListPourcentage)
                                if (vPourcentage[1] < point)
                                    point = vPourcentage[1];
                        if (MTPoint.Cadeau)
                            foreach (TSelecteur Selecteur in Carte.TypeCarte.Selecteurs)
                                if (Selecteur.Quarantaine == 0 && (RepCommon.TypeSelecteur)Selecteur.Type == RepCommon.TypeSelecteur.SeuilFidelisaCadeaux)
                                    if (Selecteur.Donnee < point)
                                        point = Selecteur.Donnee;

                        // Each gift reserved on the line consumes Point times Qte; two gifts of 30
                        // points take 60.
                        foreach (TLigVte.TInfoCadeaux InfoCadeaux in LigVte.ListCadeaux.Values)
                        {
                            LePoint -= InfoCadeaux.Point * InfoCadeaux.Qte;
                        }

                        if (LePoint < 0)
                            ErrFid = true;
                    }
                    else if (Carte.TypeCarte.OptionCarte is TFidelite)
                    {
                        // For fidelity cards, only gifts tied to an article (a non-empty
                        // No_Article) are charged to FPoint, and the cheapest of them sets point.
                        point = decimal.MaxValue;
                        TFidelite MTFidelite = (TFidelite)Carte.TypeCarte.OptionCarte;
                        foreach (TLigVte.TInfoCadeaux InfoCadeaux in LigVte.ListCadeaux.Values)
                        {
                            if (InfoCadeaux.No_Article != "")
                            {
                                LeFPoint -= InfoCadeaux.Point * InfoCadeaux.Qte;
                                if (point > InfoCadeaux.Point)
                                    point = InfoCadeaux.Point;
                            }
                        }

                        if (LeFPoint < 0)
                            ErrFid = true;
                    }

                    // The precedence is the same as in the other overload: gifts or discount
                    // first, then the point and fidelity prompts, then a bare error row.
                    if (LigVte.ListCadeaux.Count > 0 || MModRegFid != null)
                    {
                        // TotalDetVte is the total against which the discount Rg is checked here.
                        if (MModRegFid != null && MModRegFid.Rg > TotalDetVte)
                        {
                            ErrFid = true;
                        }
                        CptLigne++;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                        if (ErrFid)
                            html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                        else
                            html.AddBody(LoadPack.Translate("Bonus activé"));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Carte.TypeCarte.OptionCarte is TPoint && LePoint >= InfoVente.MinPoint)
                    {
                        // The row is counted once LePoint reaches InfoVente.MinPoint. Its message
                        // is written only when there is an error or LePoint also reaches the
                        // threshold computed above; otherwise the link is left without text.
                        CptLigne++;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                        if (ErrFid)
                            html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                        else if (LePoint >= point)
                            html.AddBody("<blink>" + LoadPack.Translate("Le client peut disposer d'avantages") + "</blink>");
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Carte.TypeCarte.OptionCarte is TFidelite && LeFPoint >= InfoVente.MinPoint && ((TFidelite)Carte.TypeCarte.OptionCarte).Cadeau)
                    {
                        // Here the gift prompt compares LeFPoint with the cheapest gift threshold
                        // computed for fidelity cards.
                        CptLigne++;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                        if (ErrFid)
                            html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                        else if (LeFPoint >= point)
                            html.AddBody("<blink>" + LoadPack.Translate("Le client peut choisir un cadeaux") + "</blink>");
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (ErrFid)
                    {
                        CptLigne++;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                        html.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                }
                // The gift code conditions are the same as in the other overload, read from the
                // card passed in.
                if (CurrentUser.Params.GetBool("FidelisaCodeCadeauxActif") && Carte.Card != null)
                    if (Carte.Card.title.Trim().ToLower() == CurrentUser.Params.GetString("FidelisaCodeNomCarte").Trim().ToLower() &&
                        Carte.Card.expired_at != null && Carte.Card.expired_at != Carte.Customer.third_id)
                    {
                        // Cpt adds up the quantities of free lines that carry the configured gift
                        // code.
                        int Cpt = 0;
                        // LigVte may be null here, as in the block above, and then nothing is
                        // counted. Codes are trimmed before the comparison.
                        if (LigVte != null)
                        foreach (TDetVte DetVte in LigVte.DetVtes)
                        {
                            if (DetVte.Code.Trim() == CurrentUser.Params.GetString("FidelisaCodeCadeaux") && DetVte.PVT == 0)
                                Cpt += DetVte.QT_Vte;
                        }
                        if (Cpt < 1)
                        {
                            CptLigne++;
                            html.Table();
                            html.Tr();
                            html.ThClass("tr_" + HTMLAlerte.eAlerte.bCadeaux.ToString());
                            html.AddBody(LoadPack.Translate("Cadeau(x)"));
                            html.ThFin();
                            html.TdClass(eAlerte.bCadeaux.ToString());
                            html.AddBody(string.Format("<a href=\"coderemise:{0}\" id=\"codebarre\">", CurrentUser.Params.GetString("FidelisaCodeCadeaux")));
                            html.AddBody(CurrentUser.Params.GetString("FidelisaCodeCadeauxlibelle"));
                            html.AddBody("</a>");
                            html.TdFin();
                            html.TrFin();
                        }
                    }
            }

            // Any non-null account object is examined, even one with no entries.
            if (OComptes != null)
            {
                // The culture's number format is cloned so that setting the sale's currency symbol
                // and the configured decimal count changes a writable copy, not the shared culture
                // object.
                NumberFormatInfo NumFormatCredit = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                NumFormatCredit.CurrencySymbol = InfoVente.SymboleMonetaire;
                NumFormatCredit.CurrencyDecimalDigits = CurrentUser.Params.Comportement.TailleDecimal;
                if (OComptes.TotalCredit > 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#idcredit\" id=\"credit\">");
                    html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Le client a un crédit de {0:c}"), OComptes.TotalCredit));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                if (OComptes.TotalCheDifRestant > 0)
                {
                    CptLigne++;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#idchdif\" id=\"chdiff\">");
                    // More than one deferred cheque selects the plural wording; the remaining
                    // total is shown either way.
                    if (OComptes.NBChequeDif > 1)
                        html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Des chèques différés sont en cours pour un montant de {0:c}"), OComptes.TotalCheDifRestant));
                    else
                        html.AddBody(string.Format(NumFormatCredit, LoadPack.Translate("Un chèque différé est en cours pour un montant de {0:c}"), OComptes.TotalCheDifRestant));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
            }

            html.TableFin();
            // This is the same title-row patch as in the other overload and depends on the same
            // writer calls around the title.
            html.Body.RemoveAt(FirstLigne + 3);
            if (CptLigne > 1)
                html.Body[FirstLigne] = string.Format("<th rowspan=\"{1}\" id =\"{0}\">", "tha_" + HTMLAlerte.eAlerte.Titre.ToString().ToLower(), CptLigne);
            if (CptLigne > 0)
                return html.GenerationBody();
            return new List<string>();
        }

        /// <summary>
        /// Writes at most one row for a day/month event relative to the sale date in InfoVente, and
        /// returns whether it did. A zero month disables the event, and a zero day with a known
        /// month gives a month-long notice. Distances are measured only within the sale's year, so
        /// an event on 2 January seen from a sale on 28 December gives -360 days and no row.
        /// </summary>
        bool EventDate(int Jour, int Mois, InfoVente InfoVente, string Nom, MiniHtmlWriter html, string lien)
        {
            bool Add = false;
            if (Jour != 0 && Mois != 0)
            {
                // An exact day and month match gives the same-day row with the name alone, and the
                // method returns at once.
                if (Mois == InfoVente.Date_Vte.Month && Jour == InfoVente.Date_Vte.Day)
                {
                    Add = true;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventJour.ToString().ToLower() + "\">");
                    html.AddBody(API.FormatString.Style(Nom));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                    return Add;
                }
                else
                {
                    // 29 February becomes 28 February so that the date exists in any year. With a
                    // sale on 28 February this gives a span of 0 and the "in 0 day(s)" text.
                    if (Mois == 2 && Jour == 29)
                        Jour = 28;

                    TimeSpan Span;
                    try
                    {
                        // Span is the event date minus the sale date, both at midnight, so a
                        // positive value means the event lies ahead. Example: a sale on 10 March
                        // and an event on 15 March give 5 days.
                        Span = new DateTime(InfoVente.Date_Vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(InfoVente.Date_Vte.Year, InfoVente.Date_Vte.Month, InfoVente.Date_Vte.Day, 0, 0, 0);
                    }
                    catch
                    {
                        // An impossible day such as 31 April throws, and the retry uses the 30th
                        // instead.
                        if (Jour == 31) Jour = 30;
                        try
                        {
                            Span = new DateTime(InfoVente.Date_Vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(InfoVente.Date_Vte.Year, InfoVente.Date_Vte.Month, InfoVente.Date_Vte.Day, 0, 0, 0);
                        }
                        catch
                        {
                            // If the date still cannot be built, for example with a month above
                            // 12, TimeSpan.MinValue has a hugely negative Days that fails every
                            // range below, so no row is written.
                            Span = TimeSpan.MinValue;
                        }
                    }
                    // The ranges are tested in order: 0 to 7 days ahead or back get the week id,
                    // and 8 to 30 days get the month id. Example: a sale on 10 March and an event
                    // on 1 March give -9, the text "il y a 9 jour(s)" and the month colour.
                    if (Span.Days <= 7 && Span.Days >= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", API.FormatString.Style(Nom), Span.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days >= -7 && Span.Days <= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", API.FormatString.Style(Nom), Math.Abs(Span.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days <= 30 && Span.Days >= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", API.FormatString.Style(Nom), Span.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days >= -30 && Span.Days <= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", API.FormatString.Style(Nom), Math.Abs(Span.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                }
            }
            else if (Mois != 0 && Mois == InfoVente.Date_Vte.Month)
            {
                // Only the month is known, so any sale in that month gives a "proche" row with the
                // month id, whatever the day.
                Add = true;
                html.Tr();
                html.Td();
                html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                html.AddBody(LoadPack.StringFormat("{0} proche", API.FormatString.Style(Nom)));
                html.AddBody("</a>");
                html.TdFin();
                html.TrFin();
            }

            return Add;
        }
        /// <summary>
        /// Same logic as the InfoVente overload but takes the sale date directly; the MetierDebit
        /// Generation calls this one, so the two overloads only stay alike if they are changed
        /// together.
        /// </summary>
        bool EventDate(int Jour, int Mois, DateTime date_vte, string Nom, MiniHtmlWriter html, string lien)
        {
            bool Add = false;
            if (Jour != 0 && Mois != 0)
            {
                if (Mois == date_vte.Month && Jour == date_vte.Day)
                {
                    Add = true;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventJour.ToString().ToLower() + "\">");
                    html.AddBody(API.FormatString.Style(Nom));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                    return Add;
                }
                else
                {
                    // As in the other overload, 29 February is moved to the 28th, and an
                    // impossible 31st is moved to the 30th before the span is measured.
                    if (Mois == 2 && Jour == 29)
                        Jour = 28;

                    TimeSpan Span;
                    try
                    {
                        Span = new DateTime(date_vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);
                    }
                    catch
                    {
                        if (Jour == 31) Jour = 30;
                        try
                        {
                            Span = new DateTime(date_vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);
                        }
                        catch
                        {
                            // A date that still cannot be built yields TimeSpan.MinValue, whose
                            // Days fails every range, so the method returns false.
                            Span = TimeSpan.MinValue;
                        }
                    }
                    if (Span.Days <= 7 && Span.Days >= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", API.FormatString.Style(Nom), Span.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days >= -7 && Span.Days <= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", API.FormatString.Style(Nom), Math.Abs(Span.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days <= 30 && Span.Days >= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", API.FormatString.Style(Nom), Span.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (Span.Days >= -30 && Span.Days <= 0)
                    {
                        Add = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", API.FormatString.Style(Nom), Math.Abs(Span.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                }
            }
            else if (Mois != 0 && Mois == date_vte.Month)
            {
                // With a zero day, a sale anywhere in the event's month triggers the "proche" row.
                Add = true;
                html.Tr();
                html.Td();
                html.AddBody("<a href=\"#" + lien + "\" id=\"" + HTMLAlerte.eAlerte.DateEventMois.ToString().ToLower() + "\">");
                html.AddBody(LoadPack.StringFormat("{0} proche", API.FormatString.Style(Nom)));
                html.AddBody("</a>");
                html.TdFin();
                html.TrFin();
            }

            return Add;
        }
    }
}
