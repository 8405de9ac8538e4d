/*
 * Finds the set of automatic promotions that gives a sale line its largest discount, then writes
 * that discount onto the line's details. Load reads the promotion groups active for the shop on
 * the sale date. It also fills each group unit's article or sub-family set from that unit's own
 * filtered query, then swaps the groups in under a lock. SetDebit attaches a sale line.
 * ValidePromo then collects matching details by key (Recolte), keeps the groups whose every unit
 * can be filled (PromoValide), searches combinations with _Max and _MaxGroup, and spreads the
 * chosen discounts over the details, with or without a promotion payment line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Filters;
using GestionBase;
using GestionBase.ClassWrite;
using Parametre;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using quaveZa;
using T = GestionBase.ClassWrite.TClassWrite;

namespace GestionVte.Lot.GestionPromo
{
    /// <summary>
    /// Holds two pieces of instance state reused across calls: the loaded promotion groups and,
    /// between SetDebit and ValidePromo, the sale line with its detail groups.
    /// </summary>
    [Obsolete]
    public class Promo
    {
        #region Champs

        /// <summary>
        /// Load keeps only lot plans whose start and end dates, when set, enclose this date.
        /// </summary>
        private readonly DateTime _DateVte;
        readonly string _No_Magasin;
        /// <summary>
        /// Set by SetDebit; Recolte and ValidePromo return at once while it is null.
        /// </summary>
        private TLigVte _LigVte;
        /// <summary>
        /// Payment template cloned by ValidePromo when a promotion payment line has to be created.
        /// </summary>
        readonly TReglement _RemiseAuto;
        /// <summary>
        /// Keyed by group number and replaced as a whole at the end of Load.
        /// </summary>
        private Dictionary<string, PromoGroup> _PromoGroups = new Dictionary<string, PromoGroup>();
        /// <summary>
        /// Built by Recolte and keyed by "A" plus the model criterion number or "F" plus the
        /// sub-family number. Cleared before each collection.
        /// </summary>
        private Dictionary<string, GroupVente> _GroupVentes = new Dictionary<string, GroupVente>();
        private readonly string _XMLFilterSession = "";
        /// <summary>
        /// Base query for model criterion numbers; each unit's own filter is appended to it as a
        /// WHERE clause.
        /// </summary>
        private readonly string _QueryArticle = "";
        private readonly string _QueryRFS = "";

        #endregion

        #region Constructeurs

        /// <summary>
        /// Only stores its arguments and prepares the two base queries; no database access happens
        /// before Load.
        /// </summary>
        public Promo(DateTime DateVte, string No_Magasin, TReglement RemiseAuto, string XMLFilter)
        {
            _DateVte = DateVte;
            _XMLFilterSession = XMLFilter;
            _No_Magasin = No_Magasin;
            _RemiseAuto = RemiseAuto;

            StringBuilder Query = new StringBuilder();

            Query.Append("SELECT ");
            Query.Append("no_critmod ");
            Query.Append("FROM critmod AS c ");
            Query.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");

            _QueryArticle = Query.ToString();


            StringBuilder QueryRfs = new StringBuilder();
            QueryRfs.Append("SELECT ");
            QueryRfs.Append("no_sous_famille ");
            QueryRfs.Append("FROM sous_famille AS sf ");

            _QueryRFS = QueryRfs.ToString();


        }

        #endregion

        #region Méthodes

        public void Load(ProgressTraitment Traitment, ISqlConnectionsPool Pool, IParamsValues Params)
        {
            StringBuilder Query = new StringBuilder();

            Query.Append("SELECT  ");
            Query.Append("pg.no_promogroup, pg.pourcentage, pg.libelle, pg.vterfs, pg.solde, pu.no_promounite, pu.qte, pu.filtrexml,pg.isnonlimite, pg.isfixe, pg.pvfixe, pg.isdernier, pg.IsRoundEuro ");
            Query.Append("FROM promounite AS pu ");
            Query.Append("LEFT JOIN promogroup AS pg ON(pu.no_promogroup = pg.no_promogroup) ");

            Query.Append("LEFT JOIN lotplan AS lp ON(lp.no_lotplan = pg.no_lotplan) ");
            Query.Append("LEFT JOIN lotplanmagasin AS lpm ON(lp.no_lotplan = lpm.no_lotplan) ");

            // Lot plans with a null start or end date are open on that side. Apostrophes are
            // doubled so the shop number stays inside its quoted SQL literal.
            Query.AppendFormat("WHERE (lp.datedebut IS NULL OR lp.datedebut <= '{0}') AND (lp.datefin IS NULL OR lp.datefin >= '{0}') AND lpm.no_magasin = '{1}' ", StringSQL.FormatSQLDate(_DateVte), (_No_Magasin ?? "").Replace("'", "''"));

            UserFilterComponent QueryComponent = new UserFilterComponent(Pool, Params, _XMLFilterSession, Query.ToString());

            QueryComponent.FilterQuery(Query.ToString());

            string WhereFilter = QueryComponent.SQLFilter;

            // The session filter adds a condition only when it yields a non-empty SQL clause.
            if (WhereFilter != "")
            {
                Query.AppendFormat("AND {0} ", WhereFilter);
            }

            // Récuperation du critère modèle
            Filters.FilterComponent QueryComponentArticle = new Filters.UserFilterComponent(Pool, Params, _XMLFilterSession);
            // These two components are prepared against the base queries and handed to the row
            // handler, which sets each unit's XML filter on them to build that unit's queries.
            QueryComponentArticle.FilterQuery(_QueryArticle);
            // Récuperation du critère sous-famille
            Filters.FilterComponent QueryComponentRFS = new Filters.UserFilterComponent(Pool, Params, _XMLFilterSession);
            QueryComponentRFS.FilterQuery(_QueryRFS);



            SQLDirectReader SqlDataConnection = new SQLDirectReader(Pool, Query.ToString());

            SqlDataConnection.DatasTraitment += Loader_DatasTraitment;
            // The two components reach Loader_DatasTraitment through ContextDatas at index 0 and
            // 1, in this order. The handler returns the group dictionary through
            // ContextReturnData.
            SqlDataConnection.Execute(Traitment, QueryComponentArticle, QueryComponentRFS);

            Dictionary<string, PromoGroup> Result = (Dictionary<string, PromoGroup>)SqlDataConnection.ContextReturnData;

            foreach (PromoGroup Enregistrement in Result.Values)
            {
                // Each unit then runs its own queries to fill its model set and, only for groups
                // allowing sub-family sales, its sub-family set. This happens before the groups
                // become visible.
                foreach (PromoUnite Promo in Enregistrement.PromoUnites)
                {
                    // Remplissage des requetes des modèles
                    SQLDirectReader DicoRequeteModele = new SQLDirectReader(Pool, Promo.RequeteArticle);
                    DicoRequeteModele.DatasTraitment += LoaderModele_DatasTraitment;
                    DicoRequeteModele.Execute(Promo);

                    if (Enregistrement.VteRFS)
                    {
                        //Remplissage des requetes des sous-familles
                        SQLDirectReader DicoRequeteSousFamille = new SQLDirectReader(Pool, Promo.RequeteRFS);
                        DicoRequeteSousFamille.DatasTraitment += LoaderRFS_DatasTraitment;
                        DicoRequeteSousFamille.Execute(Promo);

                    }
                }
            }
            // The groups replace the previous ones only once every unit is filled, under a lock on
            // this instance.
            lock (this)
            {
                _PromoGroups = Result;
            }

        }

        /// <summary>
        /// Adds each sub-family number returned by a unit's sub-family query to that unit, which
        /// arrives as the first context item.
        /// </summary>
        private void LoaderRFS_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            PromoUnite Unites = (PromoUnite)((object[])Reader.ContextDatas)[0];


            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                Unites.AddSousFamille(SqlDataResult.DataReader.GetString(0));
            }
        }



        /// <summary>
        /// Each row is one promotion unit joined with its group. The first row carrying a given
        /// group number creates the PromoGroup from columns 1 to 4 and 8 to 12. Every row,
        /// including the first, adds its own new unit, so a group with three unit rows ends with
        /// three units. Column 7, the unit's XML filter, drives that unit's queries.
        /// </summary>
        private void Loader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Filters.FilterComponent QueryComponentArticle = (Filters.FilterComponent)((object[])Reader.ContextDatas)[0];
            Filters.FilterComponent QueryComponentRFS = (Filters.FilterComponent)((object[])Reader.ContextDatas)[1];
            Dictionary<string, PromoGroup> Enregistrements = new Dictionary<string, PromoGroup>();

            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                string No_PromoGroup = SqlDataResult.DataReader.GetString(0);
                PromoUnite Promo;

                if (!Enregistrements.ContainsKey(No_PromoGroup))
                {
                    PromoGroup Enregistrement = new PromoGroup();

                    Enregistrement.Pourcentage = SqlDataResult.DataReader.GetDecimal(1);
                    Enregistrement.Libelle = SqlDataResult.DataReader.GetString(2);
                    Enregistrement.VteRFS = SqlDataResult.DataReader.GetBoolean(3);
                    Enregistrement.Solde = SqlDataResult.DataReader.GetBoolean(4);
                    Enregistrement.IsFixe = SqlDataResult.DataReader.GetBoolean(9);
                    Enregistrement.PvFixe = SqlDataResult.DataReader.GetDecimal(10);
                    Enregistrement.IsNonLimite = SqlDataResult.DataReader.GetBoolean(8);
                    Enregistrement.IsDernier = SqlDataResult.DataReader.GetBoolean(11);
                    Enregistrement.IsRoundEuro = SqlDataResult.DataReader.GetBoolean(12);

                    Enregistrements.Add(No_PromoGroup, Enregistrement);
                }
                Promo = new PromoUnite(Enregistrements[No_PromoGroup]);



                Promo.No_PromoUnite = SqlDataResult.DataReader.GetString(5);
                Promo.Qte = SqlDataResult.DataReader.GetInt32(6);
                // One component serves every row, so XMLFilter must be set before SQLFilter is
                // read. An empty SQLFilter leaves the base query, which selects every model
                // criterion.
                QueryComponentArticle.XMLFilter = SqlDataResult.DataReader.GetString(7);

                if (QueryComponentArticle.SQLFilter == "")
                {
                    Promo.RequeteArticle = this._QueryArticle;
                }
                else
                {
                    Promo.RequeteArticle = string.Format("{0} WHERE {1}", _QueryArticle, QueryComponentArticle.SQLFilter);
                }

                // Only groups allowing sub-family sales get a sub-family query; other units keep
                // RequeteRFS empty, and Load never runs it.
                if (Enregistrements[No_PromoGroup].VteRFS)
                {
                    QueryComponentRFS.XMLFilter = SqlDataResult.DataReader.GetString(7);

                    if (QueryComponentRFS.SQLFilter == "")
                    {
                        Promo.RequeteRFS = this._QueryRFS;
                    }
                    else
                    {
                        Promo.RequeteRFS = string.Format("{0} WHERE {1}", _QueryRFS, QueryComponentRFS.SQLFilter);
                    }

                }

                Enregistrements[No_PromoGroup].PromoUnites.Add(Promo);
            }
            Reader.ContextReturnData = Enregistrements;
        }

        /// <summary>
        /// Adds each model criterion number returned by a unit's article query to that unit's model
        /// set.
        /// </summary>
        private void LoaderModele_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            PromoUnite Promo = (PromoUnite)((object[])Reader.ContextDatas)[0];

            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                Promo.AddModeles(SqlDataResult.DataReader.GetString(0));
            }

        }

        /// <summary>
        /// Groups the sale line's details by article key and links each key to the promotion units
        /// it matches. A detail is skipped when it is quarantined for deletion, or when it is not a
        /// sub-family sale and its model criterion is null, empty or "%nil%". A detail on sale or
        /// promotion matches only Solde groups, and a sub-family detail only VteRFS groups.
        /// Example: a full-price detail with criterion 12 that matches units of groups G1 and G2
        /// makes key "A12" list both units.
        /// </summary>
        internal void Recolte()
        {
            if (_LigVte == null)
                return;

            foreach (TDetVte DetVte in _LigVte.DetVtes)
            {
                if (DetVte.Quarantaine == TypeQuarantaine.Suppression) continue;

                string Cle;
                if (DetVte.IsVteRFS)
                    Cle = "F" + DetVte.No_Sous_Famille;
                else if (DetVte.No_Critmod == "%nil%" || string.IsNullOrEmpty(DetVte.No_Critmod) || DetVte.No_Critmod == null)
                    continue;
                else
                    Cle = "A" + DetVte.No_Critmod;

                // Once a key exists, a later line on sale or promotion joins the group without its
                // promotions being rechecked: it only counts for Solde groups, which the earlier line
                // already matched. A full-price line is matched again.
                if (_GroupVentes.ContainsKey(Cle) && DetVte.IsSoldeOrPromo)
                {
                    _GroupVentes[Cle].AddDetVte(DetVte);
                }
                else
                {
                    foreach (PromoGroup Enregistrement in _PromoGroups.Values)
                    {
                        if (!DetVte.IsSoldeOrPromo || Enregistrement.Solde)
                        {
                            if (!DetVte.IsVteRFS || Enregistrement.VteRFS)
                            {
                                foreach (PromoUnite Unites in Enregistrement.PromoUnites)
                                {
                                    bool Vrai = false;

                                    if (DetVte.IsVteRFS)
                                        Vrai = Unites.ExisteRFS(DetVte.No_Sous_Famille);
                                    else if (DetVte.No_Critmod == "%nil%" || string.IsNullOrEmpty(DetVte.No_Critmod) || DetVte.No_Critmod == null)
                                        continue;
                                    else
                                        Vrai = Unites.ExisteModele(DetVte.No_Critmod);

                                    if (Vrai)
                                    {
                                        // The key's group is created on the first match. Each unit
                                        // is listed once per key, however many details match it.
                                        if (!_GroupVentes.ContainsKey(Cle))
                                        {
                                            GroupVente Group = new GroupVente(Cle);
                                            _GroupVentes.Add(Cle, Group);
                                        }
                                        if (!_GroupVentes[Cle].PromoUnites.Contains(Unites))
                                            _GroupVentes[Cle].PromoUnites.Add(Unites);
                                        // Called once for each unit the detail matches.
                                        _GroupVentes[Cle].AddDetVte(DetVte);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the sale line and drops the detail groups of any previous line; ValidePromo
        /// needs this call first.
        /// </summary>
        public void SetDebit(TLigVte LigVte)
        {
            _GroupVentes.Clear();
            _LigVte = LigVte;
        }

        /// <summary>
        /// Builds, for each promotion group, one PossibiliteGroup per unit holding the details that
        /// could fill it. It then drops the groups that cannot be completed and searches the best
        /// combination of the rest. Returns null when no combination gives a positive discount.
        /// </summary>
        internal List<PromoEncours> PromoValide()
        {
            Dictionary<string, GroupVente> GroupVentes = _GroupVentes;

            Dictionary<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>> DicoGlobalGroup = new Dictionary<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>>();

            foreach (GroupVente Group in GroupVentes.Values)
            {
                foreach (PromoUnite Unite in Group.PromoUnites)
                {
                    PromoGroup Promo = Unite.Parent;

                    foreach (TDetVte DetVte in Group.DetVtes.Keys)
                    {
                        // On sort les articles en quarantaine de l'algo
                        if (DetVte.Quarantaine == TypeQuarantaine.Suppression) continue;

                        // The Solde and sub-family rules are checked again per group, since the
                        // units of one key can come from several groups.
                        if (!DetVte.IsSoldeOrPromo || Promo.Solde)
                        {
                            if (!DetVte.IsVteRFS || Promo.VteRFS)
                            {
                                if (!DicoGlobalGroup.ContainsKey(Promo))
                                {
                                    DicoGlobalGroup.Add(Promo, new Dictionary<PromoUnite, PossibiliteGroup>());
                                }
                                if (!DicoGlobalGroup[Promo].ContainsKey(Unite))
                                {
                                    PossibiliteGroup Possible = new PossibiliteGroup(Unite);
                                    DicoGlobalGroup[Promo].Add(Unite, Possible);
                                }
                                DicoGlobalGroup[Promo][Unite].AddDetVte(DetVte);
                            }
                        }
                    }
                }
            }

            List<PromoGroup> Suppression = new List<PromoGroup>();

            foreach (KeyValuePair<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>> Possible in DicoGlobalGroup)
            {
                // A group is dropped in three cases: some unit has no candidate, a unit's quantity
                // is zero or less, or its candidates' quantities add up to less than the unit
                // needs. Example: a unit needing 3 pieces whose candidates have quantities 1 and 1
                // drops the whole group.
                if (Possible.Key.PromoUnites.Count != Possible.Value.Count)
                {
                    Suppression.Add(Possible.Key);
                    continue;
                }
                foreach (PromoUnite Unite in Possible.Key.PromoUnites)
                {
                    if (!Possible.Value.ContainsKey(Unite))
                    {
                        Suppression.Add(Possible.Key);
                        break;
                    }

                    if (!Possible.Value[Unite].Trier)
                    {
                        // Candidates are sorted once by descending price for _MaxGroup; Trier
                        // prevents sorting them again.
                        Possible.Value[Unite].Indices.Sort(_SortIndice);
                        Possible.Value[Unite].Trier = true;
                    }

                    int Qte = 0;
                    foreach (PossibiliteGroup.Indice Indice in Possible.Value[Unite].Indices)
                    {
                        if (Indice.DetVte.Quarantaine != TypeQuarantaine.Suppression)
                        {
                            Qte += Indice.Qte;
                        }
                    }

                    if (Qte < Unite.Qte || Unite.Qte <= 0)
                    {
                        Suppression.Add(Possible.Key);
                        break;
                    }
                }
            }
            foreach (PromoGroup Enregistrement in Suppression)
            {
                DicoGlobalGroup.Remove(Enregistrement);
            }

            // On a les possibilités viable, maintenant on va rechercher la meilleur solution

            Dictionary<PossibiliteGroup.Key, bool> DejaUtiliser = new Dictionary<PossibiliteGroup.Key, bool>();
            decimal Remises = 0;

            return _Max(DicoGlobalGroup, DejaUtiliser, null, ref Remises);
        }

        /// <summary>
        /// Recursively tries each remaining group as the next promotion, marks its picked details
        /// as used in a copy of the used set, and explores what can follow. It returns the list
        /// with the highest summed discount. A group can be picked again deeper down while unused
        /// details remain, and every order is tried, so the work grows quickly with the number of
        /// groups. Returns null, leaving Remises unchanged, when no pick gives a positive total.
        /// </summary>
        private List<PromoEncours> _Max(Dictionary<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>> DicPossible, Dictionary<PossibiliteGroup.Key, bool> DejaUtiliser, List<PromoEncours> PromoEncourss, ref decimal Remises)
        {
            bool Trouver = false;
            decimal MaxRemise = 0;
            List<PromoEncours> Renvoi = PromoEncourss;

            foreach (KeyValuePair<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>> Enregistrement in DicPossible)
            {
                PromoEncours Possible = _MaxGroup(Enregistrement, DejaUtiliser);
                if (Possible != null)
                {
                    // A fresh copy per candidate keeps sibling branches from seeing each other's
                    // used details.
                    Dictionary<PossibiliteGroup.Key, bool> Deja = new Dictionary<PossibiliteGroup.Key, bool>();

                    foreach (PossibiliteGroup.Key Key in DejaUtiliser.Keys)
                    {
                        Deja.Add(Key, true);
                    }

                    Possible.AddDeja(Deja);

                    decimal RemiseCours = Possible.Remise;

                    List<PromoEncours> PossiblePromo;
                    if (PromoEncourss != null)
                    {
                        PossiblePromo = new List<PromoEncours>();
                        foreach (PromoEncours Promo in PromoEncourss)
                        {
                            PossiblePromo.Add(Promo);
                        }
                    }
                    else
                    {
                        PossiblePromo = new List<PromoEncours>();
                    }

                    PossiblePromo.Add(Possible);

                    // Remises is the discount of the caller's pick, so the comparison is on the
                    // running total. Since MaxRemise starts at zero, only a positive total sets
                    // Trouver.
                    if (MaxRemise < RemiseCours + Remises)
                    {
                        Trouver = true;
                        Renvoi = PossiblePromo;
                        MaxRemise = RemiseCours + Remises;
                    }

                    // On return, RemiseCours holds this pick's discount plus the best chain after
                    // it, because the call adds to the value passed in and writes the total back.
                    // Example: pick A worth 5, then B worth 3, gives 8, which beats A alone.
                    PossiblePromo = _Max(DicPossible, Deja, PossiblePromo, ref RemiseCours);

                    if (MaxRemise < RemiseCours + Remises && PossiblePromo != null)
                    {
                        Renvoi = PossiblePromo;
                        MaxRemise = RemiseCours + Remises;
                    }
                }
            }
            if (!Trouver)
            {
                return null;
            }
            Remises = MaxRemise;
            return Renvoi;
        }



        /// <summary>
        /// Picks details for each unit of the group in order, skipping those used by earlier picks
        /// or by previous units of this group. Returns null as soon as a unit cannot be filled. A
        /// limited group needs exactly the unit quantity and stops there; a non-limited one takes
        /// every free candidate and needs at least that quantity.
        /// </summary>
        private PromoEncours _MaxGroup(KeyValuePair<PromoGroup, Dictionary<PromoUnite, PossibiliteGroup>> Enregistrement, Dictionary<PossibiliteGroup.Key, bool> DejaUtiliser)
        {
            PromoGroup Promo = Enregistrement.Key;

            PromoEncours Possibilite = new PromoEncours(Promo);

            Dictionary<PossibiliteGroup.Key, bool> DejaGroupe = new Dictionary<PossibiliteGroup.Key, bool>();

            foreach (PromoUnite Unite in Promo.PromoUnites)
            {
                List<PossibiliteGroup.Indice> Indices = new List<PossibiliteGroup.Indice>();

                PossibiliteGroup Possible = Enregistrement.Value[Unite];

                int i = 0;

                List<PossibiliteGroup.Indice> IndiceTrier = new List<PossibiliteGroup.Indice>();

                foreach (PossibiliteGroup.Indice Indice in Possible.Indices)
                {
                    // Quarantined candidates are skipped, and the first candidate with a quantity
                    // of zero or less ends the list.
                    if (Indice.DetVte.Quarantaine == TypeQuarantaine.Suppression) continue;

                    if (Indice.Qte <= 0)
                        break;

                    IndiceTrier.Add(Indice);
                }

                List<PossibiliteGroup.Indice> IndiceTriers = new List<PossibiliteGroup.Indice>();

                int j = 0;
                // Interleaves the dearest and cheapest candidates: prices 100, 80, 50, 20, 10
                // become 100, 10, 80, 20, 50, so a limited pick of two takes 100 and 10.
                int k = IndiceTrier.Count - 1;

                for (int l = 0; l < IndiceTrier.Count; l++)
                {
                    if (l % 2 == 0)
                        IndiceTriers.Add(IndiceTrier[j++]);
                    else
                        IndiceTriers.Add(IndiceTrier[k--]);
                }

                foreach (PossibiliteGroup.Indice Indice in IndiceTriers)
                {
                    if (!DejaUtiliser.ContainsKey(Indice.Key) && !DejaGroupe.ContainsKey(Indice.Key))
                    {
                        if (Indices.Count <= i)
                        {
                            Indices.Add(new PossibiliteGroup.Indice());
                        }
                        Indices[i] = Indice;
                        // DejaGroupe spans every unit of the group, so no candidate serves two
                        // units.
                        DejaGroupe[Indice.Key] = true;
                        i++;

                        if (!Unite.Parent.IsNonLimite && i == Unite.Qte)
                        {
                            break;
                        }
                    }
                }

                if (!Unite.Parent.IsNonLimite)
                {
                    if (i != Unite.Qte)
                    {
                        return null;
                    }
                }
                else
                {
                    if (i < Unite.Qte)
                    {
                        return null;
                    }
                }

                Possibilite.AddIndice(Indices.ToArray());
            }

            return Possibilite;
        }



        /// <summary>
        /// Orders by descending price: comparing prices 30 and 10 returns a negative value, so 30
        /// comes first.
        /// </summary>
        private int _SortIndice(PossibiliteGroup.Indice X, PossibiliteGroup.Indice Y)
        {
            return -X.PV.CompareTo(Y.PV);
        }



        /// <summary>
        /// Recomputes the line's automatic discounts from scratch under a lock on the sale line.
        /// When ParamVente.OptionVente.Promotion is set, discounts go onto the details only and any
        /// promotion payment is removed. Otherwise a promotion payment line carries the total.
        /// </summary>
        public void ValidePromo()
        {
            if (_LigVte == null)
                return;

            lock (_LigVte)
            {
                _LigVte.ResetRemiseAuto();
                _GroupVentes.Clear();

                Recolte();

                List<PromoEncours> Promos = PromoValide();

                TModReg RemiseAutoPresence = _LigVte.ModRegs.RechercherRemise(ComportementReglement.Promotion);

                if (RemiseAutoPresence != null)
                {
                    // An existing promotion payment is removed when nothing applies or the option
                    // is set, unless it is already quarantined for deletion. If promotions apply,
                    // it is kept and marked CreationEnTravail.
                    if (Promos == null || Promos.Count == 0 || ParamVente.OptionVente.Promotion)
                    {
                        if (RemiseAutoPresence.Quarantaine != TypeQuarantaine.Suppression)
                            _LigVte.SuppressionReglement(RemiseAutoPresence);
                    }
                    else
                    {
                        RemiseAutoPresence.Quarantaine = TypeQuarantaine.CreationEnTravail;
                    }
                }
                else if (!ParamVente.OptionVente.Promotion && Promos != null && Promos.Count != 0)
                {
                    // Created only when the option is off and a promotion applies, and linked to
                    // the line by its internal number.
                    RemiseAutoPresence = new TModReg();
                    RemiseAutoPresence.SetReglement((TReglement)_RemiseAuto.Clone());
                    RemiseAutoPresence.No_LigVte = _LigVte.No_Interne;
                    _LigVte.ModRegs.Add(RemiseAutoPresence);
                }

                // PromoValide returns either null or a non-empty list, so past this point there is
                // always something to apply.
                if (Promos == null)
                    return;

                if (!ParamVente.OptionVente.Promotion)
                {
                    if (RemiseAutoPresence != null)
                    {
                        _CalculRemiseAuto(RemiseAutoPresence, Promos);
                    }
                }
                else
                {
                    _RepartitionPromo(Promos);
                }
            }
        }

        /// <summary>
        /// Spreads each chosen promotion's discount over its picked details and flags the line as
        /// promoted. Every detail but the last gets its own share, and the last gets what remains
        /// of the rounded total, except in round-euro percentage groups, where it gets its own
        /// rounded share. Example with two decimals: prices 20, 15 and 10 at 10 % give 4.50, split
        /// as 2.00, 1.50 and 1.00 for the last.
        /// </summary>
        private void _RepartitionPromo(List<PromoEncours> Promos)
        {
            // The flag is reset for each promotion, so every "dernier" promotion credits its own
            // line at the lowest price.
            bool Dernier = false;
            foreach (PromoEncours Promo in Promos)
            {
                Dernier = false;
                // Reading Remise also sets PvMoinsChere and, for fixed groups, Pourcentage on the
                // shared PromoGroup, which the loop below uses for this promotion.
                decimal Remise = RoundEuro(Promo.PromoGroup.IsRoundEuro, Promo.Remise);

                for (int i = 0; i < Promo.Indices.Count - 1; i++)
                {
                    PossibiliteGroup.Indice Indice = Promo.Indices[i];
                    decimal RemiseLigne = 0;
                    // In a "dernier" group, only the first detail priced at the cheapest price
                    // takes the whole discount. If that detail comes last, the remainder step
                    // gives it everything.
                    if (Promo.PromoGroup.IsDernier)
                    {
                        if (Indice.PV == Promo.PromoGroup.PvMoinsChere && !Dernier)
                        {
                            RemiseLigne = RoundEuro(Promo.PromoGroup.IsRoundEuro, Promo.Remise);
                            Dernier = true;
                        }
                    }
                    else
                    {
                        // For a fixed group Pourcentage was derived by Remise, so these shares
                        // spread the fixed price: prices 30 and 20 with PvFixe 40 give 0.2, so 6
                        // and 4.
                        RemiseLigne = RoundEuro(Promo.PromoGroup.IsRoundEuro, Indice.PV * Promo.PromoGroup.Pourcentage);
                    }

                    Remise -= RemiseLigne;

                    TDetVte DetVte = Indice.DetVte;
                    DetVte.RemiseAuto += RemiseLigne;
                }

                PossibiliteGroup.Indice UltimeIndice = Promo.Indices[Promo.Indices.Count - 1];
                if (Promo.PromoGroup.IsDernier)
                {
                    TDetVte DetVte = UltimeIndice.DetVte;
                    DetVte.RemiseAuto += Remise;
                }
                else if (!Promo.PromoGroup.IsRoundEuro)
                {
                    TDetVte DetVte = UltimeIndice.DetVte;
                    DetVte.RemiseAuto += Remise;
                }
                else
                {
                    TDetVte DetVte = UltimeIndice.DetVte;
                    DetVte.RemiseAuto += RoundEuro(Promo.PromoGroup.IsRoundEuro, UltimeIndice.PV * Promo.PromoGroup.Pourcentage);
                }
            }

            _LigVte.Promo = true;
        }
        #endregion

        /// <summary>
        /// Spreads discounts like _RepartitionPromo, except that shares use ordinary decimal
        /// rounding and the last detail always takes the remainder. The rounded promotion totals
        /// are summed into the payment's amount Rg.
        /// </summary>
        private void _CalculRemiseAuto(TModReg Remise, List<PromoEncours> Promos)
        {
            decimal Total = 0;

            bool Dernier = false;
            foreach (PromoEncours Promo in Promos)
            {
                Dernier = false;
                decimal Remises = RoundEuro(Promo.PromoGroup.IsRoundEuro, Promo.Remise);

                Total += Remises;


                for (int i = 0; i < Promo.Indices.Count - 1; i++)
                {
                    PossibiliteGroup.Indice Indice = Promo.Indices[i];
                    decimal RemiseLigne = 0;


                    
                        if (Promo.PromoGroup.IsDernier)
                        {
                            if (Indice.PV == Promo.PromoGroup.PvMoinsChere && !Dernier)
                            {
                                RemiseLigne = RoundEuro(Promo.PromoGroup.IsRoundEuro, Promo.Remise);
                                Dernier = true;
                            }
                        }
                        else
                        {
                            RemiseLigne = RoundEuro(false, Indice.PV * Promo.PromoGroup.Pourcentage);
                        }

                    Remises -= RemiseLigne;

                    TDetVte DetVte = Indice.DetVte;
                    DetVte.RemiseAuto += RemiseLigne;
                }


                TDetVte Detail = Promo.Indices[Promo.Indices.Count - 1].DetVte;
                Detail.RemiseAuto += Remises;
            }


            // A zero total leaves nothing to carry, so the payment line is removed.
            if (Total != 0)
            {
                Remise.Rg = Total;
            }
            else
            {
                _LigVte.SuppressionReglement(Remise);
            }
        }

        /// <summary>
        /// In round-euro mode, whole values stay as they are and any fraction goes to the next
        /// whole unit away from zero: 4.20 gives 5 and -4.20 gives -5. Zero counts as whole, so it
        /// never reaches the division. Otherwise the value is rounded to the user's decimal count,
        /// to even at midpoints.
        /// </summary>
        public decimal RoundEuro(bool IsRoundEuro, decimal Valeur)
        {
            if (IsRoundEuro)
            {
                if (Valeur == Math.Truncate(Valeur))
                {
                    return Math.Round(Valeur, 0, MidpointRounding.ToEven);
                }

                return Math.Truncate(Valeur) + 1 * Valeur / Math.Abs(Valeur);
            }

            return Math.Round(Valeur, CurrentUser.Params.Comportement.TailleDecimal);
        }
    }
}
