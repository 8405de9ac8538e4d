/*
 * Loads a client card as a tree of TClassTable nodes built by Ref_Carte: the card row, its member,
 * its code links and its floating-point rows. Typed getters then read that tree. Loading goes
 * through the static LoadFromCarteClient methods, which call Load and then _ApresLoad. _ApresLoad
 * attaches the card type, reads the billing postcode and, with Fidelisa, refreshes points and
 * gains. MiseAJourDate checks validity for a store and sale date and may extend the card.
 * GetPointFlottantRestant adds the still-valid floating points to the card balance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using norroZo.Utilitaire;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet.API;

namespace torbeZo
{
    /// <summary>
    /// Metier d'une carte client (table carte) : son membre, ses codes (codecarte, code), ses points flottants
    /// (cartepointflottant) et son type (MetierTypeCarteClient). Avec Fidelisa, les points et les gains du membre
    /// viennent du service à la lecture.
    /// </summary>
    public class MetierCarteClient : CMetier
    {
        /// <summary>
        /// One code linked to the card through codecarte, as returned by GetCodes.
        /// </summary>
        public class CodeCarte
        {
            public long No_Code;
            public string Code = "";
            public TTypeDeCode Type;
        }

        /// <summary>
        /// Root node created by NewClass. Every getter reads from it, so the card must be loaded
        /// first.
        /// </summary>
        private TClassTable _Carte;
        /// <summary>
        /// Stays null when the card has no no_typecarte. In that case MiseAJourDate returns false
        /// and every floating-point row counts as valid.
        /// </summary>
        private MetierTypeCarteClient _MetierTypeCarteClient;
        /// <summary>
        /// Billing postcode of the member. It stays empty when there is no member or the column is
        /// NULL.
        /// </summary>
        private string _CodePostal = "";

        /// <summary>
        /// Card and Customer are filled by GetPoint during the Fidelisa read. Gains is filled only
        /// for cards that have a member.
        /// </summary>
        public FidelisaApi.card Card;
        public FidelisaApi.customer Customer;
        public FidelisaApi.Gains Gains;

        public MetierCarteClient(List<PluginMetier> PluginMetiers = null) : base(PluginMetiers)
        {
            this.TransactionClient = false;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Carte = new TClassTable(Parent, new Ref_Carte(), ContexteCMetier);
            return new TClassTable[] { _Carte };
        }

        public MetierTypeCarteClient MetierTypeCarteClient
        {
            get { return _MetierTypeCarteClient; }
        }

        #region Load
        /// <summary>
        /// La carte No_Carte, avec son type, le code postal de son membre et, avec Fidelisa, ses points et gains.
        /// </summary>
        public static MetierCarteClient LoadFromCarteClient(ContexteMetier Contexte, long No_Carte, List<PluginMetier> PluginMetiers = null)
        {
            MetierCarteClient Carte = new MetierCarteClient(PluginMetiers);
            // The card number is formatted straight into the where clause.
            Carte.Load(Contexte, new ChampWhere("carte", string.Format("carte.no_carte = {0}", No_Carte)));
            // Must follow Load, because it reads the loaded card row.
            Carte._ApresLoad(Contexte);
            return Carte;
        }

        /// <summary>
        /// Les cartes (hors quarantaine) du membre, sinon celles des membres de la famille client.
        /// </summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier Contexte, long? No_FamilleClient, long? No_Membre)
        {
            List<long> Nos = new List<long>();
            // No_Membre takes precedence over No_FamilleClient. Only card numbers are read here;
            // each card is then loaded in full by its own query and _ApresLoad.
            Contexte.SQLReader(delegate(RepGestionSQL.SQLDirectReader Reader)
            {
                IDbCommand Cmd = Reader.CreateCommand(No_Membre != null
                    ? "SELECT c.no_carte FROM carte AS c WHERE c.no_membre = @no AND COALESCE(c.quarantaine, 0) = 0 ORDER BY c.no_carte"
                    : "SELECT c.no_carte FROM carte AS c JOIN membre AS m ON m.no_membre = c.no_membre WHERE m.no_familleclient = @no AND COALESCE(c.quarantaine, 0) = 0 ORDER BY c.no_carte");
                try
                {
                    IDbDataParameter P = Cmd.CreateParameter();
                    P.ParameterName = "no";
                    // With both ids null the parameter is DBNull. "= NULL" matches no row, so the
                    // list comes back empty.
                    P.Value = (object)(No_Membre ?? No_FamilleClient) ?? DBNull.Value;
                    Cmd.Parameters.Add(P);
                    using (IDataReader R = Cmd.ExecuteReader())
                        while (R.Read()) Nos.Add(R.GetInt64(0));
                }
                finally
                {
                    // The command is closed even when the read throws.
                    Reader.CloseCommand(Cmd);
                }
            });
            // The cards keep the no_carte order of the query.
            return Nos.ConvertAll(No => LoadFromCarteClient(Contexte, No));
        }

        private void _ApresLoad(ContexteMetier Contexte)
        {
            if (_Carte["no_typecarte"] != null)
            {
                _MetierTypeCarteClient = MetierTypeCarteClient.LoadFromTypeCarteClient(Contexte, Convert.ToInt64(_Carte["no_typecarte"]));
                // Gives the type access to this card's row.
                _MetierTypeCarteClient.SetCarte(_Carte);
            }
            if (IsMembre())
                Contexte.SQLReader(string.Format("SELECT code_postal FROM _view_u_adresses_facturation WHERE no_membre = {0} LIMIT 1", GetCarteClientNoMembre()),
                    (RepGestionSQL.SQLReaderResult d) => { _CodePostal = d.DataReader.IsDBNull(0) ? "" : d.DataReader.GetString(0); });
            _LectureFidelisa(Contexte);
        }

        /// <summary>
        /// Avec Fidelisa, le solde de points du service remplace celui de la carte (écrit par le réplicateur s'il
        /// diffère) et les gains du membre sont lus. Une erreur du service laisse la carte telle quelle.
        /// </summary>
        private void _LectureFidelisa(ContexteMetier Contexte)
        {
            // Runs only for a card that has its primary key, on a setup that uses Fidelisa.
            if (!_Carte.IsPrimaryKey || !FidelisaApi.IsFidelisa(Contexte.UserParam)) return;
            try
            {
                FidelisaApi API = new FidelisaApi(Contexte);
                int? NWs = API.GetPoint(Contexte, (long)GetCarteClientNoCarte(), ref Card, ref Customer);
                // A null balance from the service stops here and changes nothing.
                if (NWs == null) return;
                // For example, card 120 and service 150: n_point becomes 150 in the loaded row,
                // and an update of carte.n_point is sent to the replicator.
                if (NWs != GetNPoint())
                {
                    _Carte.SetLecture("n_point", (int)NWs);
                    Instructions Instructs = new Instructions();
                    Instructs.Add(new InsUpdateMagic("carte", new Field("n_point", (int)NWs), GetCarteClientNoCarte()));
                    Contexte.SendToReplicateur(Instructs, RepPriorities.Standard, JobTypes.MustBeZip, new string[0], false);
                }
                if (IsMembre()) Gains = API.GetGains(Contexte, (long)GetCarteClientNoMembre());
            }
            catch { }
        }
        #endregion

        #region Validité
        /// <summary>
        /// Vrai si la carte vaut dans le magasin à la date. Une carte échue est prolongée quand son type le prévoit
        /// (prolongement depuis la vente, date calculée par script ou NbJour) ; ses compteurs repartent alors de zéro.
        /// </summary>
        public bool MiseAJourDate(long No_Magasin, DateTime DateVte)
        {
            // A card with no type, or with a type not valid in this store, is not valid.
            if (_MetierTypeCarteClient == null || !_MetierTypeCarteClient.IsMagasin(No_Magasin)) return false;
            DateTime Validite = GetCarteClientDateValidite();
            // A card not yet expired, or with validity MinValue, is valid and left unchanged.
            if (Validite >= DateVte || Validite == DateTime.MinValue) return true;
            TOptionCarte Option = _MetierTypeCarteClient.GetOptionCarte();
            // ProlongementDate always extends the card; ChiffreExterne and Date extend it only
            // with AutoModifValidite. For example, with NbJour 365 the new validity is the sale
            // date plus 365 days. In any other case the expired card is refused.
            if (Option.Validite == torbeZo.Validite.ProlongementDate)
                _Carte["date_validite"] = DateVte.AddDays(Option.NbJour);
            else if (Option.Validite == torbeZo.Validite.ChiffreExterne && Option.AutoModifValidite)
                _Carte["date_validite"] = FormatDate.ScriptDate(DateVte, Option.ScriptDate);
            else if (Option.Validite == torbeZo.Validite.Date && Option.AutoModifValidite)
                _Carte["date_validite"] = DateVte.AddDays(Option.NbJour);
            else
                return false;
            // The period counters restart only when the card is extended; the total_* columns are
            // kept. Changes are made in the loaded row, and nothing here writes them.
            _Carte["vente"] = 0M;
            _Carte["n_article"] = 0;
            _Carte["n_passage"] = 0;
            _Carte["n_point"] = 0;
            _Carte["montant_cadeaux"] = 0M;
            return true;
        }
        #endregion

        #region Accesseurs
        /// <summary>
        /// A null value gives Defaut; any other value goes through Convert.ChangeType, so a decimal
        /// 12 read as int gives 12. A value that cannot convert throws.
        /// </summary>
        private static T _Val<T>(object V, T Defaut)
        {
            return V == null ? Defaut : (T)Convert.ChangeType(V, typeof(T));
        }

        /// <summary>
        /// Returns empty when there is no member row. Convert.ToString turns a null column into an
        /// empty string as well.
        /// </summary>
        private string _Membre(string Colonne)
        {
            TClassTable Membre = _Carte.GetTable("membre");
            return Membre == null ? "" : Convert.ToString(Membre[Colonne]);
        }

        /// <summary>
        /// Returns 0 when there is no member row or the column is null.
        /// </summary>
        private int _MembreEntier(string Colonne)
        {
            TClassTable Membre = _Carte.GetTable("membre");
            return Membre == null ? 0 : _Val(Membre[Colonne], 0);
        }

        public bool IsMembre() { return _Carte["no_membre"] != null; }
        public long? GetCarteClientNoCarte() { return _Carte["no_carte"] == null ? (long?)null : Convert.ToInt64(_Carte["no_carte"]); }
        public long? GetCarteClientNoMembre() { return _Carte["no_membre"] == null ? (long?)null : Convert.ToInt64(_Carte["no_membre"]); }
        public long? GetCarteClientFamilleClient()
        {
            TClassTable Membre = _Carte.GetTable("membre");
            return Membre == null || Membre["no_familleclient"] == null ? (long?)null : Convert.ToInt64(Membre["no_familleclient"]);
        }
        /// <summary>Sans date, la carte n'échoit pas (DateTime.MaxValue).</summary>
        public DateTime GetCarteClientDateValidite() { return _Val(_Carte["date_validite"], DateTime.MaxValue); }
        public DateTime GetCarteClientDateEmit() { return _Val(_Carte["date_emit"], DateTime.MinValue); }
        public DateTime GetCarteClientDatePassage() { return _Val(_Carte["date_passage"], DateTime.MinValue); }
        /// <summary>
        /// A null quarantine reads as value 0 of TypeQuarantaine.
        /// </summary>
        public TypeQuarantaine GetCarteQuarantaine() { return (TypeQuarantaine)_Val(_Carte["quarantaine"], 0); }
        public decimal GetCarteClientPRemise() { return _Val(_Carte["p_rem"], 0M); }
        public int GetCarteClientNArticle() { return _Val(_Carte["n_article"], 0); }
        public int GetCarteClientNPassage() { return _Val(_Carte["n_passage"], 0); }
        public decimal GetCarteClientVente() { return _Val(_Carte["vente"], 0M); }
        public decimal GetCarteClientMontantCadeaux() { return _Val(_Carte["montant_cadeaux"], 0M); }
        public int GetCarteClientTotalArticle() { return _Val(_Carte["total_article"], 0); }
        public int GetCarteClientTotalPassage() { return _Val(_Carte["total_passage"], 0); }
        public decimal GetCarteClientTotalVente() { return _Val(_Carte["total_vente"], 0M); }
        public int GetNPoint() { return _Val(_Carte["n_point"], 0); }
        public string GetMembreCodePostal() { return _CodePostal; }
        public string GetMembreIdent() { return _Membre("ident"); }
        public string GetMembreNom() { return _Membre("nom"); }
        public string GetMembrePrenom() { return _Membre("prenom"); }
        public string GetMembreTel() { return _Membre("tel1"); }
        /// <summary>
        /// GetMembreJJ and GetMembreMM return day and month as text; the JJ1 and MM1 versions
        /// return int.
        /// </summary>
        public string GetMembreJJ() { return _Membre("jj1"); }
        public string GetMembreMM() { return _Membre("mm1"); }
        /// <summary>
        /// Reads the same tel1 column as GetMembreTel.
        /// </summary>
        public string GetMembreTel1() { return _Membre("tel1"); }
        public string GetMembreTel2() { return _Membre("tel2"); }
        public int GetMembreJJ1() { return _MembreEntier("jj1"); }
        public int GetMembreMM1() { return _MembreEntier("mm1"); }
        public int GetMembreJJ2() { return _MembreEntier("jj2"); }
        public int GetMembreMM2() { return _MembreEntier("mm2"); }
        public int GetMembreJJ3() { return _MembreEntier("jj3"); }
        public int GetMembreMM3() { return _MembreEntier("mm3"); }

        /// <summary>
        /// Solde de points à la date : les points de la carte plus le reste (points - consommés) des points flottants
        /// encore valables selon le type de carte.
        /// </summary>
        public int GetPointFlottantRestant(DateTime DateVte)
        {
            // Example: n_point 100, a valid row with 50 points and 20 used, and an expired row
            // with 30 points → 100 + 30 = 130. Without a card type, every row counts.
            int Points = GetNPoint();
            foreach (TClassTable Pf in _Carte.GetTables("cartepointflottant"))
                if (_MetierTypeCarteClient == null || _MetierTypeCarteClient.IsPointFlottantValide(_Val(Pf["datecreation"], DateTime.MinValue), DateVte))
                    Points += _Val(Pf["point"], 0) - _Val(Pf["pointconso"], 0);
            return Points;
        }

        public List<CodeCarte> GetCodes()
        {
            List<CodeCarte> Codes = new List<CodeCarte>();
            // Links whose code row is missing or has no no_code are skipped. A null type reads as
            // 0.
            foreach (TClassTable Lien in _Carte.GetTables("codecarte"))
            {
                TClassTable Code = Lien.GetTable("code");
                if (Code != null && Code["no_code"] != null)
                    Codes.Add(new CodeCarte { No_Code = Convert.ToInt64(Code["no_code"]), Code = Convert.ToString(Code["code"]), Type = (TTypeDeCode)_Val(Code["type"], 0) });
            }
            return Codes;
        }
        #endregion

        #region Tables
        /// <summary>
        /// carte is the root table. Construction attaches the read-only membre row, the codecarte
        /// list with its code, and the read-only cartepointflottant list.
        /// </summary>
        private class Ref_Carte : TRefTable
        {
            public Ref_Carte() : base("carte")
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTable(e.Parent, new TRefTable("membre", TypeRW.Read));
                    new TClassTables(e.Parent, new Ref_CodeCarte());
                    new TClassTables(e.Parent, new TRefTable("cartepointflottant", TypeRW.Read));
                };
            }
        }

        /// <summary>
        /// Read-only code links, each with its read-only code row.
        /// </summary>
        private class Ref_CodeCarte : TRefTable
        {
            public Ref_CodeCarte() : base("codecarte", TypeRW.Read)
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTable(e.Parent, new TRefTable("code", TypeRW.Read));
                };
            }
        }
        #endregion
    }
}
