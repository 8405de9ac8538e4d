/*
 * Builds the cash-desk draft as one flat row list that the report engine groups on three levels:
 * page, section and line. ZCaisse loads the results per day, shop and till. OnBuild keeps the
 * pages wanted, gives each one a Page with its rank, and AjouterPage writes the summary sections
 * through Ajouter. When there are several pages, Ajouter also copies every line except the
 * day-status ones into a Total page. LireDetail then reads the optional detail sections from the
 * database and attaches each row to an existing page. The hidden {ORDRE} text fixes the order of
 * pages, sections and lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Filters;
using LoadResources;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Configuration;
using VReport.Constantes;
using VReport.Formaters;
using VReport.ReportDatas;
using Parties = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions;

namespace EditionsSpec.Brouillard
{
    /// <summary>
    /// Brouillard de caisse : une page par journée, magasin et caisse lue par ZCaisse (et une page de total quand il y
    /// en a plusieurs). Chaque page donne les encaissements par mode de règlement et l'état de la caisse, puis les
    /// parties demandées par BrouillardOptions. Filters donne les journées, caisses et magasins.
    /// </summary>
    public class BrouillardCaisse : VReport.VReport
    {
        /// <summary>
        /// Both fields must be set before the build: OnBuild reads the options through Avec, and it
        /// passes Filters to ZCaisse and to every LireDetail query.
        /// </summary>
        public Parties BrouillardOptions;
        public FilterComponent Filters;

        // Parties de page, dans leur ordre d'édition.
        private const int SJournee = 0, SEncaissements = 1, SCaisse = 2, SVentes = 3, SBons = 4, SRemiseBanque = 5, SRemiseEspeces = 6,
            SReglements = 7, SClients = 8, SClasses = 9, SVendeurs = 10, SDocs = 11;
        /// <summary>
        /// Indexed by the section constants above. Each text is translated when a row is written
        /// and becomes the second-level label.
        /// </summary>
        private static readonly string[] _Sections = { "Journée", "Encaissements", "Caisse", "Ventes", "Bons émis", "Remise en banque",
            "Remise d'espèces", "Détail des règlements", "Clients", "Ventes par sous-famille", "Ventes par vendeur", "Documents comptables" };

        /// <summary>Page en cours de construction : sa clé de niveau, son rang et le nombre de lignes de chaque partie.</summary>
        private class Page
        {
            public string Cle;
            /// <summary>
            /// Rank of the page in the {ORDRE} key: 0, 1, 2 and so on in sorted order, and 9999 for
            /// the total page.
            /// </summary>
            public int Rang;
            /// <summary>
            /// Number of lines written so far in each section, used to number the next line of that
            /// section.
            /// </summary>
            public readonly Dictionary<int, int> Lignes = new Dictionary<int, int>();
        }

        private DataSet _Datas;
        private CultureInfo _Culture;
        private Page _Total;
        /// <summary>
        /// Pages keyed by day, shop and till, so that LireDetail can find the page that a database
        /// row belongs to.
        /// </summary>
        private readonly Dictionary<DateMagCaisseIndex, Page> _Pages = new Dictionary<DateMagCaisseIndex, Page>();

        public BrouillardCaisse(IParamsValues UserParams)
            : base(UserParams)
        {
        }

        /// <summary>
        /// True only when every bit of Option is set in BrouillardOptions, so a combined option
        /// needs all of its parts.
        /// </summary>
        private bool Avec(Parties Option)
        {
            return (BrouillardOptions & Option) == Option;
        }

        public override void OnCreateTraitment(ProgressTraitment TraitmentToUpdate)
        {
            TraitmentToUpdate.Title = LoadPack.Translate("Brouillard de caisse");
            TraitmentToUpdate.Stats.AddStep(new ProgressStep(LoadPack.Translate("Chargement des données"),
                LoadPack.Translate("Lecture des ventes, des règlements et de la gestion des caisses..."), false));
        }

        public override VReportFormater CreateDefaultFormater()
        {
            return new BrouillardCaisseFormater();
        }

        protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            _Culture = RenderCulture;
            ZCaisse Z = new ZCaisse(UserParams, RenderCulture, Filters, true, Avec(Parties.REMISE_BANQUE_EDITION), Avec(Parties.BONS_EDITION), Avec(Parties.REMISE_ESPECES_EDITION));

            SetName(RenderCulture, LoadPack.StringLangFormat(RenderCulture, "Brouillard de caisse du {0} au {1}", Z.DateDeb.ToString("d", RenderCulture), Z.DateFin.ToString("d", RenderCulture)));
            RefTitle[RenderCulture] = LoadPack.Translate(RenderCulture, "Libellé");
            Options &= ~ReportOptions.SubGroupLevels;
            Options |= ReportOptions.groupPage;
            ColumnsDesc.Clear();
            LevelsDesc.Clear();
            // Three levels, one for each leading value of a row (page key, section name, label).
            // All three sort ascending on the {ORDRE} text, not on the labels.
            for (int i = 0; i < 3; i++)
                LevelsDesc.Add(new LevelParameter { Order = i, SortDescription = new DataSetSorter(new[] { new DataSetSorter.Descriptor("{ORDRE}", ReportSortOrder.soAscent) }) });
            ColumnParameter nombre = new ColumnParameter { Order = 0, ClearZeros = true };
            nombre.Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Nombre");
            ColumnParameter montant = new ColumnParameter { Order = 1, Type = ElementFieldType.ftCurrency };
            montant.Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Montant");
            // Rang de la ligne (page, partie, ligne) : un texte, gardé tel que lu en premier par les regroupements.
            ColumnParameter ordre = new ColumnParameter { Order = 2, UID = "{ORDRE}", Visible = false, Type = ElementFieldType.System };
            ColumnsDesc.AddRange(new[] { nombre, montant, ordre });

            // Load must run before Details and NomMonnaies are read below.
            Z.Load(BuildTraitment, SQLLink);

            _Datas = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);
            _Datas.SetLibelleMonnaie(Z.NomMonnaies);
            // The page dictionary and the total page are cleared so that a second build of the
            // same instance starts empty.
            _Pages.Clear();
            _Total = null;

            // Sans édition non définitive, seules les journées clôturées sont éditées.
            List<KeyValuePair<DateMagCaisseIndex, ZCaisse.PageResult>> pages = Z.Details
                .Where(p => p.Value.FinDeJournee || Avec(Parties.VENT_EDT_NON_DEF_TICJ))
                .OrderBy(p => p.Key.date).ThenBy(p => p.Value.Magasins[p.Key.no_magasin].Nom).ThenBy(p => p.Key.no_caisse).ToList();
            // A total page exists only when there are two or more pages. Its rank 9999 formats as
            // 9999 and so sorts after every ordinary page.
            if (pages.Count > 1) _Total = new Page { Cle = LoadPack.Translate(RenderCulture, "Total"), Rang = 9999 };
            foreach (var p in pages)
            {
                // Rank follows the sort order: the first page gets 0, the next one 1, and so on.
                Page page = new Page
                {
                    Cle = LoadPack.StringLangFormat(RenderCulture, "{0} - Caisse {1} - {2}", p.Value.Magasins[p.Key.no_magasin].Nom, p.Key.no_caisse, p.Key.date.ToString("d", RenderCulture)),
                    Rang = _Pages.Count
                };
                // The page is registered before its lines are added, and LireDetail uses this
                // entry later to attach detail rows.
                _Pages.Add(p.Key, page);
                AjouterPage(page, p.Value);
            }

            // Detail sections are read only after every page exists, and they follow the summary
            // sections because their section numbers are higher. The payment detail has no count
            // (NULL) and is ordered by line and then by payment. That SQL order is also the
            // display order, because lines are numbered as they are read.
            if (Avec(Parties.REGLEMENTS))
                LireDetail(BuildTraitment, SQLLink, SReglements, "Ticket {0} : {1}",
                    "COALESCE(l.n_debit, l.no_ligvte)", "r.libellecourt", "NULL", "m.rg",
                    "modreg AS m LEFT JOIN reglement AS r ON(r.no_reglement = m.no_reglement) LEFT JOIN ligvte AS l ON(m.no_ligvte = l.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)", "", "l.no_ligvte, m.no_modreg");
            // The customer detail counts distinct sale lines, only for sales that have a card.
            if (Avec(Parties.CLIENTS))
                LireDetail(BuildTraitment, SQLLink, SClients, "{0} {1}",
                    "UPPER(me.nom)", "INITCAP(me.prenom)", "COUNT(DISTINCT l.no_ligvte)", "SUM(d.pvt)",
                    "detvte AS d LEFT JOIN ligvte AS l ON(d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN carte AS ca ON(ca.no_carte = l.no_carte) LEFT JOIN membre AS me ON(me.no_membre = ca.no_membre)", "l.no_carte IS NOT NULL", "");
            if (Avec(Parties.LIGNES_CLASSES))
                LireDetail(BuildTraitment, SQLLink, SClasses, "{0} {1}",
                    "sf.code_rfs", "sf.libelle", "SUM(d.qt_vte)", "SUM(d.pvt)",
                    "detvte AS d LEFT JOIN ligvte AS l ON(d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = d.no_sous_famille)", "", "");
            if (Avec(Parties.VENDEURS))
                LireDetail(BuildTraitment, SQLLink, SVendeurs, "{0} {1}",
                    "UPPER(v.nom)", "INITCAP(v.prenom)", "SUM(d.qt_vte)", "SUM(d.pvt)",
                    "detvte AS d LEFT JOIN ligvte AS l ON(d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN vendeur AS v ON(v.no_vendeur = COALESCE(d.no_vendeur, l.no_vendeur))", "", "");
            // Invoices whose t_annulation is true are left out; a NULL t_annulation counts as not
            // cancelled.
            if (Avec(Parties.DOCS_COMPTABLES))
                LireDetail(BuildTraitment, SQLLink, SDocs, "Facture {0} : {1}",
                    "f.codefacture", "f.ac_nom", "COUNT(DISTINCT f.no_facture)", "MAX(f.t_pvttc)",
                    "ligvtefacture AS lf JOIN facture AS f ON(f.no_facture = lf.no_facture) LEFT JOIN ligvte AS l ON(l.no_ligvte = lf.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)", "f.t_annulation IS NOT TRUE", "f.codefacture");
            return _Datas;
        }

        /// <summary>
        /// Ajoute une ligne à la page et, hors partie Journée, à la page de total. Une ligne Fin (un total) reste après
        /// les autres lignes de sa partie, aussi dans la page de total.
        /// </summary>
        private void Ajouter(Page Page, int Section, string Libelle, object Nombre, object Montant, bool Fin = false)
        {
            // The day-status lines stay on their own page only. Any other line also goes to the
            // total page when one exists; the null entry is skipped.
            foreach (Page p in new[] { Page, Section == SJournee ? null : _Total })
            {
                if (p == null) continue;
                int n;
                // TryGetValue leaves n at 0 for a section not yet used, so the section's first
                // line gets number 1.
                p.Lignes.TryGetValue(Section, out n);
                p.Lignes[Section] = ++n;
                // The ordering text joins rank, section and line number, padded to fixed widths so
                // that text order matches numeric order. For example, page 3, section
                // Encaissements, fifth line gives 0003.01.000005. A Fin line adds 900000 and gives
                // 0003.01.900005, which sorts after the ordinary lines of its section.
                _Datas.AddData(new object[] { p.Cle, LoadPack.Translate(_Culture, _Sections[Section]), Libelle, Nombre, Montant,
                    string.Format(CultureInfo.InvariantCulture, "{0:0000}.{1:00}.{2:000000}", p.Rang, Section, Fin ? 900000 + n : n) });
            }
        }

        private string T(string Texte)
        {
            return LoadPack.Translate(_Culture, Texte);
        }

        /// <summary>
        /// Short date plus time, used for cheques, whereas deferred payments show only the date.
        /// </summary>
        private string Date(DateTime D)
        {
            return D.ToString("g", _Culture);
        }

        private void AjouterPage(Page P, ZCaisse.PageResult R)
        {
            // The first line of every page says whether the day is closed.
            Ajouter(P, SJournee, R.FinDeJournee ? T("Journée clôturée") : T("Édition non définitive : journée non clôturée"), null, null);
            if (!string.IsNullOrEmpty(R.Controle)) Ajouter(P, SJournee, T("Contrôle") + " : " + R.Controle, null, null);

            decimal total = 0;
            int operations = 0;
            // Payment modes are listed in label order. The count is operations in minus operations
            // out: 5 in and 1 out give 4.
            foreach (ZCaisse.InfoReglement rg in R.Reglements.Values.OrderBy(r => r.Libelle))
            {
                string lib = rg.Libelle;
                // Modes flagged fPaysOrigine also show their second currency name.
                if ((rg.Flag & ComportementReglement.fPaysOrigine) != 0) lib += " (" + rg.NomMonnaie2 + ")";
                Ajouter(P, SEncaissements, lib, rg.EnPlus - rg.EnMoins, rg.Montant);
                total += rg.Montant;
                operations += rg.EnPlus - rg.EnMoins;
            }
            // Written with Fin so the total stays last in its section, on the total page too.
            Ajouter(P, SEncaissements, T("Total encaissé"), operations, total, true);

            Ajouter(P, SCaisse, T("Fond de caisse"), null, R.fontCaisse);
            Ajouter(P, SCaisse, T("Espèces encaissées"), R.listeEs.Count, R.totalEspece);
            // Cash-desk costs and cash remittance appear only when they are non-zero.
            if (R.totalFraisDeCaisse != 0) Ajouter(P, SCaisse, T("Frais de caisse"), null, R.totalFraisDeCaisse);
            if (R.remiseBanque != 0) Ajouter(P, SCaisse, T("Remise d'espèces"), null, R.remiseBanque);

            if (Avec(Parties.VENTES_EDITION))
            {
                Ajouter(P, SVentes, T("Tickets"), R.NbDebits, null);
                Ajouter(P, SVentes, T("Ventes"), R.QteVte, R.TotalVtes);
                Ajouter(P, SVentes, T("Retours"), R.QteRet, R.TotalRetours);
                // Turnover adds the sales and returns figures as read, for both the count and the
                // amount.
                Ajouter(P, SVentes, T("Chiffre d'affaires"), R.QteVte + R.QteRet, R.TotalVtes + R.TotalRetours);
                Ajouter(P, SVentes, T("Dont soldes"), null, R.TotalSoldes);
                Ajouter(P, SVentes, T("Dont promotions"), null, R.TotalPromo);
                Ajouter(P, SVentes, T("Remises caisse"), null, R.totalRemiseCaisse);
                if (R.NombreDefectueux != 0) Ajouter(P, SVentes, T("Défectueux"), R.NombreDefectueux, R.ListDefectueux.Sum(d => d.Amount));
                if (R.totalPassages != 0) Ajouter(P, SVentes, T("Passages"), R.totalPassages, null);
            }

            if (Avec(Parties.BONS_EDITION))
            {
                // Each issued voucher is one line with a count of 1: avoirs first, then acomptes,
                // then arrhes.
                foreach (var b in R.ListAvoir) Ajouter(P, SBons, T("Avoir") + " " + b.Code, 1, b.Montant);
                foreach (var b in R.ListAcompte) Ajouter(P, SBons, T("Acompte") + " " + b.Code, 1, b.Montant);
                foreach (var b in R.ListArrhes) Ajouter(P, SBons, T("Arrhes") + " " + b.Code, 1, b.Montant);
            }

            if (Avec(Parties.REMISE_BANQUE_EDITION))
            {
                foreach (ZCaisse.InfoRemiseBanque c in R.listeCheque) Ajouter(P, SRemiseBanque, T("Chèque du") + " " + Date(c.DateRemise), 1, c.Montant);
                foreach (ZCaisse.InfoRemiseBanque c in R.ListeRGDIF) Ajouter(P, SRemiseBanque, T("Règlement différé au") + " " + c.DateRemise.ToString("d", _Culture), 1, c.Montant);
                // The cheque total counts only listeCheque, not the deferred payments. Cards get a
                // total line without any detail lines.
                Ajouter(P, SRemiseBanque, T("Total chèques"), R.listeCheque.Count, R.listeCheque.Sum(c => c.Montant), true);
                Ajouter(P, SRemiseBanque, T("Total cartes"), R.listeCarte.Count, R.listeCarte.Sum(c => c.Montant), true);
            }

            if (Avec(Parties.REMISE_ESPECES_EDITION))
            {
                // One float line and one remittance line per cash-management entry, labelled with
                // its currencies.
                foreach (ZCaisse.InfoGestionCaisse g in R.ListeGestionCaisse.Values)
                {
                    Ajouter(P, SRemiseEspeces, T("Fond de caisse") + " " + g.Monnaies, null, g.FondCaisse);
                    Ajouter(P, SRemiseEspeces, T("Remise d'espèces") + " " + g.Monnaies, null, g.RemiseBanque);
                }
                foreach (ZCaisse.InfoRemiseAveugle a in R.ListeRemiseAveugle.Values) Ajouter(P, SRemiseEspeces, T("Remise aveugle") + " " + a.Libelle, null, a.Montant);
            }
        }

        /// <summary>
        /// Partie de détail lue en base, par journée, magasin et caisse : Format met en forme les deux champs de libellé,
        /// Nombre et Montant donnent les valeurs. Les lignes des pages non éditées sont laissées.
        /// </summary>
        private void LireDetail(ProgressTraitment Traitment, ISqlConnectionsPool Lieur, int Section, string Format,
            string Lib1, string Lib2, string Nombre, string Montant, string From, string Where, string OrderBy)
        {
            SQLSelectQuery Q = new SQLSelectQuery(Section);
            // Field order matters: the reader takes date, shop, till, the two label parts, the
            // count and the amount by position, 0 to 6.
            Q.AddSelectField("UPPER(e.date_vte)", "e.no_magasin", "e.caisse", Lib1, Lib2, Nombre, Montant);
            Q.FromClause = From;
            Q.WhereClause = Where;
            if (OrderBy != "") Q.AddOrderByField(OrderBy);
            // The table choice is reset first so that the previous section's choice does not carry
            // over. It is then limited to magasin and entvte before the filter clause is built.
            Filters.ResetPreciseTableToUse();
            Filters.PreciseTableToUse("magasin", "entvte");
            Filters.FilterQuery(Q.Query);
            Q.FiltersClause = Filters.SQLFilter;

            SQLDirectReader Reader = new SQLDirectReader(Lieur, new[] { Q });
            Reader.DatasTraitment += delegate(SQLDirectReader R, SQLReaderResult Result)
            {
                while (Result.DataReader.Read())
                {
                    R.CancelCheck();
                    // The key is rebuilt from the row and must match a page key exactly, date
                    // included, for the row to be kept.
                    DateMagCaisseIndex cle = new DateMagCaisseIndex
                    {
                        date = StringSQL.FromSQLDateTime(Result.DataReader.GetString(0)),
                        no_magasin = Result.DataReader.GetString(1),
                        no_caisse = Result.DataReader.GetInt32(2)
                    };
                    Page page;
                    // Rows for a day, shop or till without a page are dropped; an unclosed day
                    // that was left out is one such case.
                    if (!_Pages.TryGetValue(cle, out page)) continue;
                    // Trimming removes the stray space left by empty parts: with empty name parts,
                    // {0} {1} gives a single space, which trims to an empty text and is shown as
                    // Non renseigné.
                    string lib = LoadPack.StringLangFormat(_Culture, Format, Result.DataReader.GetString(3), Result.DataReader.GetString(4)).Trim();
                    if (lib == "") lib = T("Non renseigné");
                    // A NULL count, as in the payment detail, stays null instead of becoming 0.
                    object nombre = Result.DataReader.IsDBNull(5) ? null : (object)Result.DataReader.GetInt32(5);
                    Ajouter(page, Section, lib, nombre, Result.DataReader.GetDecimal(6));
                }
            };
            // The rows of this query are handled by the callback attached above.
            Reader.Execute(Traitment);
        }

        public override string ToString()
        {
            return LoadPack.Translate("Brouillard de caisse");
        }
    }
}
