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
    public abstract class CMetier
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

        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresLoad;
        public event EventHandler<MetierEventArgs> EvMiseAjourVariable;
        public event EventHandler<ContexteMetierForLoadEventArgs> EvAvantSauvegarde;
        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresSauvegarde;

        protected CMetier(List<PluginMetier> PluginMetiers = null)
        {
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
        /// Texte d'un code d'erreur de ListCheckData (les objets donnent le leur, sinon le code seul).
        /// </summary>
        public virtual string DescriptionError(int Error)
        {
            return LoadResources.LoadPack.StringFormat("Erreur de saisie {0}", Error);
        }

        /// <summary>
        /// Fait de l'objet chargé une copie à créer : chaque ligne (sauf les tables liées en lecture seule) perd sa clé et
        /// toutes ses valeurs seront écrites à la sauvegarde, sous un nouveau numéro magique.
        /// </summary>
        public virtual void CloneNew()
        {
            foreach (TClassTable T in _Tables())
            {
                if (T.Ref.TypeRW == TypeRW.Read) continue;
                T._Valeurs.Remove(T.Comportement.NomNo_Interne);
                T._Modifiees.Clear();
                foreach (string Colonne in T._Valeurs.Keys) T._Modifiees.Add(Colonne);
                T.MagicNumber = MagicNumber.CreateMagic();
            }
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
            InfoTables Schema = Contexte.Pool.BaseSchema;
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                foreach (TClassTable Racine in ClassTables) _Charger(Reader, Racine, Schema);
            });
            if (EvApresLoad != null) EvApresLoad(this, new ContexteMetierForLoadEventArgs(Contexte));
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

        private void _Charger(SQLDirectReader Reader, TClassTable T, InfoTables Schema)
        {
            Reader.CancelCheck();
            InfoTable Info = _Info(Schema, T.Ref.Table);
            string Alias = T.Comportement.Alias;
            List<string> Where = new List<string>();
            IDbCommand Command = Reader.CreateCommand("");
            try
            {
                TClassTable Mere = T.Parent;
                if (Mere != null)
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
                ChampWhere Cw = Array.Find(_Wheres, w => string.Equals(w.Table, Alias, StringComparison.OrdinalIgnoreCase) || string.Equals(w.Table, T.Ref.Table, StringComparison.OrdinalIgnoreCase));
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
                        foreach (TClassTable F in L.Filles) _Charger(Reader, F, Schema);
                    }
                }
                else if (Lignes.Count > 0)
                {
                    T.Remplir(Lignes[0]);
                    foreach (TClassTable F in T.Filles) _Charger(Reader, F, Schema);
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
        /// Réponse du réplicateur à la dernière sauvegarde.
        /// </summary>
        public NoReturns Retours = new NoReturns();

        public NoReturns Sauvegarde()
        {
            Sauvegarde(ContexteMetier);
            return Retours;
        }

        /// <summary>
        /// Envoie les changements au réplicateur et reprend les clés des lignes créées ; Reload : relit ensuite l'objet par
        /// les clés de ses racines.
        /// </summary>
        public virtual void Sauvegarde(ContexteMetier Contexte, bool Reload = true)
        {
            ContexteMetier = Contexte;
            List<int> Erreurs = ListCheckData(Contexte.UserParam);
            if (Erreurs.Count > 0) throw new InvalidOperationException("Saisie refusée, erreurs " + string.Join(", ", Erreurs));
            if (EvMiseAjourVariable != null) EvMiseAjourVariable(this, new MetierEventArgs(Contexte));
            if (EvAvantSauvegarde != null) EvAvantSauvegarde(this, new ContexteMetierForLoadEventArgs(Contexte));

            InfoTables Schema = Contexte.Pool.BaseSchema;
            Instructions Liste = new Instructions();
            Dictionary<Instruction, List<Instruction>> Conteneurs = new Dictionary<Instruction, List<Instruction>>();
            Dictionary<TClassTable, Instruction> Ecrites = new Dictionary<TClassTable, Instruction>();
            foreach (TClassTable Racine in _Racines(Contexte)) _Ecrire(Racine, null, Liste, Conteneurs, Ecrites, Schema);

            Retours = new NoReturns();
            if (Liste.Count > 0)
            {
                if (TransactionClient) Contexte.Transaction();
                try
                {
                    Retours = Contexte.SendToReplicateur(Liste, RepPriorities, JobTypes);
                    if (TransactionClient) Contexte.Commit();
                }
                catch
                {
                    if (TransactionClient) Contexte.RollBack();
                    throw;
                }
            }
            foreach (KeyValuePair<TClassTable, Instruction> E in Ecrites)
            {
                string Cle = E.Value is InstructionInsert ? Retours.ReturnNo_Interne(E.Value) : "";
                long N;
                if (Cle != "") E.Key._Valeurs[E.Key.Comportement.NomNo_Interne] = long.TryParse(Cle, out N) ? (object)N : Cle;
            }
            foreach (TClassTable T in _Tables()) T._Modifiees.Clear();
            if (Reload)
            {
                List<ChampWhere> Cles = new List<ChampWhere>();
                foreach (TClassTable R in ClassTables)
                    if (!(R is TClassTables) && R.IsPrimaryKey)
                        Cles.Add(new ChampWhere(R.Comportement.Alias, string.Format("{0}.{1} = {2}", R.Comportement.Alias, R.Comportement.NomNo_Interne, Convert.ToInt64(R[R.Comportement.NomNo_Interne]))));
                if (Cles.Count == ClassTables.Length) Load(Contexte, Cles.ToArray());
            }
            if (EvApresSauvegarde != null) EvApresSauvegarde(this, new ContexteMetierForLoadEventArgs(Contexte, Retours));
        }

        private void _Ecrire(TClassTable T, TClassTable Mere, List<Instruction> Liste, Dictionary<Instruction, List<Instruction>> Conteneurs,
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

        private void _EcrireLigne(TClassTable T, TClassTable Mere, bool Reinserer, List<Instruction> Liste, Dictionary<Instruction, List<Instruction>> Conteneurs,
            Dictionary<TClassTable, Instruction> Ecrites, InfoTables Schema)
        {
            InfoTable Info = _Info(Schema, T.Ref.Table);
            string Cle = T.Comportement.NomNo_Interne;
            Instruction I = null;
            if (T._Supprimee)
            {
                if (T.IsPrimaryKey)
                    I = Info.Champs.ReturnPos("quarantaine") != -1
                        ? (Instruction)new InstructionUpdate(T.Ref.Table, new[] { new Field("quarantaine", (int)1) }, T[Cle])
                        : new InstructionDelete(T.Ref.Table, T[Cle]);
            }
            else
            {
                bool Creation = T.IsCreation || Reinserer;
                Fields Champs = new Fields();
                foreach (KeyValuePair<string, object> V in T._Valeurs)
                    if ((Creation || T._Modifiees.Contains(V.Key)) && !string.Equals(V.Key, Cle, StringComparison.OrdinalIgnoreCase)
                        && (Creation ? T.Comportement.EcriteALaCreation(V.Key) : T.Comportement.Ecrite(V.Key)) && Info.Champs.ReturnPos(V.Key) != -1)
                        Champs.Add(new Field(V.Key, V.Value));
                if (Creation && (Champs.Count > 0 || T.Filles.Count > 0 || T.AutoCalCuls.Count > 0)) I = new InstructionInsert(T.Ref.Table, Champs, T.AutoCalCuls.ToArray()) { MagicNumber = T.MagicNumber };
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
                    Dans.Insert(IM != null ? Dans.IndexOf(IM) : Dans.Count, I);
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
            foreach (TClassTable F in T.Filles) _Ecrire(F, T, Liste, Conteneurs, Ecrites, Schema);
        }
        #endregion
    }
}
