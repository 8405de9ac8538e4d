/*
 * Computes automatic promotions for a sale. Load reads the promotion groups in force for the sale
 * day and store, each with units that need a quantity of items and accept sets of article
 * criterion and sub-family ids. SetDebit attaches the sale. ValidePromo then works under a lock on
 * that sale: Recolte sorts the lines into key buckets, PromoValide turns each matching line into
 * one candidate per unit sold, and _Max searches sequences of groups that never reuse an item for
 * the largest total discount. The winning list is spread over the lines' RemiseAuto; when the
 * Promotion option is off it is also totalled into an automatic ModReg. Load must run before
 * ValidePromo, because matching only sees _PGroups.
 */
using System;
using System.Collections.Generic;
using System.Text;

using static norteRo.QueVeuxTu;

namespace evroBex
{
    public class PromoNF525
    {
        #region Membre
        /// <summary>
        /// Supplies the sale date and store number used by Load, and the Promotion option read by
        /// ValidePromo.
        /// </summary>
        private MetierJourneeVente _MetierJourneeVente;
        /// <summary>
        /// Null until SetDebit is called; Recolte and ValidePromo return at once while it is null.
        /// </summary>
        private MetierDebit _MetierDebit;
        private readonly string _XMLFilterSession = "";
        /// <summary>
        /// Base query with no WHERE clause, selecting every no_critmod; each unit's article query
        /// is this text, or this text plus " WHERE " and the unit's filter condition.
        /// </summary>
        private readonly string _QueryArticle = "";
        /// <summary>
        /// Same pattern for sub-family ids; only built and run for groups with VteRFS.
        /// </summary>
        private readonly string _QueryRFS = "";
        /// <summary>
        /// Keyed by no_promogroup; Load replaces the whole dictionary rather than editing it.
        /// </summary>
        private Dictionary<string, PGroup> _PGroups = new Dictionary<string, PGroup>();
        /// <summary>
        /// Buckets from Recolte, keyed "F" plus a sub-family number or "A" plus a criterion number;
        /// cleared by SetDebit and at the start of each ValidePromo.
        /// </summary>
        private Dictionary<string, GVente> _GVentes = new Dictionary<string, GVente>();
        #endregion

        #region Constructeur
        public PromoNF525(MetierJourneeVente MetierJourneeVente, string XMLFilter)
        {
            _MetierJourneeVente = MetierJourneeVente;
            _XMLFilterSession = XMLFilter;
            StringBuilder Builder = new StringBuilder();
            Builder.Append("SELECT ");
            Builder.Append("no_critmod ");
            Builder.Append("FROM critmod AS c ");
            Builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
            _QueryArticle = Builder.ToString();
            Builder = new StringBuilder();
            Builder.Append("SELECT ");
            Builder.Append("no_sous_famille ");
            Builder.Append("FROM sous_famille AS sf ");
            _QueryRFS = Builder.ToString();
        }
        #endregion

        #region Chargement des promo
        public void Load(RepGestionBase.ContexteMetier ContexteMetier)
        {
            StringBuilder Builder = new StringBuilder();
            Builder.Append("SELECT  ");
            // The reader below reads by index, so this column order matters: 0 group id, 1 to 4
            // group settings, 5 to 7 unit id, quantity and XML filter, 8 to 12 more group flags.
            Builder.Append("pg.no_promogroup, pg.pourcentage, pg.libelle, pg.vterfs, pg.solde, pu.no_promounite, pu.qte, pu.filtrexml,pg.isnonlimite, pg.isfixe, pg.pvfixe, pg.isdernier, pg.IsRoundEuro ");
            Builder.Append("FROM promounite AS pu ");
            Builder.Append("LEFT JOIN promogroup AS pg ON(pu.no_promogroup = pg.no_promogroup) ");
            Builder.Append("LEFT JOIN lotplan AS lp ON(lp.no_lotplan = pg.no_lotplan) ");
            Builder.Append("LEFT JOIN lotplanmagasin AS lpm ON(lp.no_lotplan = lpm.no_lotplan) ");
            // A null start or end date leaves the plan open on that side. The store number has its
            // single quotes doubled before it goes inside the literal.
            Builder.AppendFormat("WHERE (lp.datedebut IS NULL OR lp.datedebut <= '{0}') AND (lp.datefin IS NULL OR lp.datefin >= '{0}') AND lpm.no_magasin = '{1}' ", RepCommon.StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), Convert.ToString((object)_MetierJourneeVente.GetEntVteNoMagasin()).Replace("'", "''"));
            Filters.UserFilterComponent FilterPromos = new Filters.UserFilterComponent(ContexteMetier, _XMLFilterSession, Builder.ToString());
            FilterPromos.FilterQuery(Builder.ToString());
            string SQLFilter = FilterPromos.SQLFilter;
            // An empty SQLFilter means the session filter adds no condition.
            if (SQLFilter != "")
            {
                Builder.AppendFormat("AND {0} ", SQLFilter);
            }
            // Both components are created once and reused for every row; the loop assigns each
            // unit's filtrexml to XMLFilter and then reads SQLFilter, so each unit gets its own
            // condition.
            Filters.FilterComponent filterpromArticle = new Filters.UserFilterComponent(ContexteMetier, _XMLFilterSession);
            filterpromArticle.FilterQuery(_QueryArticle);
            Filters.FilterComponent filterpromRFS = new Filters.UserFilterComponent(ContexteMetier, _XMLFilterSession);
            filterpromRFS.FilterQuery(_QueryRFS);

