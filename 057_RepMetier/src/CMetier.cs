using System;
using System.Collections.Generic;
using System.Data;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace RepMetier
{
    /// <summary>
    /// Objet métier : un arbre de tables (NewClass) chargé de la base par Load, selon les conditions données par table
    /// (ChampWhere) et les clés qui lient chaque table fille à sa mère ; Sauvegarde envoie au réplicateur les lignes
    /// créées, changées ou supprimées, en un lot, et reprend les clés reçues.
    /// </summary>
    public abstract partial class CMetier
    {
        public TClassTable[] ClassTables;
        public RepPriorities RepPriorities = RepPriorities.Normal;
        public JobTypes JobTypes = JobTypes.Standard;
        public bool TransactionClient = true;
        public ContexteMetier ContexteMetier;
        private logger.ULog _Logs;

        /// <summary>
        /// Journal de l'objet métier : celui de son contexte, à défaut le sien (nommé d'après sa classe).
        /// </summary>
        public logger.ULog Logs
        {
            get { return ContexteMetier != null ? ContexteMetier.Logs : _Logs ?? (_Logs = new logger.ULog(GetType().Name)); }
        }
        private ChampWhere[] _Wheres = new ChampWhere[0];

        /// <summary>
        /// Vrai (par défaut) : Load refuse une condition qui ne nomme aucune table de l'objet ; faux : elle est ignorée.
        /// </summary>
        public bool IsControleWhere = true;

        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresLoad;
        public event EventHandler<MetierEventArgs> EvMiseAjourVariable;
        public event EventHandler<ContexteMetierEventArgs> EvAvantSauvegarde;
        public event EventHandler<ContexteMetierNoReturnsEventArgs> EvApresSauvegarde;
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvAvantSauvegardeBlock;
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvApresSauvegardeAvantCommit;

        /// <summary>
        /// Événement de sauvegarde : le contexte, et après l'envoi les clés reçues.
        /// </summary>
        public class ContexteMetierEventArgs : MetierEventArgs
        {
            public ContexteMetierEventArgs(ContexteMetier ContexteMetier, NoReturns NoReturns = null)
                : base(ContexteMetier, NoReturns)
            {
            }
        }

        /// <summary>
        /// Événement d'une écriture dans la transaction : les clés reçues (les handlers y ajoutent celles de leurs envois)
        /// et les réglages de l'envoi (ContexteDeSauvegarde).
        /// </summary>
        public class ContexteMetierNoReturnsEnTransactionEventArgs : ContexteMetierEventArgs
        {
            public readonly ContexteDeSauvegarde ContexteDeSauvegarde;

            public ContexteMetierNoReturnsEnTransactionEventArgs(ContexteMetier ContexteMetier, NoReturns NoReturns, ContexteDeSauvegarde ContexteDeSauvegarde)
                : base(ContexteMetier, NoReturns)
            {
                this.ContexteDeSauvegarde = ContexteDeSauvegarde;
            }
        }

        /// <summary>
        /// Événement de chargement : le contexte du Load.
        /// </summary>
        public class ContexteMetierForLoadEventArgs : ContexteMetierEventArgs
        {
            public ContexteMetierForLoadEventArgs(ContexteMetier ContexteMetier)
                : base(ContexteMetier)
            {
            }
        }

        protected CMetier(List<PluginMetier> PluginMetiers = null)
            : this(true, PluginMetiers)
        {
        }

        /// <summary>
        /// Construire : les tables de l'objet sont construites tout de suite (NewClass), vides, prêtes à recevoir des
        /// lignes ; sans, l'objet les construit lui-même quand ses réglages sont posés (ou au premier Load).
        /// </summary>
        protected CMetier(bool Construire, List<PluginMetier> PluginMetiers = null)
        {
            if (Construire) ClassTables = NewClass(null, new ContexteCMetier(this, null));
            if (PluginMetiers != null)
                foreach (PluginMetier Plugin in PluginMetiers) Plugin.Initialise(this);
        }

        /// <summary>
        /// Construit les tables racines de l'objet (et, par leurs TRefTable, leurs filles).
        /// </summary>
        protected abstract TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier);

        /// <summary>
        /// Codes des erreurs de saisie ; la sauvegarde est refusée s'il y en a.
        /// </summary>
        public virtual List<int> ListCheckData(IParamsValues IParamsValues)
        {
            return new List<int>();
        }

        /// <summary>
        /// Texte d'un code d'erreur de ListCheckData (les objets donnent le leur, ce texte-ci pour les autres codes).
        /// </summary>
        public virtual string DescriptionError(int Error)
        {
            return LoadResources.LoadPack.StringFormat("Erreur de saisie n° {0}", Error);
        }

        public bool IsCreation()
        {
            return _Tables().Exists(t => t.IsCreation);
        }

        public bool IsModification()
        {
            return _Tables().Exists(t => t.IsModification || t._Supprimee);
        }

        /// <summary>
        /// Vrai si une valeur de l'objet a été changée (une ligne créée ne compte que si elle a reçu une valeur).
        /// </summary>
        public bool IsChanged()
        {
            return _Tables().Exists(t => t.IsModification);
        }

        /// <summary>
        /// Référence de l'objet : la clé de sa première table racine ("" tant qu'elle n'est pas écrite).
        /// </summary>
        public virtual string RetourRef()
        {
            TClassTable Racine = _Racines(ContexteMetier)[0];
            return Convert.ToString(Racine[Racine.Comportement.NomNo_Interne]);
        }

        public virtual RepPriorities GetRepPriorities()
        {
            return RepPriorities;
        }

        /// <summary>
        /// Suppression de l'enregistrement No_Interne de la première table racine : mis dans l'état de quarantaine
        /// donné, effacé avec TypeQuarantaine.PAS.
        /// </summary>
        public virtual Instruction InstructionDelete(string No_Interne, TypeQuarantaine Quarantaine)
        {
            string Table = _Racines(ContexteMetier)[0].Ref.Table;
            if (Quarantaine == TypeQuarantaine.PAS) return new InstructionDelete(Table, No_Interne);
            return new InstructionUpdate(Table, new Field("quarantaine", (int)Quarantaine), No_Interne);
        }

        private TClassTable[] _Racines(ContexteMetier Contexte)
        {
            if (ClassTables == null) ClassTables = NewClass(null, new ContexteCMetier(this, Contexte));
            return ClassTables;
        }

        private List<TClassTable> _Tables()
        {
            List<TClassTable> Toutes = new List<TClassTable>();
            Action<TClassTable> Ajouter = null;
            Ajouter = t =>
            {
                if (t is TClassTables) { foreach (TClassTable l in t) Ajouter(l); return; }
                Toutes.Add(t);
                foreach (TClassTable f in t.Filles) Ajouter(f);
            };
            foreach (TClassTable r in _Racines(ContexteMetier)) Ajouter(r);
            return Toutes;
        }

        /// <summary>
        /// Les tables que l'objet déclare, qu'elles aient des lignes ou non : une table à plusieurs lignes compte elle-même,
        /// et ses filles sont celles d'une de ses lignes (une ligne construite à part, hors de la table, quand elle n'en a pas).
        /// </summary>
        private List<TClassTable> _TablesDeclarees()
        {
            List<TClassTable> Toutes = new List<TClassTable>();
            Action<TClassTable> Ajouter = null;
            Ajouter = t =>
            {
                Toutes.Add(t);
                if (t is TClassTables)
                {
                    TClassTables Liste = (TClassTables)t;
                    Ajouter(Liste.Count > 0 ? Liste[0] : new TClassTable(Liste.Parent, Liste.Ref, Liste.ContexteCMetier, false));
                    return;
                }
                foreach (TClassTable f in t.Filles) Ajouter(f);
            };
            foreach (TClassTable r in _Racines(ContexteMetier)) Ajouter(r);
            return Toutes;
        }

        #region Chargement
        /// <summary>
        /// Charge l'objet : chaque table est lue avec la condition donnée pour elle (par nom ou alias) et, pour une fille,
        /// la clé qui la lie à sa ligne mère.
        /// </summary>
        public void Load(ContexteMetier Contexte, params ChampWhere[] Wheres)
        {
            ContexteMetier = Contexte;
            _Wheres = Wheres ?? new ChampWhere[0];
            ClassTables = NewClass(null, new ContexteCMetier(this, Contexte));
            if (IsControleWhere)
                foreach (ChampWhere W in _Wheres)
                    if (!_TablesDeclarees().Exists(t => string.Equals(W.Table, t.Comportement.Alias, StringComparison.OrdinalIgnoreCase) || string.Equals(W.Table, t.Ref.Table, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException(string.Format("La condition de chargement porte sur {0}, qui n'est pas une table de {1}", W.Table, GetType().Name));
            InfoTables Schema = Contexte.Pool.BaseSchema;
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                foreach (TClassTable Racine in ClassTables) _Charger(Reader, Racine, Schema, _Wheres, true);
            });
            // Raised only for a loaded object: a list, or a row read (LoadNDebit then returns null).
            if (EvApresLoad != null && Array.Exists(ClassTables, r => r is TClassTables || r.IsPrimaryKey)) EvApresLoad(this, new ContexteMetierForLoadEventArgs(Contexte));
        }

        private static InfoTable _Info(InfoTables Schema, string Table)
        {
            InfoTable Info = Schema.ReturnObject(Table);
            if (Info == null) throw new InvalidOperationException(string.Format("La table {0} n'existe pas dans la base", Table));
            return Info;
        }

        /// <summary>
        /// Vrai si la ligne mère porte la clé de la table fille (lien vers une fiche), faux si c'est la fille qui porte
        /// celle de sa mère.
        /// </summary>
        private static bool _MerePorteCle(InfoTables Schema, TClassTable Fille, TClassTable Mere)
        {
            return !string.Equals(Fille.Comportement.NomNo_Interne, Mere.Comportement.NomNo_Interne, StringComparison.OrdinalIgnoreCase)
                && _Info(Schema, Mere.Ref.Table).Champs.ReturnPos(Fille.Comportement.NomNo_Interne) != -1;
        }

        /// <summary>
        /// Lit la table T seule (et ses filles) avec la condition donnée pour elle, sans passer par le lien à sa mère ;
        /// une ligne trouvée que la mère désigne par sa clé lui donne cette clé.
        /// </summary>
        internal static void Lire(ContexteMetier Contexte, TClassTable T, ChampWhere[] Wheres)
        {
            InfoTables Schema = Contexte.Pool.BaseSchema;
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                _Charger(Reader, T, Schema, Wheres ?? new ChampWhere[0], false);
            });
            TClassTable Mere = T.Parent;
            if (Mere != null && !(T is TClassTables) && T.IsPrimaryKey && _MerePorteCle(Schema, T, Mere))
                Mere[T.Comportement.NomNo_Interne] = T[T.Comportement.NomNo_Interne];
        }

        private static void _Charger(SQLDirectReader Reader, TClassTable T, InfoTables Schema, ChampWhere[] Wheres, bool ParLien)
        {
            Reader.CancelCheck();
            InfoTable Info = _Info(Schema, T.Ref.Table);
            string Alias = T.Comportement.Alias;
            List<string> Where = new List<string>();
            IDbCommand Command = Reader.CreateCommand("");
            try
            {
                TClassTable Mere = T.Parent;
                if (Mere != null && ParLien)
                {
                    string Lien = _MerePorteCle(Schema, T, Mere) ? T.Comportement.NomNo_Interne : Mere.Comportement.NomNo_Interne;
                    if (Lien == Mere.Comportement.NomNo_Interne && Info.Champs.ReturnPos(Lien) == -1)
                        throw new InvalidOperationException(string.Format("Aucune clé ne lie {0} à {1}", T.Ref.Table, Mere.Ref.Table));
                    object Valeur = Mere[Lien];
                    if (Valeur == null) return;
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "lien";
                    P.Value = Valeur;
                    Command.Parameters.Add(P);
                    Where.Add(string.Format("{0}.{1} = @lien", Alias, Lien));
                }
                ChampWhere Cw = Array.Find(Wheres, w => string.Equals(w.Table, Alias, StringComparison.OrdinalIgnoreCase) || string.Equals(w.Table, T.Ref.Table, StringComparison.OrdinalIgnoreCase));
                if (Cw != null && !string.IsNullOrEmpty(Cw.Where)) Where.Add("(" + Cw.Where + ")");
                Command.CommandText = string.Format("SELECT {0}.* FROM {1} AS {0}{2}{3}{4}", Alias, T.Ref.Table, Cw != null && !string.IsNullOrEmpty(Cw.Jointure) ? " " + Cw.Jointure : "",
                    Where.Count > 0 ? " WHERE " + string.Join(" AND ", Where) : "", Cw != null && !string.IsNullOrEmpty(Cw.OrderBy) ? " ORDER BY " + Cw.OrderBy : "");
                List<Dictionary<string, object>> Lignes = new List<Dictionary<string, object>>();
                using (IDataReader R = Command.ExecuteReader())
                    while (R.Read())
                    {
                        Dictionary<string, object> Ligne = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < R.FieldCount; i++) Ligne[R.GetName(i)] = R.IsDBNull(i) ? null : R.GetValue(i);
                        Lignes.Add(Ligne);
                    }
                if (T is TClassTables)
                {
                    TClassTables Tables = (TClassTables)T;
                    Tables._Lignes.Clear();
                    foreach (Dictionary<string, object> Ligne in Lignes)
                    {
                        TClassTable L = Tables.NouvelleLigne();
                        L.Remplir(Ligne);
                        foreach (TClassTable F in L.Filles) _Charger(Reader, F, Schema, Wheres, true);
                    }
                }
                else if (Lignes.Count > 0)
                {
                    T.Remplir(Lignes[0]);
                    foreach (TClassTable F in T.Filles) _Charger(Reader, F, Schema, Wheres, true);
                }
            }
            finally
            {
                Reader.CloseCommand(Command);
            }
        }
        #endregion

        #region Sauvegarde
        /// <summary>
        /// Prépare la sauvegarde : les variables de l'objet sont reportées dans ses tables (EvMiseAjourVariable), puis
        /// EvAvantSauvegarde complète les lignes.
        /// </summary>
        public void OnAvantSauvegarde(ContexteMetier Contexte)
        {
            ContexteMetier = Contexte;
            if (EvMiseAjourVariable != null) EvMiseAjourVariable(this, new MetierEventArgs(Contexte));
            if (EvAvantSauvegarde != null) EvAvantSauvegarde(this, new ContexteMetierEventArgs(Contexte));
        }

        /// <summary>
        /// Envoie les changements au réplicateur et reprend les clés des lignes créées (les clés reçues sont passées à
        /// EvApresSauvegarde) ; Reload : relit ensuite l'objet par les clés de ses racines.
        /// </summary>
        public virtual void Sauvegarde(ContexteMetier Contexte, bool Reload = true)
        {
            ContexteMetier = Contexte;
            List<int> Erreurs = ListCheckData(Contexte.UserParam);
            if (Erreurs.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, Erreurs.ConvertAll(DescriptionError)));
            OnAvantSauvegarde(Contexte);

            NoReturns Retours;
            // Une transaction n'est ouverte que s'il y a quelque chose à écrire.
            bool Transaction = TransactionClient && (EvAvantSauvegardeBlock != null || EvApresSauvegardeAvantCommit != null || IsCreation() || IsModification());
            if (Transaction) Contexte.Transaction();
            try
            {
                Retours = _SauverBloc(Contexte);
                if (Transaction) Contexte.Commit();
            }
            catch
            {
                if (Transaction) Contexte.RollBack();
                throw;
            }
            if (Reload) _Relire(Contexte);
            if (EvApresSauvegarde != null) EvApresSauvegarde(this, new ContexteMetierNoReturnsEventArgs(Contexte, Retours));
        }

        /// <summary>
        /// Écrit les changements de l'objet (dans la transaction en cours s'il y en a une) : EvAvantSauvegardeBlock peut
        /// choisir les magasins destinataires ou écrire d'autres choses avant, EvApresSauvegardeAvantCommit après ; les
        /// lignes créées prennent leur clé.
        /// </summary>
        private NoReturns _SauverBloc(ContexteMetier Contexte)
        {
            NoReturns Retours = new NoReturns();
            ContexteMetierNoReturnsEnTransactionEventArgs E = new ContexteMetierNoReturnsEnTransactionEventArgs(Contexte, Retours, new ContexteDeSauvegarde(Contexte));
            if (EvAvantSauvegardeBlock != null) EvAvantSauvegardeBlock(this, E);
            if (SegmentationMagasin && E.ContexteDeSauvegarde.No_Magasins == null) E.ContexteDeSauvegarde.SetMagasin(Contexte.RepNoMagasin);
            Dictionary<TClassTable, Instruction> Ecrites;
            Instructions Liste = _Instructions(Contexte, out Ecrites);
            if (Liste.Count > 0) Retours.Add(_Envoyer(Contexte, Liste, E.ContexteDeSauvegarde.No_Magasins, RepPriorities, JobTypes, false));
            _Reprendre(Ecrites, Retours);
            if (EvApresSauvegardeAvantCommit != null) EvApresSauvegardeAvantCommit(this, E);
            return Retours;
        }

        /// <summary>
        /// Relit l'objet par les clés de ses racines (si toutes en ont une).
        /// </summary>
        private void _Relire(ContexteMetier Contexte)
        {
            List<ChampWhere> Cles = new List<ChampWhere>();
            foreach (TClassTable R in ClassTables)
                if (!(R is TClassTables) && R.IsPrimaryKey)
                    Cles.Add(new ChampWhere(R.Comportement.Alias, string.Format("{0}.{1} = {2}", R.Comportement.Alias, R.Comportement.NomNo_Interne, Convert.ToInt64(R[R.Comportement.NomNo_Interne]))));
            if (Cles.Count == ClassTables.Length) Load(Contexte, Cles.ToArray());
        }

        /// <summary>
        /// Instructions qui écrivent les changements de la table T (et de ses filles), hors de toute sauvegarde de son objet.
        /// </summary>
        internal static Instructions Instructions(TClassTable T, ContexteMetier Contexte)
        {
            Instructions Liste = new Instructions();
            _Ecrire(T, null, Liste, new Dictionary<Instruction, List<Instruction>>(), new Dictionary<TClassTable, Instruction>(), Contexte.Pool.BaseSchema);
            return Liste;
        }

        /// <summary>
        /// Instructions qui écrivent les changements de l'objet ; Ecrites : l'instruction de chaque ligne écrite.
        /// </summary>
        private Instructions _Instructions(ContexteMetier Contexte, out Dictionary<TClassTable, Instruction> Ecrites)
        {
            InfoTables Schema = Contexte.Pool.BaseSchema;
            Instructions Liste = new Instructions();
            Dictionary<Instruction, List<Instruction>> Conteneurs = new Dictionary<Instruction, List<Instruction>>();
            Ecrites = new Dictionary<TClassTable, Instruction>();
            foreach (TClassTable Racine in _Racines(Contexte)) _Ecrire(Racine, null, Liste, Conteneurs, Ecrites, Schema);
            return Liste;
        }

        /// <summary>
        /// Les lignes créées prennent les clés reçues ; plus rien n'est à écrire.
        /// </summary>
        private void _Reprendre(Dictionary<TClassTable, Instruction> Ecrites, NoReturns Retours)
        {
            foreach (KeyValuePair<TClassTable, Instruction> E in Ecrites)
            {
                string Cle = E.Value is InstructionInsert ? Retours.ReturnNo_Interne(E.Value) : "";
                long N;
                if (Cle != "") E.Key._Valeurs[E.Key.Comportement.NomNo_Interne] = long.TryParse(Cle, out N) ? (object)N : Cle;
                if (Cle != "") E.Key.MagicNumber.Cle = Cle;
            }
            foreach (TClassTable T in _Tables()) T._Modifiees.Clear();
        }

        /// <summary>
        /// Envoie Liste au réplicateur par lots de TailleBlockInstructions instructions (toutes d'un coup à 0) ; un lot
        /// n'est pas coupé entre une instruction et celles qui reçoivent sa clé (Liens).
        /// </summary>
        private NoReturns _Envoyer(ContexteMetier Contexte, List<Instruction> Liste, string[] No_Magasins, RepPriorities Priorite, JobTypes Type, bool Differee, int Taille = -1)
        {
            if (Taille < 0) Taille = TailleBlockInstructions;
            NoReturns Retours = new NoReturns();
            foreach (BlockInstructions.InformationBlock Bloc in new BlockInstructions(Liste, Taille))
                Retours.Add(Contexte.SendToReplicateur(Bloc.GetInstuctions(), Priorite, Type, No_Magasins, Differee));
            return Retours;
        }

        private static void _Ecrire(TClassTable T, TClassTable Mere, List<Instruction> Liste, Dictionary<Instruction, List<Instruction>> Conteneurs,
            Dictionary<TClassTable, Instruction> Ecrites, InfoTables Schema)
        {
            if (!(T is TClassTables)) { _EcrireLigne(T, Mere, false, Liste, Conteneurs, Ecrites, Schema); return; }
            bool Reecrire = T.Ref.TypeInsWrite == TypeInsWrite.Multiple && Mere != null && Mere.IsPrimaryKey
                && ((TClassTables)T)._Lignes.Exists(l => l.IsModification || l._Supprimee || l.IsCreation);
            if (Reecrire)
            {
                Instruction Effacer = new InstDeleteLien(T.Ref.Table, Mere[Mere.Comportement.NomNo_Interne], Mere.Comportement.NomNo_Interne);
                _Placer(Effacer, Mere, Liste, Conteneurs, Ecrites);
            }
            foreach (TClassTable Ligne in ((TClassTables)T)._Lignes)
                if (!(Reecrire && Ligne._Supprimee)) _EcrireLigne(Ligne, Mere, Reecrire, Liste, Conteneurs, Ecrites, Schema);
            if (Reecrire) ((TClassTables)T)._Lignes.RemoveAll(l => l._Supprimee);
        }

        /// <summary>
        /// Ajoute l'instruction sous celle de la ligne mère si elle en a une, sinon au lot.
        /// </summary>
        private static void _Placer(Instruction I, TClassTable Mere, List<Instruction> Liste, Dictionary<Instruction, List<Instruction>> Conteneurs, Dictionary<TClassTable, Instruction> Ecrites)
        {
            Instruction IM;
            List<Instruction> Dans = Mere != null && Ecrites.TryGetValue(Mere, out IM) ? IM.Instructions : Liste;
            Dans.Add(I);
            Conteneurs[I] = Dans;
        }

        private static void _EcrireLigne(TClassTable T, TClassTable Mere, bool Reinserer, List<Instruction> Liste, Dictionary<Instruction, List<Instruction>> Conteneurs,
            Dictionary<TClassTable, Instruction> Ecrites, InfoTables Schema)
        {
            InfoTable Info = _Info(Schema, T.Ref.Table);
            string Cle = T.Comportement.NomNo_Interne;
            Instruction I = null;
            if (T._Supprimee)
            {
                if (T.IsPrimaryKey)
                    I = Info.Champs.ReturnPos("quarantaine") != -1
                        ? (Instruction)new InstructionUpdate(T.Ref.Table, new[] { new Field("quarantaine", (int)TypeQuarantaine.Supprime) }, T[Cle])
                        : new InstructionDelete(T.Ref.Table, T[Cle]);
            }
            else
            {
                // Une fiche liée dont l'appelant a posé la clé (detvte -> vendeur) la donne à la ligne qui la désigne.
                foreach (TClassTable F in T.Filles)
                    if (!(F is TClassTables) && F._Modifiees.Contains(F.Comportement.NomNo_Interne) && F.IsPrimaryKey && _MerePorteCle(Schema, F, T))
                        T[F.Comportement.NomNo_Interne] = F[F.Comportement.NomNo_Interne];
                bool Creation = T.IsCreation || Reinserer;
                Fields Champs = new Fields();
                foreach (KeyValuePair<string, object> V in T._Valeurs)
                    if ((Creation || T._Modifiees.Contains(V.Key)) && !string.Equals(V.Key, Cle, StringComparison.OrdinalIgnoreCase)
                        && T.Comportement.Ecrite(V.Key, Creation) && Info.Champs.ReturnPos(V.Key) != -1)
                        Champs.Add(T._Pointeurs.ContainsKey(V.Key) ? T._Pointeurs[V.Key]() : new Field(V.Key, V.Value));
                // Une fiche liée que la mère désigne (ligvte -> carte) n'est créée que si elle a des valeurs : vide, la mère
                // ne la désigne pas (ticket sans carte).
                if (Creation && (Champs.Count > 0 || (T.Filles.Count > 0 && !(Mere != null && _MerePorteCle(Schema, T, Mere)))))
                    I = T.Ref.TypeInsWrite == TypeInsWrite.MAJ ? new InstInsToUpdate(T.Ref.Table, Champs, T._AutoCalculs.ToArray()) { MagicNumber = T.MagicNumber }
                        : new InstructionInsert(T.Ref.Table, Champs, T._AutoCalculs.ToArray()) { MagicNumber = T.MagicNumber };
                else if (!Creation && Champs.Count > 0) I = new InstructionUpdate(T.Ref.Table, Champs, T[Cle]);
            }
            if (I != null)
            {
                Ecrites[T] = I;
                if (Mere != null && _MerePorteCle(Schema, T, Mere))
                {
                    // La mère porte la clé de cette ligne : la ligne s'écrit avant elle et, créée, lui donne sa clé.
                    Instruction IM;
                    if (!Ecrites.TryGetValue(Mere, out IM) && I is InstructionInsert && Mere.IsPrimaryKey)
                    {
                        IM = new InstructionUpdate(Mere.Ref.Table, new[] { new Field(Cle, "") }, Mere[Mere.Comportement.NomNo_Interne]);
                        Liste.Add(IM);
                        Conteneurs[IM] = Liste;
                    }
                    List<Instruction> Dans = IM != null ? Conteneurs[IM] : Liste;
                    // Sous l'instruction d'une autre ligne, une insertion recevrait la clé de celle-ci : elle s'écrit en tête du lot.
                    if (Dans != Liste && I is InstructionInsert) Dans = Liste;
                    Dans.Insert(IM != null ? Math.Max(0, Dans.IndexOf(IM)) : Dans.Count, I);
                    Conteneurs[I] = Dans;
                    if (IM != null && I is InstructionInsert) I.Liens.Add(IM.IdInsttruction);
                }
                else
                {
                    if (Mere != null && I is InstructionInsert && Mere.IsPrimaryKey && Info.Champs.ReturnPos(Mere.Comportement.NomNo_Interne) != -1)
                        I.Completer(new Field(Mere.Comportement.NomNo_Interne, Mere[Mere.Comportement.NomNo_Interne]));
                    _Placer(I, Mere, Liste, Conteneurs, Ecrites);
                    Ecrites[T] = I;
                }
            }
            List<Instruction> Lot;
            if (I == null || !Conteneurs.TryGetValue(I, out Lot))
            {
                Instruction IM;
                Lot = Mere != null && Ecrites.TryGetValue(Mere, out IM) ? IM.Instructions : Liste;
            }
            T.OnConstructionInstructions(Lot);
            foreach (TClassTable F in T.Filles) _Ecrire(F, T, Liste, Conteneurs, Ecrites, Schema);
        }
        #endregion

        /// <summary>
        /// Fait de l'objet une copie à créer : ses lignes perdent leur clé, et celle de leur mère qu'elles portent (elles
        /// prendront la clé de la copie de leur mère), et toutes leurs valeurs seront écrites ; les lignes supprimées
        /// sont retirées. Une table fille dont la mère porte la clé (fiche liée) reste telle quelle.
        /// </summary>
        public virtual void CloneNew()
        {
            foreach (TClassTable Racine in _Racines(ContexteMetier)) _Cloner(Racine);
        }

        private static void _Cloner(TClassTable T)
        {
            if (T is TClassTables)
            {
                ((TClassTables)T)._Lignes.RemoveAll(l => l._Supprimee);
                foreach (TClassTable L in T) _Cloner(L);
                return;
            }
            if (T.Parent != null && T.Parent._Valeurs.ContainsKey(T.Comportement.NomNo_Interne)) return;
            T._Valeurs.Remove(T.Comportement.NomNo_Interne);
            if (T.Parent != null) T._Valeurs.Remove(T.Parent.Comportement.NomNo_Interne);
            T._Modifiees.Clear();
            foreach (string Colonne in T._Valeurs.Keys) T._Modifiees.Add(Colonne);
            T.MagicNumber = MagicNumber.CreateMagic();
            foreach (TClassTable F in T.Filles) _Cloner(F);
        }

        #region Sauvegarde par blocs dans une transaction
        /// <summary>
        /// Nombre d'instructions au plus par envoi au réplicateur (0 : tout en un envoi).
        /// </summary>
        public int TailleBlockInstructions = 0;

        /// <summary>
        /// Transaction du contexte ouverte par BeginTransation (EvCloture : levé à sa validation), null hors transaction.
        /// </summary>
        public ContexteTransaction InterContexteTransaction;
        private bool _RelireApresCommit;

        /// <summary>
        /// Ouvre (ou reprend) la transaction du contexte : BlockSauvegarde et SauvegardeParBlock y écrivent, Commit valide
        /// le tout, RollBack l'annule. Reload : l'objet est relu de la base après la validation.
        /// </summary>
        public CMetier BeginTransation(ContexteMetier Contexte, bool Reload)
        {
            ContexteMetier = Contexte;
            InterContexteTransaction = Contexte.Transaction();
            _RelireApresCommit = Reload;
            return this;
        }

        /// <summary>
        /// Écrit tout de suite les changements de l'objet (sans contrôles ni événements de sauvegarde) ; les lignes créées
        /// prennent leur clé, que les instructions suivantes reprennent par GetMagicField.
        /// </summary>
        public NoReturns BlockSauvegarde()
        {
            return _SauverBloc(ContexteMetier);
        }

        /// <summary>
        /// Envoie Liste au réplicateur par lots de Taille instructions, vers les magasins No_Magasins ; priorité et type de
        /// travail de l'objet s'ils ne sont pas donnés.
        /// </summary>
        public NoReturns SauvegardeParBlock(int Taille, Instructions Liste, string[] No_Magasins = null, RepPriorities? Priorite = null, JobTypes? Type = null, bool Differee = false)
        {
            return _Envoyer(ContexteMetier, Liste, No_Magasins, Priorite ?? RepPriorities, Type ?? JobTypes, Differee, Taille);
        }

        /// <summary>
        /// Valide la transaction ouverte par BeginTransation (au dernier Commit d'une transaction reprise).
        /// </summary>
        public NoReturns Commit()
        {
            NoReturns Retours = ContexteMetier.Commit();
            if (!ContexteMetier.IsTransaction)
            {
                InterContexteTransaction = null;
                if (_RelireApresCommit) _Relire(ContexteMetier);
            }
            return Retours;
        }

        /// <summary>
        /// Annule la transaction ouverte par BeginTransation (sans effet si elle est déjà close).
        /// </summary>
        public void RollBack()
        {
            if (InterContexteTransaction == null) return;
            InterContexteTransaction = null;
            if (ContexteMetier.IsTransaction) ContexteMetier.RollBack();
        }
        #endregion

        #region Suppressions en masse
        /// <summary>
        /// Vrai si la ligne No_Interne de Table existe, donc peut être supprimée.
        /// </summary>
        public static bool IsDeleteMasseSQL(ContexteMetier Contexte, string Table, long No_Interne)
        {
            bool Existe = false;
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                IDbCommand Command = Reader.CreateCommand(string.Format("SELECT 1 FROM {0} WHERE no_{0} = @no", Table));
                try
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "no";
                    P.Value = No_Interne;
                    Command.Parameters.Add(P);
                    using (IDataReader R = Command.ExecuteReader()) Existe = R.Read();
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
            return Existe;
        }

        /// <summary>
        /// Supprime la ligne No_Interne de Table.
        /// </summary>
        public static NoReturns DeleteMasseSQL(ContexteMetier Contexte, string Table, long No_Interne)
        {
            return Contexte.SendToReplicateur(new InstructionDelete(Table, No_Interne));
        }

        /// <summary>
        /// Supprime de Table les lignes que Sql sélectionne : par leurs clés (première colonne, par paquets de 2000), ou,
        /// Condition donnée, une à une par la condition formée des colonnes Colonnes de chaque ligne ({0}, {1}...).
        /// </summary>
        public static NoReturns DeleteMasseSQL(ContexteMetier Contexte, string Sql, string Table, string Condition = null, params string[] Colonnes)
        {
            Instructions Liste = new Instructions();
            List<string> Cles = new List<string>();
            Contexte.SQLReader(Sql, delegate(SQLReaderResult Resultat)
            {
                IDataReader R = Resultat.DataReader;
                if (Condition == null)
                {
                    Cles.Add(Convert.ToString(R.GetValue(0)));
                    if (Cles.Count < 2000) return;
                    Liste.Add(new InstructionDeleteMasse(Table, Cles));
                    Cles = new List<string>();
                    return;
                }
                Liste.Add(new InstructionDeleteWithCondition(Table, Condition, Array.ConvertAll(Colonnes, c => new Field(c, R.GetValue(R.GetOrdinal(c))))));
            });
            if (Cles.Count > 0) Liste.Add(new InstructionDeleteMasse(Table, Cles));
            return Liste.Count > 0 ? Contexte.SendToReplicateur(Liste) : new NoReturns();
        }
        #endregion
    }
}
