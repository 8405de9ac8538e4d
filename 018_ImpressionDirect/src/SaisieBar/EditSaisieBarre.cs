/*
 * Prints one slip per requested header of a barcode entry on the ticket printer. _Tables maps the
 * entry kind to the header table, the line table, the value column and the slip title. _Print
 * builds one query over all headers and reads its rows in order. On each change of header number
 * it closes the previous slip with _FinBon and opens the next with _Entete. _Ligne prints model
 * and criteria lines only when they differ from the row before, using _last_codeModele and
 * _last_libcrit; _Entete resets both so each slip starts its grouping afresh. The port is opened
 * once for all slips and closed even on error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LoadResources;
using Port;
using Port.Params;
using TemplateObjet.API;

namespace ImpressionDirect.SaisieBar
{
    /// <summary>
    /// Edition des saisies par codes-barres sur l'imprimante ticket : un bon par entête demandé (changement de prix,
    /// inventaire, réception, retour fournisseur ou transfert selon TypeSaisie), ses codes lus avec le modèle, les
    /// critères et la taille de leur article, la quantité (le prix pour un changement de prix) et le total.
    /// donnees[0] : l'OptionSaisieBarre (TOptionPort.PrintSaisieBarre).
    /// </summary>
    public class EditSaisieBarre : CodePos, IEditPort
    {
        /// <summary>
        /// Par genre de saisie : table des entêtes, table des codes lus, valeur imprimée de la ligne, titre du bon.
        /// </summary>
        static readonly Dictionary<TypeSaisie, string[]> _Tables = new Dictionary<TypeSaisie, string[]>
        {
            { TypeSaisie.ChangementPrix, new[] { "entprixbar", "prixcode", "d.pv", "Changement de prix" } },
            { TypeSaisie.Inventaire, new[] { "entinvbar", "invcode", "d.qte_d", "Inventaire" } },
            { TypeSaisie.Livraison, new[] { "entrecbar", "reccode", "d.qte_d", "Réception" } },
            { TypeSaisie.RetourFournisseur, new[] { "entmvtbar", "mvtcode", "d.qte_m", "Retour fournisseur" } },
            { TypeSaisie.Transfert, new[] { "enttrabar", "tracode", "d.qte_d", "Transfert" } },
        };

        /// <summary>
        /// Holds the options of the current print so that _Ligne can read the display settings
        /// without receiving them as a parameter.
        /// </summary>
        OptionSaisieBarre _Params;
        /// <summary>
        /// The model code and the two criteria lines last printed on the current slip.
        /// </summary>
        string _last_codeModele;
        string[] _last_libcrit;

        /// <summary>
        /// donnees[0] must be an OptionSaisieBarre. Any other type fails the cast before anything
        /// is checked or printed.
        /// </summary>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (OptionSaisieBarre)donnees[0]);
        }

        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, OptionSaisieBarre Params)
        {
            _Params = Params;
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            // With no header requested, nothing is printed and the port is never opened.
            if (Params.No_Entetes == null || Params.No_Entetes.Count == 0)
                return;

            // Only the five kinds listed in _Tables are accepted. Any other kind throws from the
            // dictionary indexer.
            string[] t = _Tables[Params.TypeSaisie];
            // For a price change the value column holds a price. Lines then show it with decimals,
            // and no quantity total is printed.
            bool prix = Params.TypeSaisie == TypeSaisie.ChangementPrix;
            // L'entête est nommé mm (numéro no_mvtmagasin) pour reprendre le tri des bons de transfert.
            string sql =
                "SELECT mm.no_mvtmagasin, mm.libelle, mm.date, m.no_magasin, m.nom, m.ville, m.t_nomsociete, d.code, " + t[2] + ", " +
                "mo.code_modele, mo.libelle, c.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle " +
                "FROM " + t[1] + " AS d " +
                "JOIN (SELECT no_" + t[0] + " AS no_mvtmagasin, libelle, date, no_magasin FROM " + t[0] + ") AS mm ON (mm.no_mvtmagasin = d.no_" + t[0] + ") " +
                "LEFT JOIN magasin AS m ON (m.no_magasin = mm.no_magasin) " +
                "LEFT JOIN code AS cd ON (cd.no_code = (SELECT MIN(no_code) FROM code WHERE code = d.code)) " +
                "LEFT JOIN critcode AS cc ON (cc.no_code = cd.no_code) " +
                "LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod) " +
                "LEFT JOIN niveau1 AS n1 ON (c.no_niveau1 = n1.no_niveau1) " +
                "LEFT JOIN niveau2 AS n2 ON (c.no_niveau2 = n2.no_niveau2) " +
                "LEFT JOIN niveau3 AS n3 ON (c.no_niveau3 = n3.no_niveau3) " +
                "LEFT JOIN niveau4 AS n4 ON (c.no_niveau4 = n4.no_niveau4) " +
                "LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele) " +
                "LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque) " +
                "LEFT JOIN sous_famille AS sf ON (sf.no_sous_famille = mo.no_sous_famille) " +
                "LEFT JOIN libtaille AS lt ON (lt.no_libtaille = cc.no_libtaille) " +
                "WHERE mm.no_mvtmagasin = ANY(@entetes) AND COALESCE(d.quarantaine, 0) = @normal " +
                ImpressionTransfert.Tri_Choisi(Params) + ", d.code";

            Open();
            try
            {
                // An entete of 0 means no slip has been opened yet. The running total belongs to
                // the slip that is currently open.
                long entete = 0;
                decimal total = 0;
                // Rows are ordered by the clause from ImpressionTransfert.Tri_Choisi and then by
                // d.code. The grouping below needs all rows of one header to arrive together; a
                // header that reappeared later would start a second slip. @normal keeps only lines
                // whose quarantine value, with null counted as 0, equals TypeQuarantaine.Aucune.
                LireSQL(ContexteMetier, sql, r =>
                {
                    long no = r.GetInt64(0);
                    // Un nouvel entête ferme le bon précédent.
                    if (no != entete)
                    {
                        // The previous slip is closed only once a first slip exists, so the first
                        // row never prints a footer.
                        if (entete != 0)
                            _FinBon(ContexteMetier, prix, total);
                        entete = no;
                        total = 0;
                        _Entete(t[3], no, r);
                    }
                    _Ligne(r);
                    // A null value counts as 0, both on the line and in the total.
                    decimal valeur = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r.GetValue(8));
                    total += valeur;
                    // The article code, then the size label in upper case padded to 10 characters.
                    // This detail is padded to the font B width minus 10, which leaves 10 columns
                    // for the value. With a width of 56, the detail takes 46 columns and the value
                    // the last 10.
                    string detail = (r.GetString(7) ?? "").Trim() + " " + (r.GetString(16) ?? "").ToUpper().PadLeft(10);
                    // Quantities use the "0" format, so 3.0 prints as 3. Prices use the culture's
                    // fixed-point format "{0:f}".
                    WriteLn(FormatString.PadLeft(detail, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10)
                        + FormatString.PadLeft(prix ? string.Format("{0:f}", valeur) : valeur.ToString("0"), 10));
                }, "entetes", Params.No_Entetes.ToArray(), "normal", (int)RepCommon.TypeQuarantaine.Aucune);
                // The last slip has no following header to close it, so it is closed here. If the
                // query returned no rows, nothing was written.
                if (entete != 0)
                    _FinBon(ContexteMetier, prix, total);
            }
            finally
            {
                // Close runs even when the query or the printing throws.
                Close();
            }
        }

        /// <summary>
        /// Titre du bon, numéro et libellé de l'entête, date, magasin, puis le numéro de l'entête en code-barres.
        /// </summary>
        private void _Entete(string Titre, long No, IDataReader r)
        {
            // Clearing the model and criteria memory makes the first line of every slip print its
            // model and criteria in full.
            _last_codeModele = null;
            _last_libcrit = new string[] { "", "" };
            // Each slip re-initialises the printer, resends the code page and selects the ticket
            // station. Every slip therefore starts from the same printer state, whatever the
            // previous one left behind.
            Command(InitPrint);
            CommandCodePage();
            Command(SelectTicket);
            Command(Centrer);
            Command(FontAGras);
            WriteLn(LoadPack.Translate(Titre).ToUpper());
            Command(FontANormal);
            Command(Gauche);
            WriteLn(LoadPack.StringFormat("Code : {0} {1}", No, (r.GetString(1) ?? "").Trim()));
            if (!r.IsDBNull(2))
                WriteLn(LoadPack.StringFormat("Date : {0:d}", r.GetDateTime(2)));
            // The store line is printed only when a store number is present. Columns 3 to 6 hold
            // the store number, name, town and company name.
            if (!r.IsDBNull(3))
                WriteLn(RepCommon.ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, null, r.GetValue(3), r.GetString(4), r.GetString(5), r.GetString(6)));
            Command(FontBNormal);
            WriteLn(LoadPack.StringFormat("Edite le : {0:F}", DateTime.Now));
            // The header number is printed as a barcode only when the printer is set as supporting
            // barcodes.
            if (ParamIDirect.OptionIDirect.InformationEpson.SupportCodeBarre)
                PrintCodeBarre(No.ToString());
            Command(SautLigne);
        }

        /// <summary>
        /// Entête du modèle quand il change, puis ses critères selon l'affichage choisi quand ils changent.
        /// </summary>
        private void _Ligne(IDataReader r)
        {
            ParametrageEditionSaisieBarre o = _Params.OptionsEdition;
            // A model change is detected by code alone, and a null code counts as empty.
            // _last_codeModele starts as null after _Entete, so the first row of each slip always
            // passes this test.
            string codeModele = r.GetString(9) ?? "";
            if (codeModele != _last_codeModele)
            {
                // An empty code is never printed, even when printing it is requested.
                if (o.AfficherCodeModele && codeModele != "")
                    WriteLn(codeModele.ToUpper());
                if (o.AfficherLibelleModele && !string.IsNullOrEmpty(r.GetString(10)))
                    WriteLn("  " + FormatString.Style(r.GetString(10)));
                // The criteria memory resets with each model, so identical criteria under a new
                // model are printed again.
                _last_libcrit = new string[] { "", "" };
                _last_codeModele = codeModele;
            }
            string crit = FormatString.Style(r.GetString(11));
            string niveaux = FormatString.SansChaineVide(FormatString.Style(r.GetString(12)), FormatString.Style(r.GetString(13)),
                FormatString.Style(r.GetString(14)), FormatString.Style(r.GetString(15)));
            string[] criteres = { "", "" };
            // Combine prints the criterion and the levels on two lines, while Critère and Niveaux
            // print only one of them. Premier_Disponible prints the criterion, or the levels when
            // the criterion is empty. Any other mode leaves both lines empty.
            switch (o.AffichageCriteres)
            {
                case ModesAffichageCritere.Combine:
                    criteres[0] = crit;
                    criteres[1] = niveaux;
                    break;
                case ModesAffichageCritere.Critère:
                    criteres[0] = crit;
                    break;
                case ModesAffichageCritere.Niveaux:
                    criteres[0] = niveaux;
                    break;
                case ModesAffichageCritere.Premier_Disponible:
                    criteres[0] = crit != "" ? crit : niveaux;
                    break;
            }
            // Lines are printed only when either of them differs from what was last printed. Empty
            // lines are skipped, but they are still remembered for the comparison.
            if (criteres[0] != _last_libcrit[0] || criteres[1] != _last_libcrit[1])
            {
                foreach (string c in criteres)
                    if (c != "")
                        WriteLn("    " + c);
                _last_libcrit = criteres;
            }
        }

        /// <summary>
        /// Total des quantités (pas pour un changement de prix), avance et coupe.
        /// </summary>
        private void _FinBon(RepGestionBase.ContexteMetier ContexteMetier, bool Prix, decimal Total)
        {
            Command(SautLigne);
            Command(FontANormal);
            // A dashed rule across the full font A width.
            WriteLn("".PadLeft(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, '-'));
            // The total line fills the font A width exactly. The label is padded to width minus 9,
            // followed by a space and 8 columns for the total; with a width of 42 this gives 33 +
            // 1 + 8.
            if (!Prix)
                WriteLn(string.Format("{0} {1}", FormatString.PadRight(LoadPack.Translate("Quantité totale"), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA - 9),
                    FormatString.PadLeft(Total.ToString("0"), 8)));
            Command(FontBNormal);
            // The shared ticket ending is written in font B, before the cut.
            Ticket.TicketEpson.FinTicket(ContexteMetier, this);
            CutTicket();
        }
    }
}