            // Built locally and assigned to _PGroups only after every unit query has run, so an
            // exception while loading leaves the previous groups in place.
            Dictionary<string, PGroup> promoGroups = new Dictionary<string, PGroup>();
            ContexteMetier.SQLReader(Builder.ToString(), delegate(RepGestionSQL.SQLReaderResult data)
            {
                string no_promo = data.DataReader.GetString(0);

                // One row comes per unit, so group settings are read only from the first row of
                // each no_promogroup; later rows of that group just add units.
                if (promoGroups.ContainsKey(no_promo) == false)
                {
                    PGroup promoGroup = new PGroup();
                    promoGroup.Pourcentage = data.DataReader.GetDecimal(1);
                    promoGroup.Libelle = data.DataReader.GetString(2);
                    promoGroup.VteRFS = data.DataReader.GetBoolean(3);
                    promoGroup.Solde = data.DataReader.GetBoolean(4);
                    promoGroup.IsFixe = data.DataReader.GetBoolean(9);
                    promoGroup.PvFixe = data.DataReader.GetDecimal(10);
                    promoGroup.IsNonLimite = data.DataReader.GetBoolean(8);
                    promoGroup.IsDernier = data.DataReader.GetBoolean(11);
                    promoGroup.IsRoundEuro = data.DataReader.GetBoolean(12);
                    promoGroups.Add(no_promo, promoGroup);
                }
                PUnite promoUnite = new PUnite(promoGroups[no_promo]);
                promoUnite.No_PUnite = data.DataReader.GetString(5);
                promoUnite.Qte = data.DataReader.GetInt32(6);

                filterpromArticle.XMLFilter = data.DataReader.GetString(7);
                // With no condition the unit keeps the bare query, which returns every critmod, so
                // the unit accepts any article criterion.
                if (filterpromArticle.SQLFilter == "")
                {
                    promoUnite.RequeteArticle = _QueryArticle;
                }
                else
                {
                    promoUnite.RequeteArticle = string.Format("{0} WHERE {1}", _QueryArticle, filterpromArticle.SQLFilter);                    
                }

                // Other groups keep RequeteRFS at its empty default, and the second pass below
                // checks the same flag before running it.
                if (promoGroups[no_promo].VteRFS == true)
                {
                    filterpromRFS.XMLFilter = data.DataReader.GetString(7);
                    if (filterpromRFS.SQLFilter == "")
                    {
                        promoUnite.RequeteRFS = _QueryRFS;
                    }
                    else
                    {
                        promoUnite.RequeteRFS = string.Format("{0} WHERE {1}", _QueryRFS, filterpromRFS.SQLFilter);                        
                    }

                }
                promoGroups[no_promo].PUnites.Add(promoUnite);
            }
            );
            // Second pass: each unit's queries fill its criterion and sub-family sets, which
            // Recolte tests lines against.
            foreach (PGroup promoGroup in promoGroups.Values)
            {
                foreach (PUnite promoUnite in promoGroup.PUnites)
                {
                    ContexteMetier.SQLReader(promoUnite.RequeteArticle, delegate(RepGestionSQL.SQLReaderResult data)
                    {
                        promoUnite.AddCritMod(data.DataReader.GetInt64(0));
                    }
                    );

                    if (promoGroup.VteRFS == true)
                    {
                        ContexteMetier.SQLReader(promoUnite.RequeteRFS, delegate(RepGestionSQL.SQLReaderResult data)
                        {
                            promoUnite.AddSousFamille(data.DataReader.GetInt64(0));
                        }
                        );
                    }
                }
            }
            lock (this)
            {
                this._PGroups = promoGroups;
            }
        }
        #endregion

