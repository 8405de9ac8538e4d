/*
 * Models one sales day (entête de vente) for a store, till and date, and acts as the shared
 * context for the sales tickets (MetierDebit) recorded under it. The constructor loads stores,
 * currencies and payment methods and wires the save and load events. After the first load or save,
 * ComplementDeLecture loads exchange rates, promotions, prepaid-card parameters and taxes once;
 * InitDebit, GetCPCarte and GetTaxe1 depend on that data. Per-currency cash rows (gestioncaisse)
 * are indexed in _DicGestionCaisse and edited through AddGestionCaisse and the GestionCaisse
 * wrapper, whose note and coin counts are turned into amounts before saving. Paused tickets are
 * held in memory by ticket number and by seller, and nested message classes format audit lines for
 * the header, cash float and bank deposit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RepCommon;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

using logger;

using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepMetier.MsgLog;

using LoadResources;
using Filters;

using norteRo.Metier.BaseSetup;

using torbeZo;

namespace evroBex
{
    /// <summary>
    /// Most store and currency lookups go through _EntVte's no_magasin and return a fallback ("?",
    /// null or the translated unknown word) until an active store is set. The GetEntVte* getters
    /// cast the field directly and throw when it is missing.
    /// </summary>
    public class MetierJourneeVente : CMetier
    {
        #region GestionCarte
        /// <summary>
        /// List paramètre de recherche du plugin.
        /// </summary>
        private List<norteRo.QueVeuxTu.ParamPlugRecherche> _ListParam;

        /// <summary>
        /// Entete de vente
        /// </summary>
        TClassTable _EntVte;

        /// <summary>
        /// Prepaid-card parameters keyed by crit-mod number. When several parameters share a
        /// crit-mod number, only the first one loaded is kept. IsCPCarte and GetCPCarte look sales
        /// lines up in this map.
        /// </summary>
        private Dictionary<long, MetierCPParam> _DicCritModParam = new Dictionary<long, MetierCPParam>();

        /// <summary>
        /// The same parameters keyed by their own no_cp_param. Each number occurs once because the
        /// loading query selects DISTINCT numbers.
        /// </summary>
        private Dictionary<long, MetierCPParam> _DicParam = new Dictionary<long, MetierCPParam>();



        /// <summary>
        /// Paramètre des ventes.
        /// </summary>
        internal readonly IParamsValues _ParamsValues;

        /// <summary>
        /// Log des unités d'une opération.
        /// </summary>
        private ULog _ULog;

        /// <summary>
        /// Cash rows (gestioncaisse) of this header keyed by no_monnaies, filled after a load and
        /// by AddGestionCaisse. There is one row per currency, and the first one seen is kept.
        /// </summary>
        private Dictionary<long, TClassTable> _DicGestionCaisse = new Dictionary<long, TClassTable>();

        /// <summary>
        /// Ticket-service settings, loaded once in the constructor.
        /// </summary>
        internal norteRo.Metier.Vente.MetierTicketService.GestionVente _MetierTicketServiceGestionVente;

        /// <summary>
        /// User name of the current profile, read in the constructor; it stays empty when the
        /// profile has no row.
        /// </summary>
        private string _Utilisateur = "";

        internal Dictionary<long, MetierDebit.Vendeur> _DicVendeur = new Dictionary<long, MetierDebit.Vendeur>();

        /// <summary>
        /// Stores not in quarantine, keyed by no_magasin and loaded once in the constructor by
        /// GetNomMagasin.
        /// </summary>
        private Dictionary<long, InfoMagasin> _DicMagasin = new Dictionary<long, InfoMagasin>();

        /// <summary>
        /// Currencies not in quarantine, keyed by no_monnaies. GestionCaisse and GetGestionCaisse
        /// index this map without checking, so a currency missing from it throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<long, InfoMonnaies> _DicMonnaies = new Dictionary<long, InfoMonnaies>();

        private Dictionary<long, string> _Monnaies = new Dictionary<long, string>();

        /// <summary>
        /// Set once ComplementDeLecture has run, so rates, promotions, card parameters and taxes
        /// are loaded at most once per instance.
        /// </summary>
        private bool _Lecture = false;

        /// <summary>
        /// Rate data of the store's main currency, set by LoadParite; LoadParite loads only while
        /// this is still null.
        /// </summary>
        internal MetierMonnaiesParites MonnaiesMagasin;

        /// <summary>
        /// Rate data of the store's second currency; it stays null when the store has none.
        /// </summary>
        internal MetierMonnaiesParites MonnaiesSDMagasin;

        /// <summary>
        /// Rate data for every loaded currency, read for the sale date by LoadParite.
        /// </summary>
        internal Dictionary<long, MetierMonnaiesParites> DicParite = new Dictionary<long, MetierMonnaiesParites>();


        /// <summary>
        /// Rounding setting read lazily from _ParamsValues on the first call to GetArrondiSolde;
        /// _ArrondiRemise works the same way through GetArrondiRemise.
        /// </summary>
        private TemplateObjet.ParamsControl.TypeParametre.Arrondi _ArrondiSolde;

        private TemplateObjet.ParamsControl.TypeParametre.Arrondi _ArrondiRemise;

        /// <summary>
        /// Promotion engine created by LoadPromo; InitDebit hands it the current ticket.
        /// </summary>
        internal PromoNF525 _Promo;

        /// <summary>
        /// Paused tickets keyed by their MagicNumber.Magic value.
        /// </summary>
        private Dictionary<uint, MetierDebit> _DicIDDebitPause = new Dictionary<uint, MetierDebit>();
        /// <summary>
        /// The same paused tickets grouped by the cashier's No_Vendeur. RepriseDebit drops a
        /// seller's entry once its set is empty, so a key that is present always holds at least one
        /// ticket.
        /// </summary>
        private Dictionary<long, HashSet<MetierDebit>> _DicVendeurDebitPause = new Dictionary<long, HashSet<MetierDebit>>();

        /// <summary>
        /// Payment-method rows keyed by no_reglement, filled once by LoadReglement. This dictionary
        /// is also the lock object for all three payment maps.
        /// </summary>
        internal Dictionary<long, TClassTable> DicNoReglement = new Dictionary<long, TClassTable>();
        /// <summary>
        /// Payment rows keyed by masked flag values; LoadReglement gives each row up to two keys.
        /// </summary>
        internal Dictionary<ComportementReglement, TClassTable> DicCReglement = new Dictionary<ComportementReglement, TClassTable>();
        /// <summary>
        /// Payment rows keyed by type_reg; a repeated type_reg makes LoadReglement throw on Add.
        /// </summary>
        internal Dictionary<string, TClassTable> DicTypeReglement = new Dictionary<string, TClassTable>();



        /// <summary>
        /// Tax groups keyed by no_groupe_taxe, filled by LoadTaxes for the store's country and the
        /// sale date.
        /// </summary>
        private Dictionary<long, MetierGroupeTaxe> _DicTaxes = new Dictionary<long, MetierGroupeTaxe>();





        #region Fonction pour le client prépayé

        /// <summary>
        /// Charger les paramètres des cartes CP.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void LoadCarteCPParams(ContexteMetier ContexteMetier)
        {
            // Locks on the instance, as IsCPCarte and GetCPCarte do, so they never read the
            // crit-mod map while it is being rebuilt.
            lock (this)
            {
                _DicCritModParam.Clear();
                var Sql = new StringBuilder();
                Sql.Append("SELECT distinct p.no_cp_param ");
                Sql.Append("FROM cp_param AS p ");
                // The LEFT JOIN adds no filter, so store restrictions are checked later by
                // IsMagasin rather than by this query.
                Sql.Append("LEFT JOIN cp_magasin AS m ON(p.no_cp_param = m.no_cp_param) ");
                Sql.AppendFormat("WHERE p.quarantaine = 0");
                // The numbers are collected first and the parameters loaded after the reader
                // finishes, so no further query runs inside the reader callback.
                var ListParam = new List<long>();

                ContexteMetier.SQLReader(Sql.ToString(),
                    (SQLReaderResult data) =>
                    {
                        ListParam.Add(data.DataReader.GetInt64(0));
                    });

                foreach (var Param in ListParam)
                {
                    MetierCPParam MetierCPParam = MetierCPParam.LoadFromCPParam(ContexteMetier, Param);
                    // The first parameter met for a crit-mod number wins; a later parameter with
                    // the same crit-mod number is reachable only through _DicParam.
                    if (!_DicCritModParam.ContainsKey(MetierCPParam.GetCPParamNoCritMod()))
                    {
                        _DicCritModParam.Add(MetierCPParam.GetCPParamNoCritMod(), MetierCPParam);
                    }
                    _DicParam.Add(MetierCPParam.GetCPParamNoCPParam(), MetierCPParam);
                }
            }
        }

        /// <summary>
        /// IsCpCarte
        /// </summary>
        /// <param name="Detvte"></param>
        /// <returns>
        ///  -1 => Pas un critmod
        ///  0 => Code présent mais restriction par magasin
        ///  1 => Gestion la carte
        /// </returns>
        public int IsCPCarte(MetierDebit.DetVte Detvte)
        {
            lock (this)
            {
                // Only article lines with a positive quantity can be prepaid cards; returns and
                // other lines fall through to -1.
                if (Detvte.QT_Vte > 0 && Detvte.IsArticle())
                {
                    // Value throws InvalidOperationException if an article line has no crit-mod
                    // number.
                    var No_CritMod = Detvte.GetNoCritMod().Value;

                    if (_DicCritModParam.ContainsKey(No_CritMod))
                    {
                        // Gives 1 when the parameter allows the sale's store and 0 when the code
                        // is known but restricted. For example, a card limited to store 5 and sold
                        // in store 7 gives 0.
                        if (_DicCritModParam[No_CritMod].IsMagasin(GetEntVteNoMagasin()))
                        {
                            return 1;
                        }
                        return 0;
                    }
                }
            }
            return -1;
        }

        public MetierCPCarte GetCPCarte(MetierDebit.DetVte Detvte)
        {
            lock (this)
            {
                // A line that already has a card returns that same object, so repeated calls do
                // not create new cards.
                if (Detvte.DonneeCartePrePayer != null)
                {
                    return Detvte.DonneeCartePrePayer.MetierCPCarte;
                }

                if (Detvte.QT_Vte > 0 && Detvte.IsArticle())
                {
                    var No_CritMod = Detvte.GetNoCritMod().Value;

                    // Same condition as IsCPCarte returning 1.
                    if (_DicCritModParam.ContainsKey(No_CritMod) && _DicCritModParam[No_CritMod].IsMagasin(GetEntVteNoMagasin()))
                    {
                        MetierCPCarte MetierCPCarte = new MetierCPCarte();
                        MetierCPCarte.SetMetierCPParam(_DicCritModParam[No_CritMod]);
                        // Both the start date and the issue date take the sale day rather than the
                        // current clock.
                        MetierCPCarte.SetCPCarteDateDepart(GetEntVteDateVte());
                        MetierCPCarte.SetCPCarteDateEmit(GetEntVteDateVte());
                        // The member number is copied only when the ticket is tied to a member
                        // card.
                        if (Detvte._MetierDebit.IsMembre())
                        {
                            MetierCPCarte.SetCPCarteNoMembre(Detvte._MetierDebit.MetierCarteClient.GetCarteClientNoMembre());
                        }
                        // The card is stored on the line, so the early return above finds it on
                        // later calls.
                        Detvte.DonneeCartePrePayer = new MetierDebit.DonneeCartePrePayer();
                        Detvte.DonneeCartePrePayer.MetierCPCarte = MetierCPCarte;

                        return MetierCPCarte;
                    }
                }


                return null;
            }
        }


        /// <summary>
        /// Retourne les plugins spécifiques active dans le module CP.
        /// </summary>
        /// <returns></returns>
        public List<norteRo.QueVeuxTu.ParamPlugRecherche> ReturnParamPlug()
        {
            // The list is built once and then reused. If this runs before LoadCarteCPParams, an
            // empty list is cached.
            if (_ListParam != null)
            {
                return _ListParam;
            }
            var ListParam = new List<norteRo.QueVeuxTu.ParamPlugRecherche>();
            // The map holds one parameter per crit-mod number, so a second parameter with the same
            // crit-mod number never yields a plugin.
            foreach (var MetierCPParam in _DicCritModParam.Values)
            {
                var CP = (OptionCP)MetierCPParam.OptionCP;

                // Only parameters whose OptionCP has CodePre set produce a search-plugin entry,
                // which carries their recognition code and both numbers.
                if (CP.CodePre)
                {
                    RechercheCode obj = new RechercheCode();
                    obj.RCode = CP.CodeDeReconnaissance;
                    obj.No_CritMod = MetierCPParam.GetCPParamNoCritMod();
                    obj.No_CP_Param = MetierCPParam.GetCPParamNoCPParam();
                    ListParam.Add(new norteRo.QueVeuxTu.ParamPlugRecherche { TypeName = "PluginCodeCarteInterne", Params = obj });
                }
            }
            _ListParam = ListParam;
            return ListParam;
        }

        #endregion

        /// <summary>
        /// Retourne le message de log de l'entête de vente.
        /// </summary>
        /// <returns></returns>
        public UMsgLogEntVte GetUMsgLogEntVte()
        {
            // The last argument marks a modification when the header already exists and a creation
            // otherwise; the till number is widened to int.
            return new UMsgLogEntVte(_ULog, GetEntVteDateVte(), GetCodeMagasin(), (int)GetEntVteCaisse(), !_EntVte.IsCreation);
        }

        /// <summary>
        /// Compte une ouverture du tiroir-caisse du poste.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        public static void CptOpenTiroir(ContexteMetier ContexteMetier)
        {
            if (ContexteMetier.macHash == "")
            {
                new UEG_Exception((int)Erreurs.JourneeVente_CptTiroir);
            }

            // A null hash becomes empty and single quotes are doubled, so the value stays inside
            // the SQL string literal.
            var MacHash = (ContexteMetier.macHash ?? "").Replace("'", "''");

            var ListInstructions = new Instructions();
            // Adds 1 to the tiroir counter of the row with this machine hash and stamps today's
            // date.
            ListInstructions.Add(new InsUpdateConditionMagic("caisses_log",
                new Field[] {
                    new UField("tiroir", 1, "+", ""),
                    new Field("datetiroir", StringSQL.FormatSQLDate(DateTime.Now.Date))
                },
                String.Format("caisses_log.macHash = '{0}'", MacHash)));
            // Sent through the replication queue with sales priority, as an update job.
            ContexteMetier.SendToReplicateur(ListInstructions, RepCommon.Constantes.RepPriorities.Vente, RepCommon.Constantes.JobTypes.Update, null, false);

            int? Cpt = null;
            // Reads the counter back; Cpt stays null when no row has this hash.
            ContexteMetier.SQLReader(String.Format("SELECT tiroir FROM caisses_log where macHash = '{0}'", MacHash),
                (SQLReaderResult data) =>
                {
                    Cpt = data.DataReader.GetInt32(0);
                });

            if (!Cpt.HasValue)
            {
                new UEG_Exception((int)Erreurs.JourneeVente_CptTiroir);
            }

            // Audit line holding the count read back, followed by today's short date.
            ContexteMetier.Logs.Audit(String.Format("{0} ouverture tiroie le {1:d}", Cpt, DateTime.Now));
        }

        private void LoadParite(ContexteMetier ContexteMetier)
        {
            // MonnaiesMagasin doubles as the loaded flag, so rates are read once; a second pass
            // would hit duplicate keys in DicParite.Add.
            if (MonnaiesMagasin == null)
            {
                foreach (var Monnaies in _DicMonnaies.Values)
                {
                    // Rates are taken for the sale date, not for today.
                    MetierMonnaiesParites Parite = MetierMonnaiesParites.LoadFromParite(ContexteMetier, Monnaies.No_Monnaies, GetEntVteDateVte());
                    DicParite.Add(Monnaies.No_Monnaies, Parite);
                }

                // Requires the sale's store in _DicMagasin and its currency in _DicMonnaies;
                // otherwise KeyNotFoundException is thrown.
                var MagasinInfo = _DicMagasin[GetEntVteNoMagasin()];
                var MonnaiesInfo = _DicMonnaies[MagasinInfo.No_Monnaies];
                MonnaiesMagasin = DicParite[MonnaiesInfo.No_Monnaies];

                // The second currency is optional; without it, MonnaiesSDMagasin stays null.
                if (MagasinInfo.No_double_Monnaie != null)
                {
                    MonnaiesInfo = _DicMonnaies[MagasinInfo.No_double_Monnaie.Value];
                    MonnaiesSDMagasin = DicParite[MonnaiesInfo.No_Monnaies];
                }
            }
        }

        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondiSolde()
        {
            // Read once and cached; a setting that comes back null is read again on every call.
            if (_ArrondiSolde == null)
            {
                _ArrondiSolde = (TemplateObjet.ParamsControl.TypeParametre.Arrondi)_ParamsValues.GetValue("ParamsArrondiSolde");
            }
            return _ArrondiSolde;
        }

        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondiRemise()
        {
            if (_ArrondiRemise == null)
            {
                _ArrondiRemise = (TemplateObjet.ParamsControl.TypeParametre.Arrondi)_ParamsValues.GetValue("ParamsArrondiRemise");
            }
            return _ArrondiRemise;
        }

        /// <summary>
        /// Retourne le symbole monétaire du magasin de la vente.
        /// </summary>
        /// <returns></returns>
        public string GetSymboleMonnaire()
        {
            // Falls back to "?" when no store is set or the store is not among the loaded ones.
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].Symbole;
            }
            return "?";
        }

        /// <summary>
        /// Symbol of the given currency, or "?" for null or an unknown number.
        /// </summary>
        public string GetSymboleMonnaire(long? No_Monnaies)
        {
            if (No_Monnaies != null && _DicMonnaies.ContainsKey(No_Monnaies.Value))
            {
                return _DicMonnaies[No_Monnaies.Value].Symbole;
            }
            return "?";
        }

        /// <summary>
        /// Seconde monnaie.
        /// </summary>
        /// <returns></returns>
        public string GetSecondeSymboleMonnaire()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                var Secondemonnaie = _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
                // The second currency is indexed without a check, so it must be among the loaded
                // currencies.
                if (Secondemonnaie != null)
                {
                    return _DicMonnaies[Secondemonnaie.Value].Symbole;
                }
            }
            return "?";
        }

        /// <summary>
        /// Retourne le nom de la monnaie du magasin de la vente.
        /// </summary>
        /// <returns></returns>
        public string GetNomMonnaire()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                long? Monnaies = _DicMagasin[GetEntVteNoMagasin()].No_Monnaies;
                if (Monnaies != null)
                {
                    return _DicMonnaies[Monnaies.Value].Nom;
                }
            }
            // The fallback is the translated word for unknown.
            return LoadPack.Translate("Inconnue");
        }

        public string GetSecondeNomMonnaire()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                var Secondemonnaie = _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
                if (Secondemonnaie != null)
                {
                    return _DicMonnaies[Secondemonnaie.Value].Nom;
                }
            }
            return LoadPack.Translate("Inconnue");
        }




        /// <summary>
        /// Instance d'info connue sur les nombres
        /// </summary>
        /// <returns></returns>
        public System.Globalization.NumberFormatInfo GetNumberFormatInfo()
        {
            // Cloned so the symbol and decimal changes do not alter the shared culture. For
            // example, TailleDecimal 2 makes currency formatting show two decimals with the
            // store's symbol.
            var Newformat = (System.Globalization.NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            Newformat.CurrencySymbol = GetSymboleMonnaire();
            Newformat.CurrencyDecimalDigits = _ParamsValues.LocalComportement.TailleDecimal;
            return Newformat;
        }

        internal void DebitPause(ContexteMetier ContexteMetier, MetierDebit MetierDebit)
        {
            // The ticket is indexed both by its magic number and under its cashier; the checks
            // stop a second pause of the same ticket from adding it again.
            if (!_DicIDDebitPause.ContainsKey(MetierDebit.MagicNumber.Magic))
            {
                _DicIDDebitPause.Add(MetierDebit.MagicNumber.Magic, MetierDebit);
            }

            if (!_DicVendeurDebitPause.ContainsKey(MetierDebit.GetCaissier().No_Vendeur))
            {
                _DicVendeurDebitPause.Add(MetierDebit.GetCaissier().No_Vendeur, new HashSet<MetierDebit>());
            }

            if (!_DicVendeurDebitPause[MetierDebit.GetCaissier().No_Vendeur].Contains(MetierDebit))
            {
                _DicVendeurDebitPause[MetierDebit.GetCaissier().No_Vendeur].Add(MetierDebit);
            }
            // Passes null to the promotion engine, since no ticket is current while this one
            // waits.
            InitDebit(null);
        }

        /// <summary>
        /// Returns the seller's paused ticket only when there is exactly one, and Cpt receives the
        /// count. For example, 3 paused tickets give Cpt = 3 and null. Cpt is left unchanged when
        /// the seller has no paused ticket, and a null seller returns null at once.
        /// </summary>
        public MetierDebit GetMetierDebit(ContexteMetier ContexteMetier, long? No_Vendeur, ref int Cpt)
        {
            if (!No_Vendeur.HasValue)
            {
                return null;
            }

            if (_DicVendeurDebitPause.ContainsKey(No_Vendeur.Value))
            {
                var List = _DicVendeurDebitPause[No_Vendeur.Value];
                Cpt = List.Count;
                if (List.Count == 1)
                {
                    return List.First();
                }
            }

            return null;
        }

        /// <summary>
        /// Tickets mis en attente par le vendeur donné (par tous les vendeurs sans numéro).
        /// </summary>
        public List<MetierDebit> GetDebitsPause(long? No_Vendeur)
        {
            List<MetierDebit> Debits = new List<MetierDebit>();
            // A null seller collects every paused ticket; otherwise only the matching seller's set
            // is returned.
            foreach (KeyValuePair<long, HashSet<MetierDebit>> Vendeur in _DicVendeurDebitPause)
                if (No_Vendeur == null || Vendeur.Key == No_Vendeur.Value)
                    Debits.AddRange(Vendeur.Value);
            return Debits;
        }

        public void RepriseDebit(MetierDebit MetierDebit)
        {
            // Hands the resumed ticket to the promotion engine before removing it from both pause
            // maps.
            InitDebit(MetierDebit);
            if (_DicVendeurDebitPause.ContainsKey(MetierDebit.GetCaissier().No_Vendeur))
            {
                if (_DicVendeurDebitPause[MetierDebit.GetCaissier().No_Vendeur].Contains(MetierDebit))
                {
                    _DicVendeurDebitPause[MetierDebit.GetCaissier().No_Vendeur].Remove(MetierDebit);
                }
                // Empty sets are removed, so GetMetierDebit never finds a seller with zero
                // tickets.
                if (_DicVendeurDebitPause[MetierDebit.GetCaissier().No_Vendeur].Count == 0)
                {
                    _DicVendeurDebitPause.Remove(MetierDebit.GetCaissier().No_Vendeur);
                }
            }
            if (_DicIDDebitPause.ContainsKey(MetierDebit.MagicNumber.Magic))
            {
                _DicIDDebitPause.Remove(MetierDebit.MagicNumber.Magic);
            }
        }

        /// <summary>
        /// Charge les promotions de la journée de vente.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void LoadPromo(ContexteMetier ContexteMetier)
        {
            // Created and loaded once per instance.
            if (_Promo == null)
            {
                _Promo = new PromoNF525(this, "");
                _Promo.Load(ContexteMetier);
            }
        }


        /// <summary>
        /// Donne les récentes info magasin
        /// </summary>
        /// <param name="Contexte"></param>
        /// <returns></returns>
        static Dictionary<long, InfoMagasin> GetNomMagasin(ContexteMetier Contexte)
        {
            // Reads every store not in quarantine together with its company's cheque order; the
            // LEFT JOIN keeps stores that have no company.
            var dicnommagasins = new Dictionary<long, InfoMagasin>();

            var Sql = new StringBuilder();
            Sql.Append("SELECT m.code_magasin, m.nom, m.ville, m.t_nomsociete, m.no_magasin, m.no_monnaies, m.t_symbole, m.code_depot, m.no_double_monnaie, m.no_pays, s.ordrecheque ");
            Sql.Append("FROM magasin AS m ");
            Sql.Append("LEFT JOIN societe AS s USING(no_societe) ");
            Sql.Append("WHERE m.quarantaine = 0");

            Contexte.SQLReader(Sql.ToString(),
                (SQLReaderResult SqlDataResult) =>
                {
                    // Columns 0 to 3 (code, name, city, company name) are kept as raw objects.
                    // GetNomMagasin, GetVilleMagasin and GetNomSociete read indexes 1, 2 and 3.
                    var NomMag = new object[4];
                    for (int i = 0; i < 4; i++)
                    {
                        NomMag[i] = SqlDataResult.DataReader.GetValue(i);
                    }
                    var InfoMagasin = new InfoMagasin();
                    InfoMagasin.Nom = NomMag;
                    InfoMagasin.No_Magasin = SqlDataResult.DataReader.GetInt64(4);
                    InfoMagasin.Code_Magasin = SqlDataResult.DataReader.GetInt32(0);
                    InfoMagasin.No_Monnaies = SqlDataResult.DataReader.GetInt64(5);
                    InfoMagasin.Symbole = SqlDataResult.DataReader.GetString(6);
                    // Depot and second currency are optional and stay null on DBNull. Pays,
                    // symbole and ordrecheque have no check: a NULL reads as 0 or null.
                    if (!SqlDataResult.DataReader.IsDBNull(7))
                    {
                        InfoMagasin.No_MagasinDepot = SqlDataResult.DataReader.GetInt64(7);
                    }
                    if (!SqlDataResult.DataReader.IsDBNull(8))
                    {
                        InfoMagasin.No_double_Monnaie = SqlDataResult.DataReader.GetInt64(8);
                    }
                    InfoMagasin.No_Pays = SqlDataResult.DataReader.GetInt64(9);
                    InfoMagasin.OrdreCheque = SqlDataResult.DataReader.GetString(10);
                    // Add throws ArgumentException if the query returns a store number twice.
                    dicnommagasins.Add(SqlDataResult.DataReader.GetInt64(4), InfoMagasin);
                }
            );
            return dicnommagasins;
        }

        public Int32? GetCodeMagasin()
        {
            // Null when no store is set or the store is not loaded; GetMessageImpression calls
            // .Value on this result.
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].Code_Magasin;
            }
            return null;
        }

        public string GetOrdreCheque()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].OrdreCheque;
            }
            return "";
        }

        /// <summary>
        /// Retourn le nom du magasin courant de la vente
        /// </summary>
        /// <returns></returns>
        public string GetNomMagasin()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                // Convert.ToString turns a DBNull name into an empty string.
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[1]);
            }
            return null;
        }

        /// <summary>
        /// Retourn la ville du magasin courant de la vente
        /// </summary>
        /// <returns></returns>
        public string GetVilleMagasin()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[2]);
            }
            return null;
        }

        public string GetNomSociete()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return Convert.ToString(_DicMagasin[GetEntVteNoMagasin()].Nom[3]);
            }
            return null;
        }


        static Dictionary<long, InfoMonnaies> GetNomMonnaies(ContexteMetier ContexteMetier)
        {
            var dicmonnaies = new Dictionary<long, InfoMonnaies>();
            // Only currencies outside quarantine are loaded, so a quarantined currency used by a
            // store or a cash row is absent from _DicMonnaies.
            ContexteMetier.SQLReader("SELECT nom, no_monnaies, symbole FROM monnaies WHERE quarantaine = 0",
            (SQLReaderResult data) =>
            {
                var InfoMonnaies = new InfoMonnaies(data.DataReader.GetString(0), data.DataReader.GetInt64(1), data.DataReader.GetString(2));
                dicmonnaies.Add(InfoMonnaies.No_Monnaies, InfoMonnaies);
            });
            return dicmonnaies;
        }

        #region Règlement

        /// <summary>
        /// Chargée les informations des reglements
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void LoadReglement(ContexteMetier ContexteMetier)
        {
            // Locks on DicNoReglement, the same object every TGetReglement overload locks on.
            lock (DicNoReglement)
            {
                var DicByNomReglement = new TClassTables(new MetierDebit.Ref_Reglement(TypeRW.Read), new CMetier.ContexteCMetier());
                DicByNomReglement.Read(ContexteMetier);
                foreach (var ReguByNom in DicByNomReglement)
                {
                    // Add throws on a repeated no_reglement; LoadReglement runs once, from the
                    // constructor.
                    DicNoReglement.Add((long)ReguByNom["no_reglement"], ReguByNom);
                    // If the flag does not convert to ComportementReglement, both flag keys are
                    // skipped, but the row still enters the number and type maps.
                    try
                    {
                        // Each row is registered under two keys: its flag reduced to
                        // ReglementMask, and its flag reduced to ReglementMask plus the
                        // foreign-transfer and cash-back bits. The first row for a key wins.
                        ComportementReglement CompReg = (ComportementReglement)ReguByNom["flag"] & ComportementReglement.ReglementMask;
                        if (!DicCReglement.ContainsKey(CompReg))
                        {
                            DicCReglement.Add((ComportementReglement)CompReg, ReguByNom);
                        }
                        CompReg = (ComportementReglement)ReguByNom["flag"] & (ComportementReglement.ReglementMask | ComportementReglement.EtranserTransfert | ComportementReglement.CashBackMask);
                        if (!DicCReglement.ContainsKey(CompReg))
                        {
                            DicCReglement.Add((ComportementReglement)CompReg, ReguByNom);
                        }

                    }
                    catch
                    { }
                    DicTypeReglement.Add((string)ReguByNom["type_reg"], ReguByNom);
                }
            }
        }

        internal TClassTable TGetReglement(long No_Reglement)
        {
            lock (DicNoReglement)
            {
                if (DicNoReglement.ContainsKey(No_Reglement))
                {
                    return DicNoReglement[No_Reglement];
                }
                return null;
            }
        }

        internal TClassTable TGetReglement(ComportementReglement ComportementReglement)
        {
            lock (DicNoReglement)
            {

                // Tries the most specific key first: payment type with the foreign-transfer bits,
                // then with the cash-back bits, then the bare payment type. The first key found is
                // returned.
                var Comp = ComportementReglement & (ComportementReglement.ReglementMask | ComportementReglement.EtranserTransfert);
                if (DicCReglement.ContainsKey(Comp))
                {
                    return DicCReglement[Comp];
                }
                Comp = ComportementReglement & (ComportementReglement.ReglementMask | ComportementReglement.CashBackMask);
                if (DicCReglement.ContainsKey(Comp))
                {
                    return DicCReglement[Comp];
                }
                Comp = ComportementReglement & ComportementReglement.ReglementMask;
                if (DicCReglement.ContainsKey(Comp))
                {
                    return DicCReglement[Comp];
                }
                return null;
            }
        }

        internal TClassTable TGetReglement(string Type_Reg)
        {
            lock (DicNoReglement)
            {
                if (DicTypeReglement.ContainsKey(Type_Reg))
                {
                    return DicTypeReglement[Type_Reg];
                }
                return null;
            }
        }

        public Reglement GetReglement(long No_Reglement)
        {
            var TRegl = TGetReglement(No_Reglement);
            if (TRegl != null)
            {
                // Each call wraps the shared row in a new Reglement object.
                return new Reglement(TRegl);
            }
            return null;
        }

        public Reglement GetReglement(ComportementReglement ComportementReglement)
        {
            var TRegl = TGetReglement(ComportementReglement);
            if (TRegl != null)
            {
                return new Reglement(TRegl);
            }
            return null;
        }

        public Reglement GetReglement(string Type_Reg)
        {
            var TRegl = TGetReglement(Type_Reg);
            if (TRegl != null)
            {
                return new Reglement(TRegl);
            }
            return null;
        }

        /// <summary>
        /// Retourne un regllement
        /// </summary>
        public class Reglement : MetierData
        {
            internal readonly TClassTable _Reglement;
            public Reglement(TClassTable reglement)
                : base(reglement)
            {
                _Reglement = reglement;
            }

            public long No_Reglement
            {
                get
                {
                    return (long)_Reglement["no_reglement"];
                }
            }

            public string Type_Reg
            {
                get
                {
                    return (String)_Reglement["type_reg"];
                }
            }

            /// <summary>
            /// Raw flag with every bit; TypeReglement keeps only the payment-type part.
            /// </summary>
            public ComportementReglement ComportementReglement { get { return (ComportementReglement)_Reglement["flag"]; } }

            /// <summary>
            /// Retourne le type de réglement.
            /// </summary>
            public ComportementReglement TypeReglement
            {
                get
                {
                    return ComportementReglement & ComportementReglement.ReglementMask;
                }
            }

            /// <summary>
            /// True when the masked payment type equals the argument exactly, so an argument with
            /// bits outside ReglementMask always gives false.
            /// </summary>
            public bool IsComportementReglement(ComportementReglement ComportementReglement)
            {
                return ((this.ComportementReglement & ComportementReglement.ReglementMask) == ComportementReglement);
            }
        }


        #endregion

        #region Mue en static des fonctions de journée de vente
        /// <summary>
        /// Fonction static pour créer la classe.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <returns></returns>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier ContexteMetier)
        {
            // The setters work only while the header is new, which holds right after construction.
            // The till, today's date and the store come from the context.
            var MetierJourneeVente = new MetierJourneeVente(ContexteMetier);
            MetierJourneeVente.SetEntVteCaisse((short)ContexteMetier.RepCaisse);
            MetierJourneeVente.SetEntVteDateVte(DateTime.Now);
            MetierJourneeVente.SetEntVteNoMagasin(Convert.ToInt64(ContexteMetier.RepNoMagasin));
            // This overload always computes the opening cash float from the previous day.
            MetierJourneeVente.CalCulFondDeCaisse(ContexteMetier);
            return MetierJourneeVente;
        }

        /// <summary>
        /// Same as above with explicit values. The float is computed only when AutoCalculFondCaisse
        /// is true, and SetEntVteDateVte truncates the date to the day.
        /// </summary>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier ContexteMetier, DateTime dateVte, long no_magasin, short caisse, bool AutoCalculFondCaisse = false)
        {
            var MetierJourneeVente = new MetierJourneeVente(ContexteMetier);
            MetierJourneeVente.SetEntVteCaisse(caisse);
            MetierJourneeVente.SetEntVteDateVte(dateVte);
            MetierJourneeVente.SetEntVteNoMagasin(no_magasin);
            if (AutoCalculFondCaisse)
            {
                MetierJourneeVente.CalCulFondDeCaisse(ContexteMetier);
            }
            return MetierJourneeVente;
        }



        /// <summary>
        /// Contruction de la classe.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        internal MetierJourneeVente(ContexteMetier ContexteMetier)
        {
            // The operation log is created first, so the event handlers below can write to it.
            _ULog = ContexteMetier.Logs.CreateLogOperation("Vte");
            _ULog.Propagate = true;

            // Info utilisateur
            ContexteMetier.SQLReader("SELECT utilisateur FROM profil WHERE no_profil = " + ContexteMetier.UserParam.No_Profil,
            (SQLReaderResult data) =>
            {
                _Utilisateur = data.DataReader.GetString(0);
            });

            TransactionClient = true;
            RepPriorities = RepCommon.Constantes.RepPriorities.Vente;
            SegmentationMagasin = false;


            // Module gestion fond de caisse
            _DicMagasin = GetNomMagasin(ContexteMetier);
            // Stores and currencies are loaded before anything reads them, because the events,
            // lookups and cash wrappers index both maps.
            _DicMonnaies = GetNomMonnaies(ContexteMetier);

            LoadReglement(ContexteMetier);

            // UserParam supplies the sales settings that GetArrondiSolde, GetArrondiRemise and
            // GetNumberFormatInfo read lazily.
            _ParamsValues = ContexteMetier.UserParam;

            _MetierTicketServiceGestionVente = new norteRo.Metier.Vente.MetierTicketService.GestionVente();
            _MetierTicketServiceGestionVente.Load(ContexteMetier);

            #region Evènement métier
            EvAvantSauvegarde += delegate(object sender, ContexteMetierEventArgs e)
            {
                // On an existing header, the till, date and store are frozen. Each is compared
                // with the value read from the database, and any change throws.
                if (!IsCreation())
                {
                    if (GetEntVteCaisse() != (Int16)_EntVte.GetOldValue("caisse"))
                    {
                        throw new UEG_Exception((int)Erreurs.EntVte_ChangeCaisse, LoadPack.Translate("Il n'est pas possible de change la caisse d'une journée de vente"));
                    }

                    if (GetEntVteDateVte() != (DateTime)_EntVte.GetOldValue("date_vte"))
                    {
                        throw new UEG_Exception((int)Erreurs.EntVte_ChangeCaisse, LoadPack.Translate("Il n'est pas possible de change la date d'une journée de vente"));
                    }

                    if (GetEntVteNoMagasin() != (long)_EntVte.GetOldValue("no_magasin"))
                    {
                        throw new UEG_Exception((int)Erreurs.EntVte_ChangeCaisse, LoadPack.Translate("Il n'est pas possible de change le magasin d'une journée de vente"));
                    }
                }
                else
                {
                    // On creation only a log line is written; indexing _DicMagasin here requires
                    // the store to be loaded.
                    _ULog.Info(LoadPack.StringFormat("Création de l'entête de vente du {0:d} {1} {2} {3} {4} {5} ",
                        GetEntVteDateVte(),
                        _DicMagasin[GetEntVteNoMagasin()].Nom[0], _DicMagasin[GetEntVteNoMagasin()].Nom[1], _DicMagasin[GetEntVteNoMagasin()].Nom[2], _DicMagasin[GetEntVteNoMagasin()].Nom[3],
                        GetEntVteCaisse()));
                }

            };

            // After a save the once-only loading runs, so a newly created header gets rates,
            // promotions, card parameters and taxes.
            EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
            {
                ComplementDeLecture(e.ContexteMetier);
            };

            EvApresLoad += delegate(object sender, ContexteMetierForLoadEventArgs e)
            {
                // After a load, the cash rows are indexed by currency, keeping the first row per
                // currency, before the once-only loading runs.
                foreach (var tGestionCaisse in _EntVte.GetTables("gestioncaisse"))
                {
                    long No_Monnaies = (long)tGestionCaisse["no_monnaies"];
                    if (!_DicGestionCaisse.ContainsKey(No_Monnaies))
                    {
                        _DicGestionCaisse.Add(No_Monnaies, tGestionCaisse);
                    }
                }
                ComplementDeLecture(e.ContexteMetier);
            };

            // When variables are updated, each cash row's counts are serialised and its amounts
            // recomputed where needed, through GestionCaisse.Sauve.
            EvMiseAjourVariable += delegate(object sender, MetierEventArgs e)
            {
                foreach (var GestionCaisse in GetGestionCaisses())
                {
                    GestionCaisse.Sauve();
                }
            };

            #endregion
        }

        /// <summary>
        /// Méthode a exetuer à chaque lecture.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void ComplementDeLecture(ContexteMetier ContexteMetier)
        {
            if (!_Lecture)
            {
                // Needs the store in _DicMagasin, because LoadParite and LoadTaxes both index it.
                LoadParite(ContexteMetier);
                LoadPromo(ContexteMetier);
                LoadCarteCPParams(ContexteMetier);
                LoadTaxes(ContexteMetier, _DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte());
                _Lecture = true;
            }
        }

        /// <summary>
        /// Contrôle les données de l'entête de vente.
        /// </summary>
        /// <param name="IParamsValues"></param>
        /// <returns></returns>
        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            var ListErreur = new List<int>();
            // Error codes returned: 1 no store, 2 bad till, 3 no date, 4 date before LimitDateVte,
            // 5 date after today, 6 already closed. An empty list means the header passes.
            if (_EntVte["no_magasin"] == null)
            {
                ListErreur.Add(1);
            }
            // Error 2: no till, or a till outside 0 to 9999.
            if (_EntVte["caisse"] == null || (short)_EntVte["caisse"] < 0 || (short)_EntVte["caisse"] > 9999)
            {
                ListErreur.Add(2);
            }
            if (_EntVte["date_vte"] == null)
            {
                ListErreur.Add(3);
            }
            else
            {
                if ((DateTime)_EntVte["date_vte"] < IParamsValues.LimitDateVte)
                {
                    ListErreur.Add(4);
                }
                // Compared with today at midnight, so today passes and any later day is rejected.
                if ((DateTime)_EntVte["date_vte"] > DateTime.Now.Date)
                {
                    ListErreur.Add(5);
                }
            }
            // Uses the stored value, so a header being closed in this save still passes, while
            // saving a header already stored as closed adds 6.
            var Cloture = (bool?)_EntVte.GetOldValue("cloture");
            if (Cloture == true)
            {
                ListErreur.Add(6);
            }
            return ListErreur;
        }

        /// <summary>
        /// Charge un entête de vente grace à son identifiant.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, long No_EntVte)
        {
            var MetierEntVte = new MetierJourneeVente(ContexteMetier);
            MetierEntVte.Load(ContexteMetier,
                new ChampWhere("entvte", String.Format("entvte.no_entvte = {0}", No_EntVte)));
            return MetierEntVte;
        }

        /// <summary>
        /// Charge un entête de vente grace à son identifiant.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, String No_EntVte)
        {
            // Convert.ToInt64 throws FormatException on a non-numeric string.
            return LoadEntVte(ContexteMetier, Convert.ToInt64(No_EntVte));
        }

        /// <summary>
        /// Charge un entête a partir d'une ligne de vente.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="No_LigVte"></param>
        public static MetierJourneeVente LoadLigVte(ContexteMetier ContexteMetier, Int64 No_LigVte)
        {
            var MetierEntVte = new MetierJourneeVente(ContexteMetier);
            // Finds the header through the subquery on ligvte, so the line number alone identifies
            // the sales day.
            MetierEntVte.Load(ContexteMetier,
                new ChampWhere("entvte", String.Format("entvte.no_entvte IN(SELECT no_entvte FROM ligvte WHERE no_ligvte = {0})", No_LigVte)));
            return MetierEntVte;
        }

        /// <summary>
        /// Charge un entête a partir d'une ligne de vente.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        public static MetierJourneeVente LoadLigVte(ContexteMetier ContexteMetier, String No_LigVte)
        {
            return LoadLigVte(ContexteMetier, Convert.ToInt64(No_LigVte));
        }

        /// <summary>
        /// Annule une ligne de vente. 
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="No_LigVte"></param>
        public static void AnnuleLigVte(ContexteMetier ContexteMetier, Int64 No_LigVte)
        {
            // Loads the header of the line, then that line's ticket within the header.
            var Debit = LoadLigVte(ContexteMetier, No_LigVte).LoadDebit(ContexteMetier, No_LigVte);
            Debit = Debit.Annulation(ContexteMetier);
            // Annulation may return null, in which case nothing is saved.
            if (Debit != null)
            {
                Debit.Sauvegarde(ContexteMetier, false);
            }
        }

        public static MetierJourneeVente AutoCreateVente(ContexteMetier ContexteMetier)
        {
            // MIN and count are taken over the stores that the user's filter lets through;
            // COALESCE gives 0 when no store matches.
            String magQuery = "SELECT COALESCE(MIN(no_magasin), '0'), count(*) FROM magasin";
            Int64 no_magasin = 0;

            UserFilterComponent UserFilter = ContexteMetier.CreateFilter();
            UserFilter.FilterQuery(magQuery);
            String Filter = UserFilter.SQLFilter;
            if (Filter != "")
                magQuery += " WHERE " + Filter;

            ContexteMetier.SQLReader(magQuery,
                (SQLReaderResult data) =>
                {
                    // A store is taken from the query only when exactly one matches. For example,
                    // stores 4 and 7 give count 2, so no_magasin stays 0 and the replication store
                    // number is used below.
                    if (data.DataReader.GetInt32(1) == 1)
                    {
                        no_magasin = data.DataReader.GetInt64(0);
                    }
                });

            if (no_magasin == 0)
            {
                no_magasin = Convert.ToInt64(ContexteMetier.RepNoMagasin);
            }

            Int64 no_entvte = 0;

            DateTime dateVte = DateTime.Now;

            // Looks for today's header for this till and store; if several rows match, the last
            // one read wins.
            ContexteMetier.SQLReader(String.Format(
                        "SELECT e.no_entvte FROM entvte AS e LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.date_vte = '{0}' AND e.caisse ='{1}' AND e.no_magasin = '{2}'",
                        StringSQL.FormatSQLDate(dateVte), ContexteMetier.RepCaisse, no_magasin),
                        (SQLReaderResult data) =>
                        {
                            no_entvte = data.DataReader.GetInt64(0);
                        }
                    );

            MetierJourneeVente RenvojourneeVente = null;

            // An existing header is loaded. Otherwise a new one is built with its opening float
            // computed, and it is not saved here.
            if (no_entvte != 0L)
            {
                RenvojourneeVente = LoadEntVte(ContexteMetier, no_entvte.ToString());
            }
            else
            {
                RenvojourneeVente = CreateMetierJourneeVente(ContexteMetier, dateVte, no_magasin, (short)ContexteMetier.RepCaisse, true);
            }

            return RenvojourneeVente;
        }

        public DateTime GetEntVteDateVte()
        {
            // These getters cast directly, so they throw while the field is still null on the
            // header.
            return (DateTime)_EntVte["date_vte"];
        }

        public long GetEntVteNoMagasin()
        {
            return (long)_EntVte["no_magasin"];
        }

        public long GetEntVteNoEntVte()
        {
            return (long)_EntVte["no_entvte"];
        }

        public short GetEntVteCaisse()
        {
            return (short)_EntVte["caisse"];
        }

        public string GetEntVteLibelle()
        {
            return (string)_EntVte["libelle"];
        }

        public long? GetNoMonnaies()
        {
            // Null when no loaded store is set; callers that pass a null currency then fail on
            // .Value.
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].No_Monnaies;
            }
            return null;
        }

        public long? GetSecondNoMonnaies()
        {
            if (_EntVte["no_magasin"] != null && _DicMagasin.ContainsKey(GetEntVteNoMagasin()))
            {
                return _DicMagasin[GetEntVteNoMagasin()].No_double_Monnaie;
            }
            return null;
        }

        public void SetEntVteDateVte(DateTime DateVte)
        {
            // Ignored on an existing header, which matches the save check that rejects such
            // changes. The time of day is dropped.
            if (IsCreation())
            {
                _EntVte["date_vte"] = DateVte.Date;
            }
        }

        public void SetEntVteNoMagasin(long No_Magasin)
        {
            if (IsCreation())
            {
                _EntVte["no_magasin"] = No_Magasin;
            }
        }

        public void SetEntVteCaisse(short Caisse)
        {
            if (IsCreation())
            {
                _EntVte["caisse"] = Caisse;
            }
        }

        public void SetEntVteLibelle(string Libelle)
        {
            // Stored trimmed and lower-cased; a null label throws NullReferenceException.
            _EntVte["libelle"] = Libelle.Trim().ToLower();
        }

        public bool IsCloture
        {
            get
            {
                // A new header is never closed; otherwise the stored flag is cast, which needs a
                // non-null value.
                if (IsCreation())
                {
                    return false;
                }
                return (bool)_EntVte["cloture"];
            }
        }

        /// <summary>
        /// Vrai une fois la fin de journée faite (F12 : findejournee).
        /// </summary>
        public bool IsFinDeJournee
        {
            get
            {
                if (IsCreation())
                {
                    return false;
                }
                return (bool)_EntVte["findejournee"];
            }
        }

        private string[] _GetMagasin()
        {
            var Nom = _DicMagasin[GetEntVteNoMagasin()].Nom;
            // The same four raw columns as in GetNomMagasin: the code is converted to text and the
            // text columns are cast.
            return new string[] { Convert.ToString(Nom[0]), (string)Nom[1], (string)Nom[2], (string)Nom[3] };
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // Creates the header row; Ref_EntVte attaches the gestioncaisse child collection
            // during construction.
            _EntVte = new TClassTable(Parent, new Ref_EntVte(), ContexteCMetier);
            return new TClassTable[] {
                _EntVte
            };
        }

        /// <summary>
        /// Retourne le titre de la journée
        /// </summary>
        /// <returns></returns>
        public string GetTitre()
        {
            // The store label is formatted by ProcedureFormatage from the four store columns.
            return LoadPack.StringFormat("Journée de vente du {0:d} dans caisse {1} du magasin {2}",
                GetEntVteDateVte(), GetEntVteCaisse(), ProcedureFormatage.NomMagasin(_ParamsValues, null, _GetMagasin()));
        }

        /// <summary>
        /// Charge le débit d'une ligne de vente de l'entête.
        /// </summary>
        /// <returns></returns>
        public MetierDebit LoadDebit(ContexteMetier ContexteMetier, long No_Ligvte)
        {
            MetierDebit Debit = new MetierDebit(this);
            // Restricted to this header, so a line number belonging to another day does not match.
            Debit.Load(ContexteMetier, new ChampWhere("ligvte", String.Format("ligvte.no_ligvte = {0} and ligvte.no_entvte = {1}", No_Ligvte, GetEntVteNoEntVte())));
            // InitDebit needs the promotions, which are loaded after this header's first load or
            // save.
            InitDebit(Debit);
            return Debit;
        }

        public MetierDebit LoadNDebit(ContexteMetier ContexteMetier, long NDebit)
        {
            MetierDebit Debit = new MetierDebit(this);
            Debit.Load(ContexteMetier, new ChampWhere("ligvte", String.Format("ligvte.n_debit = {0} and ligvte.no_entvte = {1}", NDebit, GetEntVteNoEntVte())));
            // No primary key means no line with this ticket number under this header, so null is
            // returned.
            if (!Debit.IsPrimaryKey)
            {
                return null;
            }
            InitDebit(Debit);
            return Debit;
        }

        /// <summary>
        /// Créer un débiot de vente.
        /// </summary>
        /// <returns></returns>
        public MetierDebit CreateDebit(ContexteMetier ContexteMetier, long No_Caissier)
        {
            MetierDebit Debit = new MetierDebit(this);
            // Ties the ticket to this header's number, so the header must already have one from a
            // save or a load.
            Debit.SetLigVteNoEntVte(GetEntVteNoEntVte());

            InitDebit(Debit);
            Debit.SetCaissier(ContexteMetier, No_Caissier);

            return Debit;
        }

        public long CalculMaxDebit(ContexteMetier ContexteMetier)
        {
            // Ticket numbers keep NUR in their low 14 bits and a counter above them. The default,
            // 16<<10 = 16384 plus NUR, is the first number for this NUR.
            long Max = (16 << 10) + ContexteMetier.NUR;

            // Takes the highest number with this NUR, clears its low 14 bits and adds 16384 + NUR.
            // For example, with NUR 3 and numbers 16387 and 32771 on file, max(n & ~16383) =
            // 32768, and adding 16387 gives 49155, whose low bits are again 3. With no match the
            // CASE yields 16387. NUR must stay under 16384 to fit the mask.
            string Sql = String.Format("SELECT CASE WHEN max(l.n_debit & ~{0}) + {2} is null THEN {1} ELSE max(l.n_debit & ~{0})+ {1} END FROM ligvte AS l WHERE (l.n_debit & {0} = {2}) AND l.no_entvte = {3}",
                ((1 << 14) - 1), ((1 << 14) + ContexteMetier.NUR), ContexteMetier.NUR, GetEntVteNoEntVte());

            ContexteMetier.SQLReader(Sql, (SQLReaderResult data) => { Max = data.DataReader.GetInt64(0); });
            return Max;
        }

        /// <summary>
        /// Initialiser certaines valeurs dans le débit.
        /// </summary>
        /// <param name="MetierDebit"></param>
        internal void InitDebit(MetierDebit MetierDebit)
        {
            // _Promo is set only by LoadPromo, so this needs the header to have been loaded or
            // saved; DebitPause passes null here.
            _Promo.SetDebit(MetierDebit);
        }

        #endregion

        #region Gestion de la caisse virtuelle
        /// <summary>
        /// Retourne le fond de caisse de la journée de vente.
        /// </summary>
        public decimal GetEntVteFondCaisse(long? no_monnaies = null)
        {
            // A null currency means the store's main currency.
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            if (_DicGestionCaisse.ContainsKey(no_monnaies.Value))
            {
                return (Decimal)_DicGestionCaisse[no_monnaies.Value]["fondcaisse"];
            }
            // A currency without a cash row yields 0, and no row is created.
            return 0;
        }

        /// <summary>
        /// Retourne la remise espèce de la journée de vente.
        /// </summary>
        public decimal GetEntVteRemiseEspece(long? no_monnaies = null)
        {
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            if (_DicGestionCaisse.ContainsKey(no_monnaies.Value))
            {
                return (Decimal)_DicGestionCaisse[no_monnaies.Value]["remiseespece"];
            }
            return 0;
        }

        /// <summary>
        /// Indique le fond de caisse de la journée de vente.
        /// </summary>
        /// <param name="FondCaisse"></param>
        public void SetEntVteFondCaisse(DetailMonnaies FondCaisse, long? no_monnaies = null)
        {
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            // AddGestionCaisse adds to an existing amount. For example, a row holding 100 and a
            // count totalling 50 ends at 150, while the detail XML is replaced.
            AddGestionCaisse(no_monnaies.Value, FondCaisse.Total(), null, FondCaisse);
        }

        public void SetEntVteFondCaisse(decimal FondCaisse, long? no_monnaies = null)
        {
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            // Same addition with a plain amount and no count detail.
            AddGestionCaisse(no_monnaies.Value, FondCaisse);
        }

        /// <summary>
        /// Indique la remise espèce de la journée de vente.
        /// </summary>
        /// <param name="RemiseEspece"></param>
        public void SetEntVteRemiseEspece(DetailMonnaies RemiseEspece, long? no_monnaies = null)
        {
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            // Adds the counted total to the bank-deposit amount and replaces its detail XML.
            AddGestionCaisse(no_monnaies.Value, null, RemiseEspece.Total(), null, RemiseEspece);
        }

        public void SetEntVteRemiseEspece(decimal RemiseEspece, long? no_monnaies = null)
        {
            if (no_monnaies == null)
            {
                no_monnaies = GetNoMonnaies();
            }

            // Same addition to the bank deposit with a plain amount.
            AddGestionCaisse(no_monnaies.Value, null, RemiseEspece);
        }

        public MagicNumber AddGestionCaisse(long No_Monnaies, decimal? FondCaisse = null, decimal? RemiseEspece = null, DetailMonnaies DetailFondCaisse = null, DetailMonnaies DetailRemiseEspece = null)
        {
            // Each currency has at most one row, found through _DicGestionCaisse. Null arguments
            // leave a field untouched, so a call with only a currency just makes sure the row
            // exists.
            var TClassTables = _EntVte.GetTables("gestioncaisse");

            if (_DicGestionCaisse.ContainsKey(No_Monnaies))
            {
                if (FondCaisse != null)
                {
                    // Amounts accumulate: the current value is read, cast and increased.
                    _DicGestionCaisse[No_Monnaies]["fondcaisse"] = (decimal)_DicGestionCaisse[No_Monnaies]["fondcaisse"] + FondCaisse;
                }

                if (DetailFondCaisse != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailfc"] = (string)DetailFondCaisse.ToXml();
                }

                if (RemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["remiseespece"] = (decimal)_DicGestionCaisse[No_Monnaies]["remiseespece"] + RemiseEspece;
                }

                if (DetailRemiseEspece != null)
                {
                    _DicGestionCaisse[No_Monnaies]["detailre"] = (string)DetailRemiseEspece.ToXml();
                }
                // Returns the existing row's MagicNumber.
                return _DicGestionCaisse[No_Monnaies].MagicNumber;
            }

            // A new row is added to the header's gestioncaisse collection and indexed at once.
            var tRow = TClassTables.AddNewClassTable();

            tRow["no_monnaies"] = No_Monnaies;
            _DicGestionCaisse.Add(No_Monnaies, tRow);

            if (FondCaisse != null)
            {
                // On a new row the amounts are set rather than added.
                _DicGestionCaisse[No_Monnaies]["fondcaisse"] = FondCaisse;
            }

            if (DetailFondCaisse != null)
            {
                _DicGestionCaisse[No_Monnaies]["detailfc"] = (string)DetailFondCaisse.ToXml();
            }

            if (RemiseEspece != null)
            {
                _DicGestionCaisse[No_Monnaies]["remiseespece"] = RemiseEspece;
            }

            if (DetailRemiseEspece != null)
            {
                _DicGestionCaisse[No_Monnaies]["detailre"] = (string)DetailRemiseEspece.ToXml();
            }

            return (tRow.MagicNumber);
        }

        public GestionCaisse GetGestionCaisse(long? No_Monnaies = null)
        {
            if (No_Monnaies == null)
            {
                No_Monnaies = GetNoMonnaies();
            }

            // Throws KeyNotFoundException for a currency that is not loaded.
            var InfoMonnaies = _DicMonnaies[No_Monnaies.Value];

            // Makes sure the row exists, so asking for a currency creates its cash row.
            AddGestionCaisse(InfoMonnaies.No_Monnaies);

            return new GestionCaisse(_DicGestionCaisse[InfoMonnaies.No_Monnaies], this);
        }

        public List<GestionCaisse> GetGestionCaisses()
        {
            var List = new List<GestionCaisse>();

            // Reads the collection itself, so rows are wrapped in table order, with new wrappers
            // on each call.
            var TGestionCaisses = _EntVte.GetTables("gestioncaisse");
            foreach (var gestioncaisseclass in TGestionCaisses)
            {
                List.Add(new GestionCaisse(gestioncaisseclass, this));
            }


            return List;
        }

        /// <summary>
        /// Calcule le fond de caisse à partir de la journée de vente précédente.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        public void CalCulFondDeCaisse(ContexteMetier ContexteMetier)
        {
            // Runs only for a new header with GestionFondCaisse or IdentFondCaisse enabled.
            // Because && binds tighter than ||, an existing header always returns here.
            if (!IsCreation() || !ContexteMetier.UserParam.LocalComportement.OptionVente.GestionFondCaisse && !ContexteMetier.UserParam.LocalComportement.OptionVente.IdentFondCaisse)
            {
                return;
            }

            // Finds the header of the latest earlier day for the same store and till. If there is
            // none, no_entvte stays 0 and the payment sums below match no rows.
            string SqlEntVte = String.Format(@"SELECT e.no_entvte, m.no_monnaies 
                                            FROM entvte AS e 
                                            LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) 
                                            WHERE e.no_magasin = '{0}' AND e.caisse = '{1}' AND e.date_vte IN 
                                                (
                                                    SELECT MAX(ee.date_vte) 
                                                    FROM entvte AS ee WHERE ee.no_magasin = '{0}' AND ee.caisse = '{1}' AND ee.date_vte < '{2}'
                                                )", GetEntVteNoMagasin(), GetEntVteCaisse(), StringSQL.FormatSQLDate(GetEntVteDateVte()));

            long no_monnaies = 0;
            long no_entvte = 0;
            ContexteMetier.SQLReader(SqlEntVte,
                (SQLReaderResult data) =>
                {
                    no_monnaies = data.DataReader.GetInt64(1);
                    no_entvte = data.DataReader.GetInt64(0);
                });

            var Sql = new StringBuilder();
            // Payment totals of that previous day per currency, in three parts. The store currency
            // sums rg over payments whose masked flag equals a given value. The second currency,
            // or 0 when the store has none, sums valeurdevise over flagged payments.
            // Currency-bound payments sum valeurdevise by their own currency.
            Sql.AppendFormat(@"SELECT SUM(mr.rg), m.no_monnaies 
                                            FROM modreg AS mr 
                                            LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) 
                                            LEFT JOIN magasin AS m ON(e.no_magasin = m.no_magasin) 
                                            WHERE e.no_entvte = '{0}' AND r.flag & {2} = '{1}' 
                                            GROUP BY m.no_monnaies", no_entvte, 2097152, 133693440);
            Sql.Append(" UNION ");
            Sql.AppendFormat(@"SELECT SUM(mr.valeurdevise), COALESCE(m.no_double_monnaie,0) 
                                            FROM modreg AS mr LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) 
                                            LEFT JOIN magasin AS m ON(e.no_magasin = m.no_magasin) 
                                            WHERE e.no_entvte = '{0}' AND r.flag & {1} <> 0 AND (r.flag & {4} = '{2}' OR r.flag & {4} = '{3}') 
                                            GROUP BY COALESCE(m.no_double_monnaie,0)", no_entvte, 256, 3145728, 2621440, 133693440);
            Sql.Append(" UNION ");
            Sql.AppendFormat(@"SELECT SUM(mr.valeurdevise), r.no_monnaies 
                                            FROM modreg AS mr 
                                            LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) 
                                            LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) 
                                            WHERE l.no_entvte = '{0}' AND r.no_monnaies IS NOT NULL 
                                            GROUP BY r.no_monnaies", no_entvte);

            var listereglement = new Dictionary<long, decimal>();
            ContexteMetier.SQLReader(Sql.ToString(),
                (SQLReaderResult data) =>
                {
                    // Totals from the three parts add up per currency, and each currency gets a
                    // cash row on this header.
                    long No_Monnaies = data.DataReader.GetInt64(1);
                    if (listereglement.ContainsKey(No_Monnaies))
                    {
                        listereglement[No_Monnaies] += data.DataReader.GetDecimal(0);
                    }
                    else
                    {
                        listereglement.Add(No_Monnaies, data.DataReader.GetDecimal(0));
                    }
                    AddGestionCaisse(No_Monnaies);
                });

            // The previous day's cash rows with their float and deposit, with nulls read as 0.
            string SqlGestionCaisse = String.Format(@"SELECT COALESCE(g.fondcaisse, 0), COALESCE(g.remiseespece, 0), m.no_monnaies 
                                            FROM monnaies As m
                                            FULL JOIN gestioncaisse AS g ON(m.no_monnaies = g.no_monnaies) 
                                            LEFT JOIN entvte AS e ON(e.no_entvte = g.no_entvte)
                                            WHERE e.no_magasin = '{0}' AND e.caisse = '{1}' AND e.date_vte IN 
                                            (
                                                SELECT MAX(ee.date_vte) 
                                                FROM entvte AS ee WHERE ee.no_magasin = '{0}' AND ee.caisse = '{1}' AND ee.date_vte < '{2}'
                                            )", GetEntVteNoMagasin(), GetEntVteCaisse(), StringSQL.FormatSQLDate(GetEntVteDateVte()));

            ContexteMetier.SQLReader(SqlGestionCaisse,
                (SQLReaderResult data) =>
                {
                    long No_Monnaies = data.DataReader.GetInt64(2);
                    decimal FondCaisse = 0;
                    // Starts from the previous day's payments in this currency, or 0 when there
                    // were none.
                    if (listereglement.ContainsKey(No_Monnaies))
                    {
                        FondCaisse = listereglement[No_Monnaies];
                    }
                    // With GestionFondCaisse, the float is payments plus the previous float minus
                    // the deposit: 420 taken, float 150 and deposit 500 give 70. With
                    // IdentFondCaisse, only the previous float is carried over, 150 here.
                    if (ContexteMetier.UserParam.LocalComportement.OptionVente.GestionFondCaisse)
                    {
                        FondCaisse += data.DataReader.GetDecimal(0) - data.DataReader.GetDecimal(1);
                    }
                    else if (ContexteMetier.UserParam.LocalComportement.OptionVente.IdentFondCaisse)
                    {
                        FondCaisse = data.DataReader.GetDecimal(0);
                    }
                    // Added to the row's current amount through AddGestionCaisse.
                    AddGestionCaisse(No_Monnaies, FondCaisse);
                });
        }

        /// <summary>
        /// Enregistre les messages de log des fonds de caisse modifiés.
        /// </summary>
        /// <returns></returns>
        public List<UMsgLogFondCaisse> GetMessageImpression()
        {
            var List = new List<UMsgLogFondCaisse>();
            foreach (var tGestionCaisse in _EntVte.GetTables("gestioncaisse"))
            {
                // Logs each cash row whose float differs from the stored value, or every row on a
                // new header; GetCodeMagasin must not be null here.
                if ((decimal)tGestionCaisse["fondcaisse"] != (decimal)tGestionCaisse.GetOldValue("fondcaisse") || IsCreation())
                {
                    // The message is inserted into the log directly.
                    new UMsgLogFondCaisse(_ULog, GetEntVteDateVte(), GetCodeMagasin().Value, GetEntVteCaisse(), IsCreation(),
                        (decimal)tGestionCaisse["fondcaisse"], (decimal)tGestionCaisse.GetOldValue("fondcaisse"),
                        _DicMonnaies[(long)tGestionCaisse["no_monnaies"]].Symbole).InsertLog();
                }
            }
            return List;
        }

        /// <summary>
        /// Calcule les données de la remise en banque d'une monnaie.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="No_Monnaies"></param>
        /// <returns></returns>
        public DonneesRemiseBanque CalCulRemiseEnBanque(ContexteMetier ContexteMetier, long? No_Monnaies = null)
        {
            if (No_Monnaies == null)
            {
                No_Monnaies = GetNoMonnaies();
            }

            // Gets the cash row, creating it if it is missing, to supply the float used in the
            // result.
            var Caisse = GetGestionCaisse(No_Monnaies);
            decimal TotalEspece = 0;
            decimal TotalFraisCaisse = 0;

            // The main currency reads two sums in rg: payments whose masked flag equals the first
            // value go to TotalFraisCaisse, and those matching the second value go to TotalEspece.
            if (No_Monnaies == GetNoMonnaies())
            {
                // sum() gives NULL when no rows match, which GetDecimal reads as 0.
                ContexteMetier.SQLReader(String.Format(@"SELECT sum(rg) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {0} = {1} ", 133693440, 1048576, GetEntVteNoEntVte()),
                    (SQLReaderResult data) =>
                    {
                        TotalFraisCaisse = data.DataReader.GetDecimal(0);
                    });

                ContexteMetier.SQLReader(String.Format(@"SELECT sum(rg) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {0} = {1} ", 133693440, 2097152, GetEntVteNoEntVte()),
                    (SQLReaderResult data) =>
                    {
                        TotalEspece = data.DataReader.GetDecimal(0);
                    });
            }
            else
            {
                // For the second currency, flagged payments in valeurdevise go to TotalEspece,
                // except for two flag patterns.
                if (No_Monnaies == GetSecondNoMonnaies())
                {
                    ContexteMetier.SQLReader(String.Format(@"SELECT sum(valeurdevise) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and  r.flag & {1} = {1} and NOT (r.flag & {0} = {3} OR r.flag & {0} = {4}) ", 133693440, 256, GetEntVteNoEntVte(), 3145728, 2621440),
                        (SQLReaderResult data) =>
                        {
                            TotalEspece = data.DataReader.GetDecimal(0);
                        });
                }

                // Any currency other than the main one then adds payments bound to it in
                // valeurdevise, except for one flag pattern and those carrying the bit given by
                // the last value.
                ContexteMetier.SQLReader(String.Format(@"SELECT sum(valeurdevise) FROM modreg 
LEFT JOIN ligvte USING(no_ligvte)
LEFT JOIN reglement as r USING(no_reglement) 
WHERE no_entvte = {2} and r.no_monnaies = {1} and  NOT (r.flag & {0} = {3} OR r.flag & {4} = {4}) ", 133693440, No_Monnaies, GetEntVteNoEntVte(), 3145728, 4096),
                    (SQLReaderResult data) =>
                    {
                        TotalEspece += data.DataReader.GetDecimal(0);
                    });
            }

            // Fees stay 0 for currencies other than the main one; DonneesRemiseBanque derives the
            // cash in the drawer from these figures.
            return new DonneesRemiseBanque(No_Monnaies.Value, Caisse.FondCaisse, TotalEspece, TotalFraisCaisse);
        }

        /// <summary>
        /// Counts of notes and coins for one cash count, stored as XML in detailfc or detailre;
        /// Total turns the counts into an amount.
        /// </summary>
        public class DetailMonnaies : SerializableXml<DetailMonnaies>
        {
            /// <summary>
            /// Set to true by any property setter through the private event, and reset by
            /// GestionCaisse when an amount is typed directly.
            /// </summary>
            public bool Modification = false;

            event EventHandler EvModifDetailMonnaies;
            public DetailMonnaies()
            {
                // The handler is subscribed before the reset, so construction ends with
                // Modification false.
                EvModifDetailMonnaies += (object sender, EventArgs e) =>
                {
                    Modification = true;
                };
                Modification = false;
            }
            #region Détail des monnaies

            #region Billet

            /// <summary>
            /// Each setter stores the count and raises the event, even when the value does not
            /// change.
            /// </summary>
            private int b500;
            public int B500
            {
                get { return b500; }
                set
                {
                    b500 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b200;
            public int B200
            {
                get { return b200; }
                set
                {
                    b200 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b100;
            public int B100
            {
                get { return b100; }
                set
                {
                    b100 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b050;
            public int B050
            {
                get { return b050; }
                set
                {
                    b050 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b020;
            public int B020
            {
                get { return b020; }
                set
                {
                    b020 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b010;
            public int B010
            {
                get { return b010; }
                set
                {
                    b010 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int b005;
            public int B005
            {
                get { return b005; }
                set
                {
                    b005 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            #endregion

            #region Pièces
            private int p025;
            public int P025
            {
                get { return p025; }
                set
                {
                    p025 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int p010;
            public int P010
            {
                get { return p010; }
                set
                {
                    p010 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int p005;
            public int P005
            {
                get { return p005; }
                set
                {
                    p005 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int p002;
            public int P002
            {
                get { return p002; }
                set
                {
                    p002 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int p001;
            public int P001
            {
                get { return p001; }
                set
                {
                    p001 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }
            #endregion

            #region piéces de 50cents
            private int pC50;
            public int PC50
            {
                get { return pC50; }
                set
                {
                    pC50 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int pC20;
            public int PC20
            {
                get { return pC20; }
                set
                {
                    pC20 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int pC10;
            public int PC10
            {
                get { return pC10; }
                set
                {
                    pC10 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int pC05;
            public int PC05
            {
                get { return pC05; }
                set
                {
                    pC05 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int pC02;
            public int PC02
            {
                get { return pC02; }
                set
                {
                    pC02 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }

            private int pC01;
            public int PC01
            {
                get { return pC01; }
                set
                {
                    pC01 = value;
                    if (EvModifDetailMonnaies != null)
                        EvModifDetailMonnaies(this, EventArgs.Empty);
                }
            }
            #endregion
            #endregion

            /// <summary>
            /// Weights each count by its face value. For example, B020 = 2, P001 = 3 and PC50 = 1
            /// give 40 + 3 + 0.50 = 43.50. Counts are not checked, so a negative count lowers the
            /// total.
            /// </summary>
            public decimal Total()
            {
                return PC01 * 0.01m
                                    + PC02 * 0.02m
                                        + PC05 * 0.05m
                                            + PC10 * 0.10m
                                                + PC20 * 0.20m
                                                    + PC50 * 0.50m
                                                    + P001
                                                        + P002 * 2
                                                            + P005 * 5
                                                                + P010 * 10
                                                                    + P025 * 25
                                                                    + B005 * 5
                                                                        + B010 * 10
                                                                            + B020 * 20
                                                                                + B050 * 50
                                                                                    + B100 * 100
                                                                                        + B200 * 200
                                                                                            + B500 * 500;
            }
        }

        /// <summary>
        /// Wraps one cash row with its currency name and symbol and two detail objects held in the
        /// row, so several wrappers on the same row share those details.
        /// </summary>
        public class GestionCaisse : MetierData
        {
            private TClassTable _GestionCaisse;
            private string _Monnaies;
            private string _Symbole;

            #region Fond de caisse

            public decimal FondCaisse
            {
                get
                {
                    // An empty amount falls back to the total of the counted details.
                    if (_GestionCaisse["fondcaisse"] == null)
                    {
                        return MonnaiesFondCaisse.Total();
                    }
                    return (decimal)_GestionCaisse["fondcaisse"];
                }
                set
                {
                    // Typing an amount clears the detail's Modification flag, so Sauve keeps this
                    // value instead of recomputing it from the counts.
                    _GestionCaisse["fondcaisse"] = (object)value;
                    MonnaiesFondCaisse.Modification = false;
                    _GestionCaisse["detailfc"] = (string)MonnaiesFondCaisse.ToXml();
                }
            }

            public object[] GetFondCaisse()
            {
                // Amount and symbol pair; the cast throws when fondcaisse is null.
                return new object[] { (Decimal)_GestionCaisse["fondcaisse"], _Symbole };
            }
            #endregion

            public decimal RemiseBanque
            {
                get
                {
                    if (_GestionCaisse["remiseespece"] == null)
                    {
                        return MonnaiesRemiseBanque.Total();
                    }
                    return (decimal)_GestionCaisse["remiseespece"];
                }
                set
                {
                    _GestionCaisse["remiseespece"] = (object)value;
                    MonnaiesRemiseBanque.Modification = false;
                    _GestionCaisse["detailre"] = (string)MonnaiesRemiseBanque.ToXml();
                }
            }

            public object[] GetRemiseBanque()
            {
                return new object[] { (Decimal)_GestionCaisse["remiseespece"], _Symbole };
            }

            public DetailMonnaies MonnaiesFondCaisse
            {
                get
                {
                    // The detail object is kept in the row's tempsdetailfc field, which the
                    // constructor fills from XML.
                    return (DetailMonnaies)_GestionCaisse["tempsdetailfc"];
                }
            }

            public DetailMonnaies MonnaiesRemiseBanque
            {
                get
                {
                    return (DetailMonnaies)_GestionCaisse["tempsdetailre"];
                }
            }

            public string Monnaies
            {
                get
                {
                    return _Monnaies;
                }
            }

            public long No_Monnaies
            {
                get
                {
                    return (long)_GestionCaisse["no_monnaies"];
                }
            }



            public MagicNumber MagicNumber
            {
                get
                {
                    return _GestionCaisse.MagicNumber;
                }
            }

            public GestionCaisse(TClassTable gestioncaisse, MetierJourneeVente _MetierJourneeVente) : base(gestioncaisse)
            {

                _GestionCaisse = gestioncaisse;

                // The currency must be loaded, otherwise KeyNotFoundException is thrown.
                _Monnaies = _MetierJourneeVente._DicMonnaies[No_Monnaies].Nom;

                _Symbole = _MetierJourneeVente._DicMonnaies[No_Monnaies].Symbole;
                // Details are deserialised once per row; later wrappers reuse the stored objects,
                // so edits made through one wrapper are seen by the others.
                if (gestioncaisse["tempsdetailfc"] == null)
                {
                    gestioncaisse["tempsdetailfc"] = (object)LoadDetailMonnaies("detailfc");
                }

                if (gestioncaisse["tempsdetailre"] == null)
                {
                    gestioncaisse["tempsdetailre"] = (object)LoadDetailMonnaies("detailre");
                }
            }

            private DetailMonnaies LoadDetailMonnaies(string Nom)
            {
                string XMl = (string)_GestionCaisse[Nom];
                // Null or empty XML gives a count with every denomination at zero.
                if (XMl != null && XMl != "")
                {
                    return DetailMonnaies.LoadFromXML(XMl);
                }
                return new DetailMonnaies();
            }


            /// <summary>
            /// Writes both details back as XML. An amount is then recomputed from its counts when
            /// it is null or the counts were edited since the last typed amount; for example, after
            /// setting B010 = 3 the float becomes 30 here.
            /// </summary>
            internal void Sauve()
            {
                _GestionCaisse["detailfc"] = (string)MonnaiesFondCaisse.ToXml();

                _GestionCaisse["detailre"] = (string)MonnaiesRemiseBanque.ToXml();

                if (_GestionCaisse["remiseespece"] == null || MonnaiesRemiseBanque.Modification)
                {
                    _GestionCaisse["remiseespece"] = (decimal)MonnaiesRemiseBanque.Total();
                }

                if (_GestionCaisse["fondcaisse"] == null || MonnaiesFondCaisse.Modification)
                {
                    _GestionCaisse["fondcaisse"] = (decimal)MonnaiesFondCaisse.Total();
                }

            }
        }


        #region Message de log

        /// <summary>
        /// Message de log de l'entête de vente.
        /// </summary>
        public class UMsgLogEntVte : UMsgLogCSTRights
        {
            public bool Mofication;
            public DateTime? Date;
            public Int32? CodeMagasin;
            public Int32? Caisse;

            public UMsgLogEntVte(ULog Logs)
                : base(Logs)
            {
            }

            public UMsgLogEntVte(ULog Logs, DateTime? Date, Int32? CodeMagasin, Int32? Caisse, bool Mofication)
                : base(Logs)
            {
                this.Date = Date;
                this.CodeMagasin = CodeMagasin;
                this.Caisse = Caisse;
                this.Mofication = Mofication;
            }

            protected override void GenerationString()
            {
                base.GenerationString();
                // An empty string is appended before each field, whether or not the field is set.
                _Log.Append("");
                if (Date != null)
                {
                    // The date is written as year:month:day, separated by colons.
                    _Log.Append(Date.Value.ToString("yyyy:MM:dd"));
                }
                _Log.Append("");
                if (CodeMagasin != null)
                {
                    _Log.Append((object)CodeMagasin);
                }
                _Log.Append("");
                if (Caisse != null)
                {
                    _Log.Append((object)Caisse);
                }
                _Log.Append("");
                // The last field is the translated modification or creation word.
                _Log.Append(Mofication ? LoadPack.Translate("Mofication") : LoadPack.Translate("Création"));
            }
        }

        /// <summary>
        /// Gives the end-of-day messages below the same header fields.
        /// </summary>
        public class UMsgFinJournnee : UMsgLogEntVte
        {
            public UMsgFinJournnee(ULog Logs) : base(Logs) { }

            public UMsgFinJournnee(ULog Logs, DateTime Date, Int32 CodeMagasin, Int32 Caisse, bool Nofication) :
                base(Logs, Date, CodeMagasin, Caisse, Nofication)
            {
            }
        }
        public class UMsgLogRemiseBanque : UMsgFinJournnee
        {
            public decimal NewRemiseBanque;
            public decimal OldRemiseBanque;
            public string SymboleMonnaire;

            public UMsgLogRemiseBanque(ULog Logs) : base(Logs) { }

            public UMsgLogRemiseBanque(ULog Logs, DateTime Date, Int32 CodeMagasin, Int32 Caisse, bool Nofication, decimal NewRemiseBanque, decimal OldRemiseBanque, string SymboleMonnaire)
                : base(Logs, Date, CodeMagasin, Caisse, Nofication)
            {
                this.NewRemiseBanque = NewRemiseBanque;
                this.OldRemiseBanque = OldRemiseBanque;
                this.SymboleMonnaire = SymboleMonnaire;
            }

            protected override void GenerationString()
            {
                base.GenerationString();
                var NumberFormatInfo = (System.Globalization.NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                // The currency symbol is replaced by a bracketed marker holding the upper-cased
                // symbol, so "x" gives "[(SYM X)]". Thousands grouping is removed, so 1234.5
                // prints with its digits ungrouped.
                NumberFormatInfo.CurrencySymbol = String.Format("[(SYM {0})]", SymboleMonnaire.ToUpper());
                NumberFormatInfo.CurrencyGroupSeparator = "";
                _Log.Append("");
                // An old value of 0 is treated as a first definition, and only the new amount
                // appears; that format ignores argument 0.
                if (OldRemiseBanque != 0)
                {
                    _Log.Append(LoadPack.StringFormat(NumberFormatInfo, "Changement de la remise en banque de {0:c} vers {1:c}", OldRemiseBanque, NewRemiseBanque));
                }
                else
                {
                    _Log.Append(LoadPack.StringFormat(NumberFormatInfo, "Remise en banque définie à : {1:c}", OldRemiseBanque, NewRemiseBanque));
                }
            }
        }
        public class UMsgLogFondCaisse : UMsgFinJournnee
        {
            public decimal NewFondCaisse;
            public decimal OldFondCaisse;
            public string SymboleMonnaire;

            public UMsgLogFondCaisse(ULog Logs) : base(Logs) { }

            public UMsgLogFondCaisse(ULog Logs, DateTime Date, Int32 CodeMagasin, Int32 Caisse, bool Nofication, decimal NewFondCaisse, decimal OldFondCaisse, string SymboleMonnaire)
                : base(Logs, Date, CodeMagasin, Caisse, Nofication)
            {
                this.NewFondCaisse = NewFondCaisse;
                this.OldFondCaisse = OldFondCaisse;
                this.SymboleMonnaire = SymboleMonnaire;
            }

            protected override void GenerationString()
            {
                base.GenerationString();
                var NumberFormatInfo = (System.Globalization.NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                NumberFormatInfo.CurrencySymbol = String.Format("[(SYM {0})]", SymboleMonnaire.ToUpper());
                NumberFormatInfo.CurrencyGroupSeparator = "";
                _Log.Append("");
                if (OldFondCaisse != 0)
                {
                    // Amounts are formatted before translation, so the translated pattern receives
                    // only two strings.
                    _Log.Append(LoadPack.StringFormat("Changement du fond de caisse de {0} vers {1}<br/>", String.Format(NumberFormatInfo, "{0:c}", OldFondCaisse), String.Format(NumberFormatInfo, "{0:c}", NewFondCaisse)));
                }
                else
                {
                    _Log.Append(LoadPack.StringFormat("fond de caisse défini à : {1}<br/>", OldFondCaisse, String.Format(NumberFormatInfo, "{0:c}", NewFondCaisse)));
                }
            }
        }

        public class UMsgLogEnAveugle : UMsgFinJournnee
        {
            public decimal NewRemiseBanque;
            public decimal OldRemiseBanque;
            public string SymboleMonnaire;
            public string Reglement;

            public UMsgLogEnAveugle(ULog Logs) : base(Logs) { }

            public UMsgLogEnAveugle(ULog Logs, DateTime Date, Int32 CodeMagasin, Int32 Caisse, bool Nofication, decimal NewRemiseBanque, decimal OldRemiseBanque, string SymboleMonnaire, string Reglement)
                : base(Logs, Date, CodeMagasin, Caisse, Nofication)
            {
                this.NewRemiseBanque = NewRemiseBanque;
                this.OldRemiseBanque = OldRemiseBanque;
                this.SymboleMonnaire = SymboleMonnaire;
                this.Reglement = Reglement;
            }

            protected override void GenerationString()
            {
                base.GenerationString();
                var NumberFormatInfo = (System.Globalization.NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                NumberFormatInfo.CurrencySymbol = String.Format("[(SYM {0})]", SymboleMonnaire.ToUpper());
                NumberFormatInfo.CurrencyGroupSeparator = "";
                _Log.Append("");
                if (OldRemiseBanque != 0)
                {
                    // Same as the bank-deposit message, with the payment name, styled by
                    // FormatString, as a third argument.
                    _Log.Append(LoadPack.StringFormat(NumberFormatInfo, "Changement de la remise en banque du règlement {2} de {0:c} vers {1:c}", OldRemiseBanque, NewRemiseBanque, FormatString.Style(Reglement)));
                }
                else
                {
                    _Log.Append(LoadPack.StringFormat(NumberFormatInfo, "Remise en banque du règlement {2} définie à : {1:c}", OldRemiseBanque, NewRemiseBanque, FormatString.Style(Reglement)));
                }
            }
        }

        public class UMsgLogErreurEnAveugle : UMsgFinJournnee
        {
            public  int Cpt;
            public UMsgLogErreurEnAveugle(ULog Log) : base(Log) { }
            public UMsgLogErreurEnAveugle(ULog Log, DateTime Date, Int32 CodeMagasin, Int32 Caisse, bool Nofication, int Cpt)
                : base(Log, Date, CodeMagasin, Caisse, Nofication)
            {
                this.Cpt = Cpt;
            }

            protected override void GenerationString()
            {
                base.GenerationString();
                _Log.Append("");
                // Only the count of entry errors is added after the header fields.
                _Log.Append(LoadPack.StringFormat("Nombre d'erreur de saisie de remise en banque : {0}", Cpt));
            }
        }
        #endregion

        private class Ref_EntVte : TRefTable
        {
            public Ref_EntVte()
                : base("entvte")
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // quarantaine is forced to neither read nor write for headers.
                    e.Parent.Comportement.Force(TypeRW.None, new string[] { "quarantaine" });
                    // Creates the gestioncaisse child collection that
                    // _EntVte.GetTables("gestioncaisse") returns.
                    new TClassTables(e.Parent, new Ref_GestionCaisse());
                    e.Parent.SetLecture("libelle", "");

                };
            }
        }
        private class Ref_GestionCaisse : TRefTable
        {
            public Ref_GestionCaisse()
                : base("gestioncaisse")
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Both amounts get 0M as their SetLecture value.
                    e.Parent.SetLecture("fondcaisse", 0M);
                    e.Parent.SetLecture("remiseespece", 0M);
                };
            }
        }







        #endregion

        internal decimal GetTaxe1(long No_GroupTaxe)
        {

            // Runs CalculTTC on an amount of 1 for the store's country and the sale date, with 2
            // as the last argument. It throws when the group is not loaded, as happens before the
            // first load or save.
            if (_DicTaxes.ContainsKey(No_GroupTaxe))
            {
                return _DicTaxes[No_GroupTaxe].CalculTTC(_DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte(), 1M, 2);
            }
            throw new UEG_Exception((int)Erreurs.JourneeVente_LoadTaxeErreur);
        }

        internal decimal GetTaxe2(long No_GroupTaxe)
        {

            // Same lookup and arguments with CalculFederale.
            if (_DicTaxes.ContainsKey(No_GroupTaxe))
            {
                return _DicTaxes[No_GroupTaxe].CalculFederale(_DicMagasin[GetEntVteNoMagasin()].No_Pays, GetEntVteDateVte(), 1M, 2);
            }
            throw new UEG_Exception((int)Erreurs.JourneeVente_LoadTaxeErreur);
        }



        public class DonneesRemiseBanque
        {
            public readonly long No_Monnaies;
            public readonly decimal FondDeCaisse;
            public readonly decimal TotalEspece;
            public readonly decimal TotalFraisDeCaisse;
            /// <summary>
            /// Cash expected in the drawer: the float plus cash taken minus fees.
            /// </summary>
            public decimal EspeseEnCaisse { get { return FondDeCaisse + TotalEspece - TotalFraisDeCaisse; } }


            internal DonneesRemiseBanque(long No_Monnaies, decimal FondDeCaisse, decimal TotalEspece, decimal TotalFraisDeCaisse)
            {
                this.No_Monnaies = No_Monnaies;
                this.FondDeCaisse = FondDeCaisse;
                this.TotalEspece = TotalEspece;
                this.TotalFraisDeCaisse = TotalFraisDeCaisse;
            }

            /// <summary>
            /// The new float left after a bank deposit, floored at 0. For example, float 150, cash
            /// 420 and fees 20 give 550 in the drawer; depositing 500 leaves 50, and depositing 600
            /// gives 0 instead of -50.
            /// </summary>
            public decimal GetNewFond(decimal RemiseBanque)
            {
                var NewFondDeCaisse = EspeseEnCaisse - RemiseBanque;
                if (NewFondDeCaisse < 0)
                {
                    NewFondDeCaisse = 0;
                }

                return NewFondDeCaisse;
            }
        }

        private void LoadTaxes(ContexteMetier ContexteMetier, Int64 no_pays, DateTime date_vte)
        {
            var listetaxe = new List<long>();
            // Every tax group is loaded, with no quarantine filter, each for the given country and
            // date.
            ContexteMetier.SQLReader(String.Format("SELECT no_groupe_taxe FROM groupe_taxe"),
                        (SQLReaderResult data) =>
                        {
                            listetaxe.Add(data.DataReader.GetInt64(0));
                        }
                    );

            foreach (var No_GroupeTaxe in listetaxe)
            {
                MetierGroupeTaxe MetierGroupeTaxe = MetierGroupeTaxe.LoadFromGroupeTaxe(ContexteMetier, No_GroupeTaxe, no_pays, date_vte);
                // Add throws on a repeated group; the _Lecture guard limits this to one run.
                _DicTaxes.Add(No_GroupeTaxe, MetierGroupeTaxe);
            }
        }

        /// <summary>
        /// Informations d'un magasin.
        /// </summary>
        public class InfoMagasin : IMetierData
        {
            /// <summary>
            /// Code, name, city and company name as raw column values, in that order.
            /// </summary>
            public Object[] Nom;
            public Int64 No_Monnaies;
            public Int64 No_Magasin;
            public Int32 Code_Magasin;
            public Int64? No_MagasinDepot;
            public Int64? No_double_Monnaie;
            public Int64 No_Pays;

            /// <summary>
            /// True only when a depot store is set, the argument is non-null, the currencies match
            /// and the depot equals the argument. Equals on a boxed value needs a long, so
            /// (object)12L matches a depot of 12 while (object)12 as an int does not.
            /// </summary>
            public bool IsDepot(Object No_Magasin, Int64 No_Monnaies)
            {
                if (No_MagasinDepot != null &&
                     No_Magasin != null &&
                     this.No_Monnaies == No_Monnaies &&
                     No_MagasinDepot.Equals(No_Magasin))
                {
                    return true;
                }
                return false;
            }
            public String Symbole = "";
            public String OrdreCheque = "";
        }

        /// <summary>
        /// Retourne les monnaies présents dans le tables
        /// </summary>
        public class InfoMonnaies : IMetierData
        {
            public Int64 No_Monnaies;
            public string Nom = "";
            public string Symbole = "";
            public InfoMonnaies(string Nom, long No_Monnaies, string Symbole)
            {
                this.Nom = Nom;
                this.No_Monnaies = No_Monnaies;
                this.Symbole = Symbole;
            }
        }
        #endregion
    }
}
