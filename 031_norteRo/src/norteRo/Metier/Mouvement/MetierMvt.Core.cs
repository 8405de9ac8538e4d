using System;
using System.Collections.Generic;
using System.Data;
using GestionBase.ClassWrite;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui porte l'état du document (entête mvtent, magasins, modèle en cours) et les membres
    /// que lisent ses pièces MetierMvt.cs et MetierMvt.*.cs.
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>L'entête mvtent, racine du document (ses filles : mvtmagasin, mvtcde, mvtrec).</summary>
        private TClassTable _MvtEnt;
        private TypeRealMvt _TypeRealMvtConfiguration = TypeRealMvt.Aucune;
        private TypeUniversalMvt _SousType = TypeUniversalMvt.Aucun;
        private IParamsValues _ParamsValues;
        /// <summary>Sauver les entêtes magasin même sans ligne (une seule sauvegarde).</summary>
        private bool _ForceSauveEntete;
        /// <summary>Magasin et coefficient de réception d'une réception de commandes par transfert (écrits sur entcde).</summary>
        private long? _no_magasinreception;
        private decimal _no_coefpaception;
        /// <summary>Le modèle en cours (modele, ses critmod et leurs articles des magasins du document).</summary>
        private TClassTable _ModeleEnCours;
        private List<MvtTaille> _Tailles = new List<MvtTaille>();
        private Dictionary<long, LMonnaies> _DicMonnaies = new Dictionary<long, LMonnaies>();
        /// <summary>Articles créés pour un magasin qui n'a pas encore la taille (écrits avec le premier détail qui les prend).</summary>
        private Dictionary<uint, TClassTable> _ArticlesACreer = new Dictionary<uint, TClassTable>();
        private Dictionary<TClassTable, Instruction> _ArticlesEcrits = new Dictionary<TClassTable, Instruction>();
        /// <summary>Prix fixés à la main sur les détails créés ensuite (SaisiePrix.FixePc / FixePv).</summary>
        private bool _PcManuel;
        private bool _PvManuel;

        private RepMetier.ContexteCMetier _ContexteCMetier
        {
            get { return _MvtEnt.ContexteCMetier; }
        }

        /// <summary>
        /// Construit les tables du document (l'entête et ses filles vides) ; les chargements posent des conditions sur
        /// ses listes filles (mvtmagasin), vides avant lecture : elles ne sont pas contrôlées.
        /// </summary>
        private void NewMetier()
        {
            ClassTables = NewClass(null, new ContexteCMetier(this, ContexteMetier));
            IsControleWhere = false;
            EvApresSauvegardeAvantCommit += (sender, e) =>
            {
                // Les articles créés avec les détails prennent leur clé.
                foreach (KeyValuePair<TClassTable, Instruction> Elt in _ArticlesEcrits)
                {
                    string Cle = e.NoReturns.ReturnNo_Interne(Elt.Value);
                    if (Cle == "") continue;
                    Elt.Key.SetLecture("no_article", Convert.ToInt64(Cle));
                    _ArticlesACreer.Remove(Elt.Key.MagicNumber.Magic);
                }
                _ArticlesEcrits.Clear();
            };
        }

        /// <summary>Remet à zéro l'état par magasin du document ; Tous : aucun magasin n'y figure plus.</summary>
        private void _InitMagasin(bool Tous)
        {
            _DicCde.Clear();
            _DicMvtLig.Clear();
            _DicDispo.Clear();
            if (!Tous) return;
            _HashMagasin.Clear();
            foreach (InfoMagasin Info in _DicNomMagasins.Values) Info.ActifPlan = false;
        }

        /// <summary>Range une entête magasin lue sous son magasin.</summary>
        private void _AddExist(TClassTable MvtMagasin)
        {
            long No_Magasin = (long)MvtMagasin["no_magasin"];
            if (!_DicMagasinExist.ContainsKey(No_Magasin)) _DicMagasinExist.Add(No_Magasin, new List<TClassTable>());
            _DicMagasinExist[No_Magasin].Add(MvtMagasin);
        }

        /// <summary>La règle d'arrondi des prix du mouvement (IOptionOArondi).</summary>
        public Arrondi GetArrondi()
        {
            return _Arrondi;
        }

        #region Entête
        public void SetMvtEntLibelle(string Libelle)
        {
            _MvtEnt["libelle"] = Libelle;
        }

        /// <summary>Le coefficient de prix d'achat du document, porté par chacune de ses entêtes magasin.</summary>
        public void SetMvtEntCoefPa(decimal Coef_Pa)
        {
            _MvtEnt["coef_pa"] = Coef_Pa;
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                MvtMagasin["coef_pa"] = Coef_Pa;
        }

        public void SetMvtEntPolitiquePrixBoutique(PolitiquePrixBoutique PolitiquePrixBoutique)
        {
            _MvtEnt["politiqueprixboutique"] = (int)PolitiquePrixBoutique;
        }

        public void SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie PolitiqueDeSaisie)
        {
            _MvtEnt["politiquedesaisie"] = (int)PolitiqueDeSaisie;
        }

        /// <summary>
        /// La politique de prix de cession du document ; ContexteMetier : les magasins sont relus s'ils ne le sont pas
        /// (leurs options de vente locale décident du prix par magasin).
        /// </summary>
        public void SetMvtEntPolitiquePrixCession(PolitiquePrixCession PolitiquePrixCession, ContexteMetier ContexteMetier)
        {
            if (_DicNomMagasins.Count == 0) LoadMagasins(ContexteMetier, false, true);
            _MvtEnt["politiqueprixcession"] = (int)PolitiquePrixCession;
        }

        /// <summary>La collection du document : celle de l'entête et de chacune de ses entêtes magasin.</summary>
        public void SetMvtEntNoCollection(long No_Collection)
        {
            _MvtEnt["no_collection"] = No_Collection;
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                MvtMagasin["no_collection"] = No_Collection;
        }

        /// <summary>La date de valeur du document (le jour), portée par chacune de ses entêtes magasin.</summary>
        public void SetMvtEntDateValeur(DateTime DateValeur)
        {
            _ReloadMonnaies |= _DateValeur != DateValeur.Date;
            _DateValeur = DateValeur.Date;
            _MvtEnt["date_ent"] = _DateValeur;
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                MvtMagasin["datevaleur"] = _DateValeur;
        }

        /// <summary>Le type réel du document ; écrit dans mvtent.optionent à la sauvegarde.</summary>
        public void SetMvtEntTypeEntConfiguration(TypeRealMvt TypeRealMvt)
        {
            _TypeRealMvtConfiguration = TypeRealMvt;
        }

        /// <summary>
        /// Le sous-type du document : son type réel en est tiré (16 bits hauts) ; un document qui n'a pas encore ses
        /// politiques prend le prix de cession au prix moyen pondéré, ni prix boutique ni saisie particulière.
        /// </summary>
        public void SetMvtEntSousType(TypeUniversalMvt TypeUniversalMvt, ContexteMetier ContexteMetier)
        {
            _SousType = TypeUniversalMvt;
            _TypeRealMvtConfiguration = (TypeRealMvt)((int)TypeUniversalMvt >> 16);
            if (_MvtEnt["politiqueprixcession"] == null) SetMvtEntPolitiquePrixCession(PolitiquePrixCession.Pamp, ContexteMetier);
            if (_MvtEnt["politiqueprixboutique"] == null) SetMvtEntPolitiquePrixBoutique(PolitiquePrixBoutique.Aucune);
            if (_MvtEnt["politiquedesaisie"] == null) SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie.Aucune);
        }

        public TypeUniversalMvt GetMvtEntSousTypeConfiguration()
        {
            return _SousType;
        }

        /// <summary>Coefficient calculé automatiquement (mvtent.autocoef).</summary>
        public void SetAutoCoefficient(bool AutoCoef)
        {
            _MvtEnt["autocoef"] = AutoCoef;
        }

        /// <summary>Les détails créés ensuite ont leur prix de cession fixé à la main (SaisiePrix.FixePc).</summary>
        public void SetPcManuel(bool Manuel)
        {
            _PcManuel = Manuel;
        }

        /// <summary>Les détails créés ensuite ont leur prix de vente fixé à la main (SaisiePrix.FixePv).</summary>
        public void SetPvManuel(bool Manuel)
        {
            _PvManuel = Manuel;
        }
        #endregion

        #region Commandes fournisseur réceptionnées par transfert
        public void SetMagasinReception(long No_Magasin)
        {
            _no_magasinreception = No_Magasin;
        }

        public long? GetMagasinReception()
        {
            return _no_magasinreception;
        }

        public void SetMvtCdeCoefPa(decimal Coef_Pa)
        {
            _no_coefpaception = Coef_Pa;
        }

        public decimal GetMvtCdeCoefPa()
        {
            return _no_coefpaception;
        }

        /// <summary>Les commandes fournisseur (entcde) que le document réceptionne.</summary>
        public List<long> GetNoCdes()
        {
            return new List<long>(_DicCde.Keys);
        }

        /// <summary>Ajoute au document les commandes fournisseur données (une ligne mvtcde chacune).</summary>
        public void SetBonCde(ContexteMetier ContexteMetier, string[] NoBonsCde)
        {
            foreach (string No in NoBonsCde)
            {
                long No_EntCde = Convert.ToInt64(No);
                if (_DicCde.ContainsKey(No_EntCde)) continue;
                TClassTable MvtCde = _MvtEnt.GetTables("mvtcde").AddNewClassTable();
                MvtCde["no_entcde"] = No_EntCde;
                MvtCde["no_magasinrec"] = _no_magasinreception;
                MvtCde["coefpa"] = _no_coefpaception;
                _DicCde.Add(No_EntCde, MvtCde);
            }
        }

        /// <summary>
        /// Vrai pour une réception de commandes fournisseur par éclatement de transfert : le sous-type de l'entête
        /// magasin donnée, ou celui du document sans entête.
        /// </summary>
        public bool IsRecCdeParTra(MagicNumber MagicMagasin)
        {
            TypeUniversalMvt SousType = MagicMagasin == null ? _SousType : GetMvtMagasinsSousType(MagicMagasin);
            return SousType == TypeUniversalMvt.EmissionVteCdeTra || SousType == TypeUniversalMvt.ReceptionAchCdeTra;
        }
        #endregion

        #region Entêtes magasin
        /// <summary>Les codes (code_ent) des entêtes magasin déjà écrites ; ceux que la base a calculés y sont relus.</summary>
        public List<long> GetListCodeEnt()
        {
            List<long> Retour = new List<long>();
            List<TClassTable> ARelire = new List<TClassTable>();
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                if (MvtMagasin["code_ent"] == null && MvtMagasin["no_mvtmagasin"] != null) ARelire.Add(MvtMagasin);
                else if (MvtMagasin["code_ent"] != null && !Retour.Contains(Convert.ToInt64(MvtMagasin["code_ent"])))
                    Retour.Add(Convert.ToInt64(MvtMagasin["code_ent"]));
            }
            if (ARelire.Count > 0 && ContexteMetier != null)
                foreach (TClassTable MvtMagasin in ARelire)
                {
                    _Lire(ContexteMetier, "SELECT code_ent FROM mvtmagasin WHERE no_mvtmagasin = @p0", R => MvtMagasin.SetLecture("code_ent", R.GetInt64(0)), MvtMagasin["no_mvtmagasin"]);
                    if (MvtMagasin["code_ent"] != null && !Retour.Contains(Convert.ToInt64(MvtMagasin["code_ent"])))
                        Retour.Add(Convert.ToInt64(MvtMagasin["code_ent"]));
                }
            return Retour;
        }

        /// <summary>Le repère (tag) d'une entête magasin ; null laisse le repère en place.</summary>
        public void SetMvtMagasinsTag(MagicNumber MagicMagasin, string Tag)
        {
            if (Tag != null)
                ((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["tag"] = Tag;
        }

        /// <summary>
        /// Clé d'une entête magasin dans _DicMvtMagasin : magasin, sens et magasin lié (vide sans lien), une entête
        /// par combinaison.
        /// </summary>
        private static string _CleMag(long No_Magasin, int Sens, object No_MagasinLien)
        {
            return string.Format("{0}-{1}-{2}", No_Magasin, Sens, No_MagasinLien ?? "");
        }

        /// <summary>L'entête magasin (magasin, sens, magasin lié), créée au besoin avec le type et le sous-type donnés.</summary>
        private TClassTable _EnteteMagasin(long No_Magasin, SensMvt Sens, long? No_MagasinLien, TypeRealMvt TypeEnt, TypeUniversalMvt SousType)
        {
            TClassTables MvtMagasins = _MvtEnt.GetTables("mvtmagasin");
            string Cle = _CleMag(No_Magasin, (int)Sens, No_MagasinLien);
            if (_DicMvtMagasin.ContainsKey(Cle)) return MvtMagasins[_DicMvtMagasin[Cle]];
            TClassTable MvtMagasin = MvtMagasins.AddNewClassTable();
            MvtMagasin["no_magasin"] = No_Magasin;
            MvtMagasin["no_magasinlien"] = No_MagasinLien;
            MvtMagasin["sens"] = (int)Sens;
            MvtMagasin["typeent"] = (int)TypeEnt;
            MvtMagasin["soustype"] = (int)SousType;
            MvtMagasin["datevaleur"] = _DateValeur;
            MvtMagasin["no_collection"] = GetMvtEntNoCollection();
            MvtMagasin["coef_pa"] = _MvtEnt["coef_pa"];
            _DicMvtMagasin.Add(Cle, MvtMagasin.MagicNumber);
            SetMagasins(No_Magasin, true);
            if (No_MagasinLien != null) SetMagasins(No_MagasinLien.Value, true);
            return MvtMagasin;
        }

        /// <summary>
        /// Les entêtes d'un transfert d'Emetteur vers Recepteur : l'émission (sortie de stock chez l'émetteur) et, pour
        /// un transfert, la réception (entrée chez le récepteur, null sinon) ; une vente sort le stock de l'émetteur (vers
        /// le magasin lié, une vente interne) ; une commande interne n'a que son entête chez l'émetteur.
        /// </summary>
        public void AddEnteteTransfert(long No_MagasinEmetteur, long No_MagasinRecepteur, out MagicNumber MagicNumberEmetteur, out MagicNumber MagicNumberRecepteur)
        {
            MagicNumberRecepteur = null;
            switch (_TypeRealMvtConfiguration)
            {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    MagicNumberEmetteur = _EnteteMagasin(No_MagasinEmetteur, SensMvt.Debit, No_MagasinRecepteur, TypeRealMvt.EmissionStock, _SousType).MagicNumber;
                    MagicNumberRecepteur = _EnteteMagasin(No_MagasinRecepteur, SensMvt.Credit, No_MagasinEmetteur, TypeRealMvt.ReceptionStock, _SousTypeReception(_SousType)).MagicNumber;
                    break;
                case TypeRealMvt.VenteClient:
                    MagicNumberEmetteur = _EnteteMagasin(No_MagasinEmetteur, SensMvt.Debit, No_MagasinRecepteur, TypeRealMvt.VenteClient, _SousType).MagicNumber;
                    break;
                default:
                    MagicNumberEmetteur = _EnteteMagasin(No_MagasinEmetteur, SensMvt.Aucun, No_MagasinRecepteur, _TypeRealMvtConfiguration, _SousType).MagicNumber;
                    break;
            }
        }

        /// <summary>Le sous-type de la réception qui répond à une émission.</summary>
        private static TypeUniversalMvt _SousTypeReception(TypeUniversalMvt Emission)
        {
            switch (Emission)
            {
                case TypeUniversalMvt.EmissionVteTra:
                case TypeUniversalMvt.PrepaTraVte:
                    return TypeUniversalMvt.ReceptionAchTra;
                case TypeUniversalMvt.EmissionVteCdeTra:
                    return TypeUniversalMvt.ReceptionAchCdeTra;
                case TypeUniversalMvt.EmissionRet:
                    return TypeUniversalMvt.ReceptionRet;
                case TypeUniversalMvt.EmissionCorrectionAutoTra:
                    return TypeUniversalMvt.ReceptionCorrectionAutoTra;
                default:
                    return TypeUniversalMvt.ReceptionTra;
            }
        }

        /// <summary>Range les entêtes magasin pour la création : les émissions avant les réceptions qui reprennent leur code.</summary>
        private class SortCreateMvtMagasin : IComparer<TClassTable>
        {
            private readonly MetierMvt _Metier;

            public SortCreateMvtMagasin(MetierMvt Metier)
            {
                _Metier = Metier;
            }

            public int Compare(TClassTable x, TClassTable y)
            {
                int Rx = _Metier.GetMvtMagasinsTypeEnt(x.MagicNumber) == TypeRealMvt.ReceptionStock ? 1 : 0;
                int Ry = _Metier.GetMvtMagasinsTypeEnt(y.MagicNumber) == TypeRealMvt.ReceptionStock ? 1 : 0;
                return Rx != Ry ? Rx.CompareTo(Ry) : x.MagicNumber.CompareTo(y.MagicNumber);
            }
        }
        #endregion

        #region Magasins
        /// <summary>
        /// Lecture : relit les magasins (nom, monnaie, dépôt, options de prix de cession en vente locale), chacun dans
        /// le document si Actif ; sinon garde ceux du document. Les monnaies sont relues à la date du document quand
        /// des magasins en ont de différentes.
        /// </summary>
        public void LoadMagasins(ContexteMetier Contexte, bool Actif, bool Lecture)
        {
            if (Lecture)
            {
                _DicNomMagasins.Clear();
                _HashMagasin.Clear();
                _HashMagEmis.Clear();
                _HashMagRecept.Clear();
                _Lire(Contexte, "SELECT m.no_magasin, m.nom, m.no_monnaies, m.code_depot, lo.params_value, ma.params_value FROM magasin AS m " +
                    "LEFT JOIN params_magasin AS lo ON (lo.no_magasin = m.no_magasin AND lo.params_key = 'optionspolitiqueprixcessionvtelocal') " +
                    "LEFT JOIN params_magasin AS ma ON (ma.no_magasin = m.no_magasin AND ma.params_key = 'optionspolitiqueprixcessionvtemagasin') " +
                    "WHERE COALESCE(m.quarantaine, 0) = 0 ORDER BY m.no_magasin", R =>
                {
                    InfoMagasin Info = new InfoMagasin();
                    Info.No_Magasin = R.GetInt64(0);
                    Info.Nom = R.IsDBNull(1) ? "" : R.GetString(1);
                    Info.No_Monnaies = R.IsDBNull(2) ? 0 : R.GetInt64(2);
                    Info.No_Depot = R.IsDBNull(3) ? (long?)null : R.GetInt64(3);
                    Info.OptionsPolitiquePrixCessionVteLocal = !R.IsDBNull(4) && (R.GetString(4) == "1" || R.GetString(4).ToLower() == "true");
                    int Politique;
                    if (!R.IsDBNull(5) && int.TryParse(R.GetString(5), out Politique)) Info.OptionsPolitiquePrixCessionVteMagasin = (PolitiquePrixCession)Politique;
                    _DicNomMagasins[Info.No_Magasin] = Info;
                    _HashMagEmis.Add(Info.No_Magasin);
                    _HashMagRecept.Add(Info.No_Magasin);
                });
                SetAllMagasins(Actif);
            }
            List<long> Monnaies = new List<long>();
            foreach (InfoMagasin Info in _DicNomMagasins.Values)
                if (Info.No_Monnaies != 0 && !Monnaies.Contains(Info.No_Monnaies)) Monnaies.Add(Info.No_Monnaies);
            if (Monnaies.Count < 2 || !_ReloadMonnaies) return;
            _DicMonnaies.Clear();
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                foreach (long No_Monnaies in Monnaies)
                    _DicMonnaies[No_Monnaies] = LMonnaies.CreateOnMonnaies(No_Monnaies.ToString(), _DateValeur, Reader);
            });
            _ReloadMonnaies = false;
        }

        /// <summary>Met tous les magasins connus dans le document ou les en retire.</summary>
        public void SetAllMagasins(bool Actif)
        {
            foreach (long No_Magasin in new List<long>(_DicNomMagasins.Keys)) SetMagasins(No_Magasin, Actif);
        }

        /// <summary>Met le magasin dans le document ou l'en retire.</summary>
        public void SetMagasins(long No_Magasin, bool Actif)
        {
            if (Actif) _HashMagasin.Add(No_Magasin);
            else _HashMagasin.Remove(No_Magasin);
            if (_DicNomMagasins.ContainsKey(No_Magasin)) _DicNomMagasins[No_Magasin].ActifPlan = Actif;
        }
        #endregion

        #region Modèle en cours
        /// <summary>
        /// Le modèle du critmod devient le modèle en cours (ses critmod, leurs articles des magasins du document et sa
        /// grille de tailles) s'il ne l'est pas déjà ; EvChangedModele est levé au changement.
        /// </summary>
        public void LoadCritMod(ContexteMetier Contexte, string No_CritMod)
        {
            long No = Convert.ToInt64(No_CritMod);
            if (_ModeleEnCours != null)
                foreach (TClassTable Critmod in _ModeleEnCours.GetTables("critmod"))
                    if (Critmod["no_critmod"] != null && (long)Critmod["no_critmod"] == No) return;
            TRefTable RefModele = new TRefTable("modele", TypeRW.Read);
            RefModele.EvConstruction += (sender, e) =>
            {
                TRefTable RefCritmod = new TRefTable("critmod", TypeRW.Read);
                RefCritmod.EvConstruction += (s2, e2) => new TClassTables(e2.Parent, new TRefTable("article", TypeRW.Write));
                new TClassTables(e.Parent, RefCritmod);
            };
            TClassTable Modele = new TClassTable(RefModele, new ContexteCMetier(this, Contexte));
            Modele.Read(Contexte, new ChampWhere("modele", string.Format("modele.no_modele = (SELECT no_modele FROM critmod WHERE no_critmod = {0})", No)),
                new ChampWhere("article", string.Format("article.no_magasin IN ({0})", StringSQL.GenerationIN(_HashMagasin))));
            if (Modele["no_modele"] == null) return;
            _ModeleEnCours = Modele;
            _Tailles = new List<MvtTaille>();
            _Lire(Contexte, "SELECT lt.no_libtaille, lt.libelle, lt.ordre FROM libtaille AS lt WHERE lt.no_grille_taille = @p0 " +
                "OR lt.no_libtaille IN (SELECT a.no_libtaille FROM article AS a JOIN critmod AS c ON (c.no_critmod = a.no_critmod) WHERE c.no_modele = @p1) ORDER BY lt.ordre",
                R => _Tailles.Add(new MvtTaille(R.GetInt64(0), R.IsDBNull(1) ? "" : R.GetString(1), R.IsDBNull(2) ? 0 : R.GetInt32(2))),
                Modele["no_grille_taille"], Modele["no_modele"]);
            if (EvChangedModele != null) EvChangedModele(this, EventArgs.Empty);
        }

        /// <summary>Les tailles du modèle en cours, dans l'ordre de la grille.</summary>
        public List<MvtTaille> GetTailles()
        {
            return new List<MvtTaille>(_Tailles);
        }

        /// <summary>Le système métrique du modèle en cours (modele.unite), Aucun sans modèle.</summary>
        public SystemeMetrique GetModeleUnite()
        {
            return _ModeleEnCours == null || _ModeleEnCours["unite"] == null ? SystemeMetrique.Aucun : (SystemeMetrique)Convert.ToInt32(_ModeleEnCours["unite"]);
        }

        private TClassTable _Critmod(MagicNumber MagicCritmod)
        {
            return _ModeleEnCours == null ? null : _ModeleEnCours.GetTables("critmod")[MagicCritmod];
        }

        private TClassTable _Critmod(long No_Critmod)
        {
            if (_ModeleEnCours != null)
                foreach (TClassTable Critmod in _ModeleEnCours.GetTables("critmod"))
                    if (Critmod["no_critmod"] != null && (long)Critmod["no_critmod"] == No_Critmod) return Critmod;
            return null;
        }

        /// <summary>
        /// L'article du magasin pour le critmod et la taille (ordre dans la grille) du modèle en cours ; un magasin qui
        /// n'a pas encore la taille en reçoit un, aux prix de celui d'un autre magasin (null si aucun ne l'a).
        /// </summary>
        private TClassTable GetArticle(long No_Magasin, MagicNumber MagicCritmod, int Ordre)
        {
            TClassTable Critmod = _Critmod(MagicCritmod);
            MvtTaille Taille = _Tailles.Find(t => t.Ordre == Ordre);
            if (Critmod == null || Taille == null) return null;
            TClassTables Articles = Critmod.GetTables("article");
            TClassTable Modele = null;
            foreach (TClassTable Article in Articles)
            {
                if (Article["no_libtaille"] == null || (long)Article["no_libtaille"] != Taille.No_LibTaille) continue;
                if ((long)Article["no_magasin"] == No_Magasin) return Article;
                if (Modele == null && !Article.IsCreation) Modele = Article;
            }
            if (Modele == null) return null;
            TClassTable Nouveau = Articles.AddNewClassTable();
            foreach (string Colonne in new[] { "no_critmod", "no_libtaille", "pa", "pa_hc", "pamp", "pva", "pvb", "pvc", "pvd", "pve", "pvf", "pv2", "taxe1", "taxe2" })
                Nouveau[Colonne] = Modele[Colonne];
            Nouveau["no_magasin"] = No_Magasin;
            foreach (string Colonne in new[] { "stock", "qvt", "qvs", "qlv", "std", "quarantaine" })
                Nouveau[Colonne] = 0;
            _ArticlesACreer[Nouveau.MagicNumber.Magic] = Nouveau;
            return Nouveau;
        }

        /// <summary>
        /// Écrit, juste avant le détail qui le prend, l'article créé pour lui (une fois par sauvegarde) : la clé du
        /// détail le désigne alors dans le même lot.
        /// </summary>
        private static void _EcrireArticle(object sender, EventArgsInstructions e)
        {
            MetierMvt Metier = e.ClassTable.ContexteCMetier == null ? null : e.ClassTable.ContexteCMetier.Metier as MetierMvt;
            MagicField Champ = e.ClassTable.GetChampDonnee("no_article") as MagicField;
            TClassTable Article;
            if (Metier == null || Champ == null || !Metier._ArticlesACreer.TryGetValue(Champ.MagicID, out Article) || Metier._ArticlesEcrits.ContainsKey(Article)) return;
            Fields Champs = new Fields();
            foreach (KeyValuePair<string, object> V in Article._Valeurs)
                if (V.Key != "no_article") Champs.Add(new Field(V.Key, V.Value));
            Instruction Insertion = new InstructionInsert("article", Champs, new AutoCalCul[0]) { MagicNumber = Article.MagicNumber };
            e.Instructions.Insert(Math.Max(0, e.Instructions.Count - 1), Insertion);
            Metier._ArticlesEcrits.Add(Article, Insertion);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Valide le document : ses entêtes de sortie ou d'entrée de stock encore non mises à jour passent la quantité
        /// demandée de leurs détails en quantité mouvementée (si elle ne l'est pas déjà), mettent à jour le stock de
        /// leurs articles (sens de l'entête) et passent à l'état mis à jour (maj 2) ; une sortie envoyée (émission de
        /// transfert, vente à un membre ou vente interne) à l'état envoyé (maj 5) que lit la facturation. Une réception de transfert reste en
        /// attente (maj 0, rien de reçu) tant que son émission n'est pas validée, sauf pour un transfert direct.
        /// Recharger : le document est relu ensuite.
        /// </summary>
        public void SetValideMvt(ContexteMetier Contexte, bool Recharger)
        {
            ContexteMetier = Contexte;
            List<long> No_MvtMagasins = GetMvtMagasinsNoMvtMagasins(TypeRealMvt.Aucune);
            if (No_MvtMagasins.Count == 0) return;
            bool Direct = _MvtEnt["politiquedesaisie"] != null && (PolitiqueDeSaisie)Convert.ToInt32(_MvtEnt["politiquedesaisie"]) == PolitiqueDeSaisie.TransfertDirect;
            Dictionary<long, Instructions> ParMagasin = new Dictionary<long, Instructions>();
            Dictionary<long, OpMaj> Validees = new Dictionary<long, OpMaj>();
            _Lire(Contexte, "SELECT mm.no_mvtmagasin, mm.no_magasin, COALESCE(mm.sens, 0), mm.typeent, d.no_mvtdet, d.no_article, COALESCE(d.qt_cde, 0), COALESCE(d.qt_mvt, 0), " +
                "EXISTS (SELECT 1 FROM mvtmagasin AS e WHERE e.no_mvtent = mm.no_mvtent AND e.no_magasin = mm.no_magasinlien AND e.no_magasinlien = mm.no_magasin AND e.sens = -mm.sens AND e.maj IN (" + (int)OpMaj.Modification + ", " + (int)OpMaj.Envoyee + ")) " +
                "FROM mvtmagasin AS mm LEFT JOIN mvtlig AS l ON (l.no_mvtmagasin = mm.no_mvtmagasin) LEFT JOIN mvtdet AS d ON (d.no_mvtlig = l.no_mvtlig) " +
                "WHERE mm.no_mvtmagasin = ANY(@p0) AND COALESCE(mm.maj, 0) = 0", R =>
            {
                long No_Magasin = R.GetInt64(1);
                int Sens = R.GetInt32(2);
                TypeRealMvt Type = (TypeRealMvt)R.GetInt32(3);
                bool Stock = Sens != 0 && (Direct || R.GetBoolean(8) || Type != TypeRealMvt.ReceptionStock);
                if (!ParMagasin.ContainsKey(No_Magasin)) ParMagasin.Add(No_Magasin, new Instructions());
                OpMaj Etat = Type == TypeRealMvt.EmissionStock || Type == TypeRealMvt.VenteClient ? OpMaj.Envoyee : OpMaj.Modification;
                if (Stock && !Validees.ContainsKey(R.GetInt64(0)))
                {
                    Validees.Add(R.GetInt64(0), Etat);
                    ParMagasin[No_Magasin].Add(new InstructionUpdate("mvtmagasin", new Field("maj", (int)Etat), R.GetInt64(0)));
                }
                if (!Stock || R.IsDBNull(4)) return;
                int Qte = R.GetInt32(7) != 0 ? R.GetInt32(7) : R.GetInt32(6);
                if (R.GetInt32(7) == 0 && Qte != 0) ParMagasin[No_Magasin].Add(new InstructionUpdate("mvtdet", new Field("qt_mvt", Qte), R.GetInt64(4)));
                if (Qte != 0 && !R.IsDBNull(5)) ParMagasin[No_Magasin].Add(new InstMajArticle(R.GetInt64(5), false, new Field("stock", Sens * Qte)));
            }, No_MvtMagasins.ToArray());
            Contexte.Transaction();
            try
            {
                foreach (KeyValuePair<long, Instructions> Elt in ParMagasin)
                    if (Elt.Value.Count > 0) Contexte.SendToReplicateur(Elt.Value, RepPriorities, JobTypes, new[] { Elt.Key.ToString() });
                Contexte.Commit();
            }
            catch
            {
                Contexte.RollBack();
                throw;
            }
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                if (MvtMagasin["no_mvtmagasin"] != null && Validees.ContainsKey((long)MvtMagasin["no_mvtmagasin"])) MvtMagasin.SetLecture("maj", (int)Validees[(long)MvtMagasin["no_mvtmagasin"]]);
            if (Recharger) Load(Contexte, new ChampWhere("mvtent", string.Format("mvtent.no_mvtent = {0}", GetMvtEntNoMvtEnt())));
        }
        #endregion

        /// <summary>Lit Sql (valeurs en paramètres @p0, @p1...) ligne à ligne, sur le pool du contexte.</summary>
        private static void _Lire(ContexteMetier Contexte, string Sql, Action<IDataRecord> Ligne, params object[] Valeurs)
        {
            SQLDirectReader.Lire(Contexte.Pool, Contexte.ProgressTraitment, Sql, Ligne, Valeurs);
        }

        #region Ref_MvtLig
        // Classe pour la gestion de la table mvtlig : une ligne par modèle (critmod), ses détails par taille
        private class Ref_MvtLig : TRefTable
        {
            public Ref_MvtLig(TypeRW TypeRW)
                : base("mvtlig")
            {
                this.TypeRW = TypeRW;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_MvtDet(TypeRW));
                    e.Parent.AddAutoCalcul(new AutoCode("code_ligne", "no_mvtmagasin"));
                };
            }
        }

        // Classe pour la gestion de la table mvtdet : quantités et prix d'une taille
        private class Ref_MvtDet : TRefTable
        {
            public Ref_MvtDet(TypeRW TypeRW)
                : base("mvtdet")
            {
                this.TypeRW = TypeRW;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    e.Parent.SetLecture("qt_cde", 0);
                    e.Parent.SetLecture("qt_mvt", 0);
                    e.Parent.SetLecture("qt_mvtcde", 0);
                    e.Parent.SetLecture("qt_a", 0);
                    e.Parent.SetLecture("manuel", (int)SaisiePrix.Auto);
                    e.Parent.SetLecture("tarification", 0);
                    e.Parent.EvConstructionInstructions += _EcrireArticle;
                };
            }
        }
        #endregion Ref_MvtLig
    }
}