        #region Récolte les lignes gênantes
        /// <summary>
        /// Fills _GVentes with buckets of lines and the units that accept their key; PromoValide
        /// works from _GVentes alone. The method does not clear _GVentes itself, so callers clear
        /// it first, as ValidePromo does.
        /// </summary>
        internal void Recolte()
        {
            if (_MetierDebit == null)
            {
                return;
            }
            foreach (MetierDebit.DetVte DetVte in _MetierDebit.GetDetVtes())
            {
                // Lines in FXG quarantine never take part in promotions; PromoValide and _MaxGroup
                // skip them as well.
                if (DetVte.GetQuarantaine() == RepCommon.TypeQuarantaine.FXG)
                {
                    continue;
                }
                string Clef = "";
                // The sub-family test comes first, so a line flagged both ways is keyed by
                // sub-family; sub-family 12 gives "F12", criterion 7 gives "A7".
                if (DetVte.IsVteRFS == true)
                {
                    Clef = "F" + DetVte.GetNoSousFamille().Value.ToString();
                }
                else if (DetVte.IsCritMod == true)
                {
                    Clef = "A" + DetVte.GetNoCritMod().Value.ToString();
                }
                else
                {
                    continue;
                }
                // When the key is already known, the units were matched for an earlier line with
                // the same key. A line on sale or promotion only counts for Solde groups, which the
                // earlier line already matched, so only the line is added.
                if (_GVentes.ContainsKey(Clef) == true && DetVte.IsSoldeOrPromo == true)
                {
                    _GVentes[Clef].AddDetVte(DetVte);
                    continue;
                }
                // Group eligibility: lines on sale or promotion fit only Solde groups, and
                // sub-family lines fit only VteRFS groups.
                foreach (PGroup promoGroup in _PGroups.Values)
                {
                    if (DetVte.IsSoldeOrPromo == true && promoGroup.Solde == false)
                    {
                        continue;
                    }
                    if (DetVte.IsVteRFS == true && promoGroup.VteRFS == false)
                    {
                        continue;
                    }
                    foreach (PUnite promoUnite in promoGroup.PUnites)
                    {
                        bool Exist = false;
                        // The unit is tested with the same id the key was built from.
                        if (DetVte.IsVteRFS == true)
                        {
                            Exist = promoUnite.ExisteRFS(DetVte.GetNoSousFamille().Value);
                        }
                        else if (DetVte.IsCritMod == true)
                        {
                            Exist = promoUnite.ExisteCritMod(DetVte.GetNoCritMod().Value);
                        }
                        else
                        {
                            continue;
                        }
                        if (Exist == true)
                        {
                            // The bucket is created on the first match, so a key that matches no
                            // unit never gets a GVente and its lines stay out of PromoValide.
                            if (_GVentes.ContainsKey(Clef) == false)
                            {
                                GVente G = new GVente(Clef);
                                _GVentes.Add(Clef, G);
                            }
                            // A unit is listed once per bucket, however many lines with that key
                            // match it.
                            if (_GVentes[Clef].PUnites.Contains(promoUnite) == false)
                            {
                                _GVentes[Clef].PUnites.Add(promoUnite);
                            }
                            _GVentes[Clef].AddDetVte(DetVte);
                        } // fin if
                    }// Fin foreach PUnite
                } // Fin foreach PGroup
            } // Fin foreach DetVte
        }
        #endregion

        #region SetDebit
        public void SetDebit(MetierDebit MetierDebit)
        {
            // Drops the previous sale's buckets so they cannot mix with the new sale's lines.
            _GVentes.Clear();
            this._MetierDebit = MetierDebit;
        }
        #endregion

        #region Valide Promo
        /// <summary>
        /// Turns the buckets into candidate items per group and unit, drops groups that cannot be
        /// filled, then starts the search. Returns null when no group can be formed.
        /// </summary>
        private List<PEncours> PromoValide()
        {
            Dictionary<string, GVente> dicG = this._GVentes;
            // Group to unit to candidate list. The same line can be a candidate for several units;
            // _MaxGroup stops one item from being used twice.
            Dictionary<PGroup, Dictionary<PUnite, PossibleGroup>> PossibleGroups = new Dictionary<PGroup, Dictionary<PUnite, PossibleGroup>>();
            // récolte par gvente les possibilités
            foreach (GVente G in dicG.Values)
            {
                foreach (PUnite promy in G.PUnites)
                {
                    PGroup promoGroup = promy.Parent;
                    // Key matching in Recolte skipped the eligibility checks for a line on sale
                    // added to an existing key. They are run again here for every line.
                    foreach (MetierDebit.DetVte DetVte in G.DetVtes.Keys)
                    {
                        if (DetVte.GetQuarantaine() == RepCommon.TypeQuarantaine.FXG)
                        {
                            continue;
                        }
                        if (DetVte.IsSoldeOrPromo == true && promoGroup.Solde == false)
                        {
                            continue;
                        }
                        if (DetVte.IsVteRFS == true && promoGroup.VteRFS == false)
                        {
                            continue;
                        }
                        if (PossibleGroups.ContainsKey(promoGroup) == false)
                        {
                            PossibleGroups.Add(promoGroup, new Dictionary<PUnite, PossibleGroup>());
                        }
                        if (PossibleGroups[promoGroup].ContainsKey(promy) == false)
                        {
                            PossibleGroup pg = new PossibleGroup(promy);
                            PossibleGroups[promoGroup].Add(promy, pg);
                        }
                        // AddDetVte adds one Indice per unit of the line's quantity.
                        PossibleGroups[promoGroup][promy].AddDetVte(DetVte);
                    }
                }
            }


            // A group survives only if every unit has candidates whose total Qte, FXG items left
            // out, reaches the unit's Qte, and that Qte is positive. A unit needing 3 items fed by
            // one line sold twice totals 2, so the whole group is dropped.
            List<PGroup> pgToRemove = new List<PGroup>();
            foreach (KeyValuePair<PGroup, Dictionary<PUnite, PossibleGroup>> pair in PossibleGroups)
            {
                // Fewer candidate lists than units means some unit matched no line.
                if (pair.Key.PUnites.Count != pair.Value.Count)
                {
                    pgToRemove.Add(pair.Key);
                    continue;
                }
                foreach (PUnite punite in pair.Key.PUnites)
                {
                    if (pair.Value.ContainsKey(punite) == false)
                    {
                        pgToRemove.Add(pair.Key);
                        break;
                    }
                    PossibleGroup val = pair.Value[punite];
                    // Sorts by unit price, highest first, once; _MaxGroup relies on this order
                    // when it picks items.
                    if (val.Trier == false)
                    {
                        val.Indices.Sort(this._SortIndice);
                        val.Trier = true;
                    }
                    int totqte = 0;
                    foreach (PossibleGroup.Indice indice in val.Indices)
                    {
                        if (indice.DetVte.GetQuarantaine() == RepCommon.TypeQuarantaine.FXG)
                        {
                            continue;
                        }
                        // A returned item has Qte -1 and lowers the total.
                        totqte += indice.Qte;
                    }
                    if (totqte < punite.Qte || punite.Qte <= 0)
                    {
                        pgToRemove.Add(pair.Key);
                        break;
                    }
                }
            }
            // Removal waits until the loop ends because a Dictionary cannot be changed while it is
            // enumerated.
            foreach (PGroup pg in pgToRemove)
            {
                PossibleGroups.Remove(pg);
            }
            // The search starts with no item used, no group chosen and a running total of zero.
            Dictionary<PossibleGroup.Key, bool> keydejavu = new Dictionary<PossibleGroup.Key, bool>();
            decimal Remises = 0;
            return this._Max(PossibleGroups, keydejavu, null, ref Remises);
        }

        /// <summary>
        /// Depth-first search. At each level every group that can still be filled from unused items
        /// is tried, its items are added to a copy of the used set, and the search goes one level
        /// deeper. Remises carries the total of the groups already on the path and, when something
        /// better is found, comes back as the best total reached from here. Returns the best list,
        /// or null when no group fits at this level.
        /// </summary>
        private List<PEncours> _Max(Dictionary<PGroup, Dictionary<PUnite, PossibleGroup>> DicPossible, Dictionary<PossibleGroup.Key, bool> DejaUtiliser, List<PEncours> PEncourss, ref decimal Remises)
        {
            // True only when some group fits at this level; otherwise null is returned and the
            // caller keeps its own result.
            bool FindbyMe = false;
            decimal RemisesMax = 0;
            List<PEncours> MaxEncours = PEncourss;
            foreach (KeyValuePair<PGroup, Dictionary<PUnite, PossibleGroup>> pair in DicPossible)
            {
                // The same group may be chosen again deeper down, as long as enough unused items
                // remain for all its units.
                PEncours pgE = this._MaxGroup(pair, DejaUtiliser);
                if (pgE != null)
                {
                    // A fresh copy per branch keeps the items chosen in one branch out of its
                    // sibling branches.
                    Dictionary<PossibleGroup.Key, bool> Deja = new Dictionary<PossibleGroup.Key, bool>();
                    foreach (PossibleGroup.Key key in DejaUtiliser.Keys)
                    {
                        Deja.Add(key, true);
                    }
                    pgE.AddDeja(Deja);
                    // Reading Remise also writes computed prices onto the shared PGroup; see
                    // PEncours.Remise.
                    decimal mesremises = pgE.Remise;
                    List<PEncours> pegs = null;
                    if (PEncourss != null)
                    {
                        // Each branch gets its own copy of the path, so adding pgE does not change
                        // the caller's list.
                        pegs = new List<PEncours>();
                        foreach (PEncours encours in PEncourss)
                        {
                            pegs.Add(encours);
                        }
                    }
                    else
                    {
                        pegs = new List<PEncours>();
                    }
                    pegs.Add(pgE);
                    // The comparison is strict, so with equal totals the first sequence found is
                    // kept. With disjoint groups A worth 5 and B worth 8: [A] gives 5, the
                    // recursion gives [A, B] at 13, and the later [B] at 8 and [B, A] at 13 do not
                    // replace it.
                    if (RemisesMax < mesremises + Remises)
                    {
                        FindbyMe = true;
                        MaxEncours = pegs;
                        RemisesMax = mesremises + Remises;
                    }
                    // mesremises goes in as this group's discount. When something deeper fits, it
                    // comes back as that discount plus the best deeper total, and adding Remises
                    // gives the full path total.
                    List<PEncours> git = this._Max(DicPossible, Deja, pegs, ref mesremises);
                    if (RemisesMax < mesremises + Remises && git != null)
                    {
                        MaxEncours = git;
                        RemisesMax = mesremises + Remises;
                    }
                }
            }
            if (FindbyMe == false) // pas de max
            {
                return null;
            }

            // Hands the best total back through ref; the caller reads it as its own mesremises.
            Remises = RemisesMax;

            return MaxEncours;
        }

        /// <summary>
        /// Picks the items for each unit of one group, skipping items already used on this path or
        /// by an earlier unit of the same group. It
        /// returns null when a unit cannot get exactly Qte items, or at least Qte items when the
        /// group is not limited.
        /// </summary>
        PEncours _MaxGroup(KeyValuePair<PGroup, Dictionary<PUnite, PossibleGroup>> Enregistrement, Dictionary<PossibleGroup.Key, bool> DejaUtiliser)
        {
            PGroup promoGroup = Enregistrement.Key;
            PEncours pen = new PEncours(promoGroup);
            // DejaGroupe is local to this call, so it starts empty for every group tried, while
            // DejaUtiliser carries the items of groups chosen earlier on the path.
            Dictionary<PossibleGroup.Key, bool> DejaGroupe = new Dictionary<PossibleGroup.Key, bool>();

            foreach (PUnite promoUnite in promoGroup.PUnites)
            {
                List<PossibleGroup.Indice> Indices = new List<PossibleGroup.Indice>();
                PossibleGroup possibleGroup = Enregistrement.Value[promoUnite];
                int TotalTrouver = 0;
                List<PossibleGroup.Indice> li = new List<PossibleGroup.Indice>();
                // Candidates arrive sorted by price, highest first; collection stops at the first
                // item whose Qte is not positive.
                foreach (PossibleGroup.Indice indice in possibleGroup.Indices)
                {
                    if (indice.DetVte.GetQuarantaine() == RepCommon.TypeQuarantaine.FXG)
                    {
                        continue;
                    }
                    if (indice.Qte <= 0)
                    {
                        break;
                    }
                    li.Add(indice);                    
                }
                
                
                // Reorders by taking alternately from the most and least expensive ends, so prices
                // 50, 40, 30, 20, 10 become 50, 10, 40, 20, 30, and a unit needing 2 items takes
                // 50 and 10.
                List<PossibleGroup.Indice> lj = new List<PossibleGroup.Indice>();
                int i = 0;
                int j = li.Count-1;
                for (int cpt = 0; cpt < li.Count; cpt++)
                {
                    if ((cpt & 1) == 0)
                    {
                        lj.Add(li[i++]);
                    }
                    else
                    {
                        lj.Add(li[j--]);
                    }

                }
                foreach (PossibleGroup.Indice indice in lj)
                {
                    if (DejaUtiliser.ContainsKey(indice.Key) == true || DejaGroupe.ContainsKey(indice.Key) == true)
                    {
                        continue;
                    }
                    // Grows the list by one slot and fills it, so Indices ends up holding the
                    // items taken, in order.
                    if(Indices.Count <= TotalTrouver)
                    {
                        Indices.Add(new PossibleGroup.Indice());
                    }
                    Indices[TotalTrouver] = indice; 
                    DejaGroupe[indice.Key] = true;
                    TotalTrouver++;
                    // A limited group stops at exactly Qte items; a non-limited group takes every
                    // unused item it is offered.
                    if (promoUnite.Parent.IsNonLimite == false && TotalTrouver == promoUnite.Qte)
                    {
                        break;
                    }
                }
                if (promoUnite.Parent.IsNonLimite == false)
                {
                    if (TotalTrouver != promoUnite.Qte)
                    {
                        return null;
                    }
                }
                else if (TotalTrouver < promoUnite.Qte)
                {
                    return null;
                }
                // The items of every unit go into one PEncours, so its total and cheapest price
                // cover the whole group.
                pen.AddIndice(Indices.ToArray());
            }

            return pen;
        }


        int _SortIndice(PossibleGroup.Indice X, PossibleGroup.Indice Y)
        {
            // The negated comparison sorts by descending unit price: 10, 50, 30 become 50, 30, 10.
            return -X.PV.CompareTo(Y.PV);
        }
        public void ValidePromo()
        {
            if (_MetierDebit == null)
            {
                return;
            }
            // The whole recomputation runs under a lock on the sale object.
            lock (_MetierDebit)
            {
                // Runs before any line's RemiseAuto is raised below, since both distribution
                // methods only add to RemiseAuto.
                _MetierDebit.ResetRemiseAuto();
                _GVentes.Clear();
                Recolte();
                List<PEncours> Promos = PromoValide();
                MetierDebit.ModReg Remise = _MetierDebit.RechercherRemise(RepCommon.ComportementReglement.AUTO);
                if (Remise != null)
                {
                    // An existing automatic ModReg is removed when nothing qualifies or when the
                    // Promotion option is on, since then discounts go only onto the lines.
                    if ((Promos == null || Promos.Count == 0 || _MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.Promotion == true) == true)
                    {
                        Remise.Remove();
                    }

                }
                else
                {
                    // A ModReg with code "ru" is created only when the Promotion option is off and
                    // at least one promotion applies.
                    if ((_MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.Promotion == false && (Promos != null && Promos.Count != 0)) == true)
                    {
                        Remise = _MetierDebit.AddModReg("ru", null, null, null);
                    }
                }
                // _Max returns either null or a list holding at least one PEncours, so null is the
                // only case with no promotion.
                if (Promos == null)
                {
                    return;
                }
                // Option off: spread over the lines and totalled into the ModReg. Option on:
                // spread over the lines only, and the sale is marked IsPromo.
                if (_MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.Promotion == false)
                {
                    if (Remise != null)
                    {
                        _CalculRemiseAuto(Remise, Promos);
                    }
                    return;
                    
                }
                _RepartitionPromo(Promos);
            }
        }
        #endregion

        #region Répartition Promo
        /// <summary>
        /// Writes each chosen group's discount onto its items' RemiseAuto. Every item but the last
        /// gets its own share, and the last takes whatever remains of the rounded group total. For
        /// percentage groups with IsRoundEuro, the last item instead gets its own rounded share.
        /// </summary>
        void _RepartitionPromo(List<PEncours> Promos)
        {
            // dernier is reset for each group, so every IsDernier group gives its discount to its
            // own cheapest item.
            bool dernier = false;
            foreach (PEncours encours in Promos)
            {
                dernier = false;
                // Reading Remise refreshes PvMoinsChere, and for fixed-price groups Pourcentage,
                // on the PGroup from this encours's items; the loop below uses those values.
                decimal remise = RoundEuro(encours.PGroup.IsRoundEuro, encours.Remise);
                // Each PEncours here holds at least one item, because PromoValide drops units
                // whose Qte is not positive and _MaxGroup needs Qte items per unit.
                for (int cpt = 0; cpt < encours.Indices.Count - 1; cpt++)
                {
                    PossibleGroup.Indice indice = encours.Indices[cpt];
                    decimal myremise = 0;
                    if (encours.PGroup.IsDernier == true)
                    {
                        // The first item priced exactly at the cheapest price takes the whole
                        // group discount and every other item gets zero; if that item is the last
                        // one, the remainder below gives it the discount.
                        if (indice.PV == encours.PGroup.PvMoinsChere && dernier == false)
                        {
                            myremise = RoundEuro(encours.PGroup.IsRoundEuro, encours.Remise);
                            dernier = true;
                        }
                    }
                    else
                    {
                        // With TailleDecimal 2 and Pourcentage 0.1 on three items at 10.05, the
                        // group total rounds 3.015 to 3.02 and the first two shares round 1.005 to
                        // 1.00, so the last item gets 3.02 - 2.00 = 1.02.
                        myremise = RoundEuro(encours.PGroup.IsRoundEuro, indice.PV * encours.PGroup.Pourcentage);
                    }
                    remise -= myremise;
                    indice.DetVte.RemiseAuto += myremise;
                }
                PossibleGroup.Indice lastindice = encours.Indices[encours.Indices.Count - 1];
                if (encours.PGroup.IsDernier == true)
                {
                    lastindice.DetVte.RemiseAuto += remise;
                }
                else if (encours.PGroup.IsRoundEuro == false)
                {
                    lastindice.DetVte.RemiseAuto += remise;
                }
                else
                {
                    lastindice.DetVte.RemiseAuto += RoundEuro(encours.PGroup.IsRoundEuro, lastindice.PV * encours.PGroup.Pourcentage);
                }

            }
            // Marks the sale as carrying promotion discounts on its lines.
            _MetierDebit.IsPromo = true;
        }

        /// <summary>
        /// Spreads the discount like _RepartitionPromo, except that percentage shares always use
        /// normal decimal rounding and the last item always takes the remainder. The sum of the
        /// rounded group discounts becomes the Rg of the automatic ModReg, which is removed when
        /// that sum is zero.
        /// </summary>
        void _CalculRemiseAuto(MetierDebit.ModReg Remise, List<PEncours> Promos)
        {
            decimal tmpRemise = 0;
            bool dernier = false;
            foreach (PEncours encours in Promos)
            {
                dernier = false;
                decimal remise = RoundEuro(encours.PGroup.IsRoundEuro, encours.Remise);
                // Added before any share is subtracted, so tmpRemise sums the full group
                // discounts.
                tmpRemise += remise;
                for (int cpt = 0; cpt < encours.Indices.Count - 1; cpt++)
                {
                    PossibleGroup.Indice indice = encours.Indices[cpt];
                    decimal myremise = 0;
                    if (encours.PGroup.IsDernier == true)
                    {
                        if (indice.PV == encours.PGroup.PvMoinsChere && dernier == false)
                        {
                            myremise = RoundEuro(encours.PGroup.IsRoundEuro, encours.Remise);
                            dernier = true;
                        }
                    }
                    else
                    {
                        myremise = RoundEuro(false, indice.PV * encours.PGroup.Pourcentage);
                    }
                    remise -= myremise;
                    indice.DetVte.RemiseAuto += myremise;
                }
                PossibleGroup.Indice lastindice = encours.Indices[encours.Indices.Count - 1];
                lastindice.DetVte.RemiseAuto += remise;

            }
            if (tmpRemise != 0)
            {
                Remise.Rg = tmpRemise;
            }
            else
            {
                Remise.Remove();
            }
        }

        /// <summary>
        /// With IsRoundEuro, a whole value is kept and any fraction is rounded away from zero to
        /// the next whole unit: 12.30 gives 13 and -12.30 gives -13. Otherwise the value is rounded
        /// to TailleDecimal places.
        /// </summary>
        public decimal RoundEuro(bool IsRoundEuro, decimal Valeur)
        {
            if (IsRoundEuro == true)
            {
                if (Valeur == Math.Truncate(Valeur))
                {
                    return Math.Round(Valeur, 0, MidpointRounding.ToEven);
                }
                else
                {
                    // Valeur / |Valeur| is the sign, +1 or -1; Valeur cannot be zero here, because
                    // zero is whole and takes the branch above.
                    return Math.Truncate(Valeur) + decimal.One * Valeur / Math.Abs(Valeur);
                }
            }
            else
            {
                // Math.Round on a decimal without a mode rounds halves to even, so 2.345 to two
                // places gives 2.34.
                return Math.Round(Valeur, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
            }
        }
        #endregion

        #region Groupe Vente (militaire)
        /// <summary>
        /// Bucket of the sale lines sharing one Recolte key, with every unit that any of them
        /// matched. DetVtes works as a set: AddDetVte ignores a line already present and only the
        /// keys are read.
        /// </summary>
        sealed class GVente
        {
            #region Membres
            public readonly string Key;
            public Dictionary<MetierDebit.DetVte, bool> DetVtes = new Dictionary<MetierDebit.DetVte, bool>();
            public List<PUnite> PUnites = new List<PUnite>();
            #endregion

            #region Constructeur
            public GVente()
            {

            }
            public GVente(string Key)
            {
                this.Key = Key;
            }
            #endregion

            #region AddDetVte
            public void AddDetVte(MetierDebit.DetVte DetVte)
            {
                if (DetVtes.ContainsKey(DetVte) == false)
                {
                    DetVtes.Add(DetVte, false);
                }
            }
            #endregion
        }
        #endregion

        #region Promo Encours (soldat)
        /// <summary>
        /// One application of a group: the items chosen for all its units, with their summed price
        /// and cheapest unit price.
        /// </summary>
        sealed class PEncours
        {
            internal List<PossibleGroup.Indice> Indices = new List<PossibleGroup.Indice>();
            public readonly PGroup PGroup;
            private decimal _TotalBonus;
            private decimal _MoinsChere;
            /// <summary>
            /// Reading this writes PvMoinsChere, PvDernier and sometimes Pourcentage onto the
            /// PGroup, which every PEncours of that group shares, so the latest read wins.
            /// Cheapest-item groups: items 50, 30, 20 with Pourcentage 0.5 give PvDernier 10 and
            /// discount 20 - 10 = 10. Fixed-price groups: items 30 and 20 with PvFixe 40 give 10
            /// and Pourcentage 0.2. Others: the total times Pourcentage, so 50 at 0.2 gives 10.
            /// </summary>
            public decimal Remise
            {
                get
                {
                    if (this.PGroup.IsDernier == true)
                    {
                        this.PGroup.PvMoinsChere = this._MoinsChere;
                        if (this.PGroup.IsFixe == true)
                        {
                            this.PGroup.Pourcentage = 0;
                            this.PGroup.PvDernier = this.PGroup.PvFixe;
                        }
                        else
                        {
                            this.PGroup.PvDernier = Math.Round(this._MoinsChere * (1 - this.PGroup.Pourcentage), Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                        }
                        return this._MoinsChere - this.PGroup.PvDernier;
                    }
                    else if (this.PGroup.IsFixe == true)
                    {
                        // A zero total would divide by zero, so the percentage is set to 0
                        // instead.
                        if (this._TotalBonus != 0)
                        {
                            this.PGroup.Pourcentage = (this._TotalBonus - this.PGroup.PvFixe) / (this._TotalBonus);
                        }
                        else
                        {
                            this.PGroup.Pourcentage = 0;
                        }
                        return this._TotalBonus - this.PGroup.PvFixe;
                    }
                    return Math.Round(this._TotalBonus * this.PGroup.Pourcentage, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                }
            }

            public PEncours()
            {

            }
            public PEncours(PGroup PGroup)
            {
                this.PGroup = PGroup;
            }
            public void AddIndice(PossibleGroup.Indice[] Indices)
            {
                // This is decimal.MaxValue, so the first item always becomes the cheapest one. It
                // is set on the first call only, so like _TotalBonus the cheapest price covers
                // every batch.
                if (this.Indices.Count == 0)
                    this._MoinsChere = new decimal(-1, -1, -1, false, 0);   // le max
                this.Indices.AddRange(Indices);
                foreach (PossibleGroup.Indice indice in Indices)
                {
                    // _TotalBonus sums unit prices across every AddIndice call for this
                    // application.
                    this._TotalBonus += indice.PV;
                    if (this._MoinsChere > indice.PV)
                    {
                        this._MoinsChere = indice.PV;
                    }
                }
            }
            /// <summary>
            /// Marks every item of this application as used in the given set; _Max calls it on the
            /// copy it passes one level deeper.
            /// </summary>
            public void AddDeja(Dictionary<PossibleGroup.Key, bool> Deja)
            {
                foreach (PossibleGroup.Indice indice in this.Indices)
                {
                    if (Deja.ContainsKey(indice.Key) == false)
                    {
                        Deja.Add(indice.Key, true);
                    }
                }
            }
        }
        #endregion

        #region PGroup (colonel)
        /// <summary>
        /// Settings of one promotion group, taken from its promogroup row. Pourcentage is applied
        /// as a fraction of the price. PvMoinsChere and PvDernier are not loaded; PEncours.Remise
        /// fills them.
        /// </summary>
        sealed class PGroup
        {
            #region Membres
            public decimal Pourcentage;
            public decimal PvFixe;
            public bool IsFixe;
            public bool VteRFS;
            public bool Solde;
            /// <summary>
            /// Lets _MaxGroup take every unused item for a unit, as long as there are at least Qte
            /// of them.
            /// </summary>
            public bool IsNonLimite;
            public bool IsDernier;
            /// <summary>
            /// Selects whole-unit rounding in RoundEuro.
            /// </summary>
            public bool IsRoundEuro;
            public List<PUnite> PUnites = new List<PUnite>();
            public string Libelle = "";
            public string No_PGroup = "";
            public decimal PvMoinsChere;
            public decimal PvDernier;
            #endregion

            #region Constructeur
            public PGroup()
            {

            }
            #endregion
        }
        #endregion

        #region PossibleGroup Promotion par détail (capitaine)
        /// <summary>
        /// Candidate items for one unit: one Indice per unit of quantity of each matching line,
        /// sorted by price once, as Trier records.
        /// </summary>
        sealed class PossibleGroup
        {
            #region Class Indice (lieutenant)
            public sealed class Indice
            {
                public readonly Key Key;
                public readonly int Qte;
                public readonly MetierDebit.DetVte DetVte;
                public readonly decimal PV;

                /// <summary>
                /// Placeholder; _MaxGroup overwrites it straight away.
                /// </summary>
                public Indice()
                {

                }
                /// <summary>
                /// Qte is the sign of the line quantity and PV the unit price. A line of 3
                /// totalling 30 gives three items with Qte 1 and PV 10; a line of -2 totalling -20
                /// gives two items with Qte -1 and PV -10.
                /// </summary>
                public Indice(int Cpt, MetierDebit.DetVte DetVte)
                {
                    this.Key = new Key(Cpt, DetVte);
                    this.DetVte = DetVte;
                    if (DetVte.QT_Vte != 0)
                    {
                        this.Qte = DetVte.QT_Vte / Math.Abs(DetVte.QT_Vte);
                        this.PV = DetVte.PVT / Math.Abs(DetVte.QT_Vte);
                    }
                }
            }
            #endregion

            #region Class Clef (adjudant)
            /// <summary>
            /// Identifies one item by its position within the line and by the line itself. As a
            /// struct dictionary key it compares on these two fields, so the three items of one
            /// line stay distinct.
            /// </summary>
            public struct Key
            {
                #region Membres
                readonly internal int Cpt;                    
                readonly internal MetierDebit.DetVte DetVte;
                #endregion
                #region Constructeur
                internal Key(int Cpt, MetierDebit.DetVte DetVte)
                {
                    this.Cpt = Cpt;                        
                    this.DetVte = DetVte;
                }
                #endregion
            }
            #endregion

            #region Membres
            public readonly PUnite PUnite;
            public List<Indice> Indices = new List<Indice>();
            public bool Trier;
            public PossibleGroup()
            {

            }
            public PossibleGroup(PUnite PUnite)
            {
                this.PUnite = PUnite;
            }
            #endregion

            #region AddDetVte
            public void AddDetVte(MetierDebit.DetVte DetVte)
            {
                // A line with quantity 0 adds nothing; a negative quantity adds as many items as
                // its absolute value.
                for (int cpt = 0; cpt < Math.Abs(DetVte.QT_Vte); cpt++)
                {
                    this.Indices.Add(new Indice(cpt, DetVte));
                }
            }
            #endregion
        }
        #endregion

        #region PUnite (Lieutenant)
        /// <summary>
        /// One unit of a group: how many items it needs and which criterion and sub-family ids it
        /// accepts, as filled by Load.
        /// </summary>
        sealed class PUnite
        {
            #region Membres
            public readonly PGroup Parent;
            internal string RequeteArticle = "";
            internal string RequeteRFS = "";
            /// <summary>
            /// Both dictionaries act as sets of accepted ids; only the keys are tested.
            /// </summary>
            Dictionary<long, bool> _CritMod = new Dictionary<long, bool>();
            Dictionary<long, bool> _SousFamille = new Dictionary<long, bool>();
            /// <summary>
            /// Starts at 1, and Load overwrites it with the qte column.
            /// </summary>
            public int Qte = 1;
            public string No_PUnite = "";
            #endregion

            #region Constructeur
            public PUnite()
            {

            }
            public PUnite(PGroup Parent)
            {
                this.Parent = Parent;
            }
            #endregion

            #region ExisteCritMod
            public bool ExisteCritMod(long No_CritMod)
            {
                return this._CritMod.ContainsKey(No_CritMod);
            }
            #endregion

            #region ExisteRFS
            public bool ExisteRFS(long No_Sous_Famille)
            {
                return this._SousFamille.ContainsKey(No_Sous_Famille);
            }
            #endregion

            #region AddCritMod
            internal void AddCritMod(long No_CritMod)
            {
                if (this._CritMod.ContainsKey(No_CritMod) == false)
                {
                    this._CritMod.Add(No_CritMod, true);
                }
            }
            #endregion

            #region AddSousFamille
            internal void AddSousFamille(long No_SousFamille)
            {
                if (this._SousFamille.ContainsKey(No_SousFamille) == false)
                {
                    this._SousFamille.Add(No_SousFamille, true);
                }
            }
            #endregion
        }
        #endregion
    }
    /// <summary>
    /// Declares one operation that receives the sale object.
    /// </summary>
    public interface IFid
    {
        void CalCulCarte(MetierDebit MetierDebit);
    }
}
