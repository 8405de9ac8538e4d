using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using RepGestionSQL;
using RepGestionBase.Replication;
using TemplateObjet;

namespace GestionBase.ClassWrite
{
    /// <summary>
    /// Champ exclu de la copie (Clone) : la copie partage la même référence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NonClone : Attribute
    {
    }

    /// <summary>
    /// Enregistrement lié à une table : la table est le nom de la classe sans sa première lettre, en minuscules ;
    /// les champs _I_ (clé, No_Interne), _C_ et _U_ sont ses colonnes. Un champ d'un type TClassWrite est une table
    /// jointe 1-1 lue dans le même SELECT, un champ TClassWrites une liste fille lue ensuite. "%nil%" vaut NULL.
    /// Les écritures sont rendues en instructions de réplication (InstructionWrite).
    /// </summary>
    public abstract class TClassWrite : ICloneable
    {
        #region Description des champs (par type)
        internal class Plan
        {
            public List<ChampTCW> Champs = new List<ChampTCW>();
            public List<FieldInfo> NonEcrits = new List<FieldInfo>();
            public List<FieldInfo> NonLus = new List<FieldInfo>();
            public List<FieldInfo> Jointures = new List<FieldInfo>();
            public List<FieldInfo> Listes = new List<FieldInfo>();
            public List<FieldInfo> Tous = new List<FieldInfo>();
        }

        private static readonly Dictionary<Type, Plan> _Plans = new Dictionary<Type, Plan>();

        internal static Plan PlanDe(Type Type)
        {
            lock (_Plans)
            {
                Plan P;
                if (_Plans.TryGetValue(Type, out P)) return P;
                P = new Plan();
                var Hierarchie = new List<Type>();
                for (Type t = Type; t != null && t != typeof(object); t = t.BaseType) Hierarchie.Insert(0, t);
                foreach (Type t in Hierarchie)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        P.Tous.Add(f);
                        bool NonLu = f.IsDefined(typeof(NonReaded), true), NonEcrit = f.IsDefined(typeof(NonWrited), true);
                        if (NonLu) P.NonLus.Add(f);
                        if (NonEcrit) P.NonEcrits.Add(f);
                        if (f.Name.StartsWith("_I_"))
                            P.Champs.Insert(0, new ChampTCW(f.Name.Substring(3).ToLower(), f));
                        else if (f.Name.StartsWith("_C_") || f.Name.StartsWith("_U_"))
                            P.Champs.Add(new ChampTCW(f.Name.Substring(3).ToLower(), f));
                        else if (typeof(TClassWrite).IsAssignableFrom(f.FieldType))
                            P.Jointures.Add(f);
                        else if (typeof(ITClassWrites).IsAssignableFrom(f.FieldType))
                            P.Listes.Add(f);
                    }
                _Plans[Type] = P;
                return P;
            }
        }
        #endregion

        #region Données
        [NonClone]
        protected internal List<ChampTCW> _ListChamps;
        /// <summary>
        /// Vrai dès qu'une valeur a réellement changé : l'enregistrement sera écrit.
        /// </summary>
        protected internal bool _Modifier = false;
        /// <summary>
        /// Colonnes calculées par le serveur à l'insertion (compteurs, codes barres...).
        /// </summary>
        protected internal AutoCalCul[] _AutoCalCul = new AutoCalCul[0];
        [NonClone]
        protected internal SQLDirectReader _Traitment;
        [NonClone]
        protected internal Instruction _Instruction;
        protected internal string _AliasTable = "";
        protected internal string _Where = "";
        protected internal bool _ReadOk = false;
        /// <summary>
        /// Type de jointure (LEFT, RIGHT, INNER...) quand cet enregistrement est joint à son parent.
        /// </summary>
        public string Jointure = "LEFT";
        /// <summary>
        /// Conditions ajoutées à la jointure (à la clause WHERE pour l'enregistrement lu en tête).
        /// </summary>
        public string AddOn = "";
        /// <summary>
        /// Numéro provisoire de l'enregistrement en mémoire.
        /// </summary>
        public MagicNumber Magic;
        #endregion

        protected TClassWrite()
        {
            _ListChamps = PlanDe(GetType()).Champs;
        }

        #region Propriétés
        public SQLDirectReader Traitment
        {
            get { return _Traitment; }
            set { _Traitment = value; }
        }

        /// <summary>
        /// Clé primaire ("" tant que l'enregistrement n'est pas en base).
        /// </summary>
        public string No_Interne
        {
            get { return _ListChamps.Count == 0 ? "" : Convert.ToString(_ListChamps[0].FieldInfo.GetValue(this)) ?? ""; }
        }

        /// <summary>
        /// Dernière instruction rendue par InstructionWrite (null si rien à écrire).
        /// </summary>
        public Instruction Instruction
        {
            get { return _Instruction; }
        }

        public virtual string AliasTable
        {
            get { return _AliasTable; }
            set { _AliasTable = value ?? ""; }
        }
        #endregion

        /// <summary>
        /// Donne sa valeur à un champ et marque l'enregistrement modifié si elle change réellement.
        /// </summary>
        protected void Change<T>(ref T Champ, T Valeur)
        {
            if (Equals(Champ, Valeur)) return;
            Champ = Valeur;
            _Modifier = true;
        }

        #region Table
        /// <summary>
        /// Nom de la table : nom de la classe sans sa première lettre, en minuscules.
        /// </summary>
        public virtual string GetNameTable()
        {
            return GetType().Name.Substring(1).ToLower();
        }

        public string GetAliasTable()
        {
            return AliasTable != "" ? AliasTable : GetNameTable();
        }

        public string GetTable()
        {
            return GetNameTable();
        }

        protected IDbConnection GetConnection()
        {
            return _Traitment == null ? null : _Traitment.SQLConnection;
        }

        internal string NomCle
        {
            get { return _ListChamps.Count == 0 ? null : _ListChamps[0].Name; }
        }

        internal bool AColonne(string Nom)
        {
            return _ListChamps.Exists(c => c.Name == Nom && !PlanDe(GetType()).NonLus.Contains(c.FieldInfo));
        }
        #endregion

        #region Lecture
        /// <summary>
        /// Lit l'enregistrement qui répond à Where (alias = nom des tables), avec ses jointures et ses listes filles.
        /// </summary>
        public void Read(string Where)
        {
            _Where = Where;
            ExecuteReader();
        }

        public bool ReadOk()
        {
            return _ReadOk;
        }

        public virtual void ExecuteReader()
        {
            _ReadOk = false;
            var Req = new Requete();
            Req.Ajouter(this, GetAliasTable());
            var ListSDs = new List<ITClassWrites>();
            var Lecture = new SQLDirectReader(GetConnection(), Req.Sql(GetNameTable(), GetAliasTable(), _Where, AddOn, 1));
            Lecture.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
            {
                if (Resultat.DataReader.Read()) Construction(Resultat.DataReader, Req.Index, ListSDs);
            };
            Lecture.Execute(_Traitment);
            Requete.LireListes(ListSDs, _Traitment);
        }

        /// <summary>
        /// Remplit l'enregistrement depuis la ligne courante, puis ses jointures ; ses listes filles sont ajoutées à
        /// ListSDs pour être lues une fois la lecture en cours terminée.
        /// </summary>
        public virtual void Construction(IDataReader Reader, HashTableClone ListeChampRequete, List<ITClassWrites> ListSDs)
        {
            AutoRemplisage(Reader, ListeChampRequete);
            if (!_ReadOk) return;
            Plan P = PlanDe(GetType());
            foreach (FieldInfo f in P.Jointures)
            {
                var J = f.GetValue(this) as TClassWrite;
                if (J != null && !P.NonLus.Contains(f)) J.Construction(Reader, ListeChampRequete, ListSDs);
            }
            foreach (FieldInfo f in P.Listes)
            {
                var L = f.GetValue(this) as TClassWrites;
                if (L == null || P.NonLus.Contains(f)) continue;
                if (L.Lier(this)) ListSDs.Add(L);
            }
        }

        /// <summary>
        /// Copie les colonnes de la ligne dans les champs (_C_, _I_, _U_) ; une clé NULL (jointure absente) laisse
        /// l'enregistrement tel quel et ReadOk faux.
        /// </summary>
        protected virtual void AutoRemplisage(IDataReader Reader, HashTableClone ListeChampRequete)
        {
            string Alias = GetAliasTable();
            object Pos = NomCle == null ? null : ListeChampRequete[Alias + "." + NomCle];
            if (Pos == null || Reader.IsDBNull((int)Pos))
            {
                _ReadOk = false;
                return;
            }
            foreach (ChampTCW Champ in _ListChamps)
            {
                object Position = ListeChampRequete[Alias + "." + Champ.Name];
                if (Position == null) continue;
                Champ.FieldInfo.SetValue(this, Valeur(Reader.GetValue((int)Position), Champ.FieldInfo.FieldType));
            }
            _ReadOk = true;
            _Modifier = false;
        }

        internal static object Valeur(object Lu, Type Type)
        {
            if (Type == typeof(string))
            {
                if (Lu == null || Lu is DBNull) return "%nil%";
                if (Lu is DateTime) return RepCommon.StringSQL.FormatSQLDateTime((DateTime)Lu);
                if (Lu is bool) return (bool)Lu ? "true" : "false";
                return Convert.ToString(Lu, CultureInfo.InvariantCulture);
            }
            if (Lu == null || Lu is DBNull) return Type.IsValueType ? Activator.CreateInstance(Type) : null;
            if (Type.IsEnum) return Enum.ToObject(Type, Convert.ToInt64(Lu));
            if (Type.IsInstanceOfType(Lu)) return Lu;
            if (Lu is TimeSpan && Type == typeof(DateTime)) return DateTime.MinValue + (TimeSpan)Lu;
            return Convert.ChangeType(Lu, Type, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Ecriture
        /// <summary>
        /// Prépare les valeurs avant l'écriture : une chaîne nulle vaut "".
        /// </summary>
        public void AutoClean()
        {
            foreach (ChampTCW Champ in _ListChamps)
                if (Champ.FieldInfo.FieldType == typeof(string) && Champ.FieldInfo.GetValue(this) == null)
                    Champ.FieldInfo.SetValue(this, "");
        }

        /// <summary>
        /// Vrai si l'enregistrement a des changements à écrire, ou s'il est nouveau (clé vide) : il sera inséré.
        /// </summary>
        public virtual bool IsCreateInstruction()
        {
            return _Modifier || No_Interne.Length == 0;
        }

        /// <summary>
        /// Marque l'enregistrement à écrire même si rien n'y a changé.
        /// </summary>
        public void ForceNew()
        {
            _Modifier = true;
        }

        /// <summary>
        /// Vrai si une valeur de l'enregistrement a changé.
        /// </summary>
        public bool IsGetModif()
        {
            return _Modifier;
        }

        /// <summary>
        /// Ajoute les colonnes à écrire (toutes sauf la clé et les [NonWrited]) ; "%nil%" part en NULL, une clé
        /// étrangère vide sans valeur.
        /// </summary>
        public virtual void AutoFields(Fields Fields)
        {
            Plan P = PlanDe(GetType());
            for (int i = 1; i < _ListChamps.Count; i++)
            {
                ChampTCW Champ = _ListChamps[i];
                if (P.NonEcrits.Contains(Champ.FieldInfo)) continue;
                object V = Champ.FieldInfo.GetValue(this);
                if ((V is string && (string)V == "%nil%") || (V is DateTime && (DateTime)V == DateTime.MinValue)) V = DBNull.Value;
                // Une clé étrangère laissée vide part sans valeur : la clé de l'instruction mère la remplit, sinon NULL.
                else if (V is string && (string)V == "" && Champ.Name.StartsWith("no_")) V = null;
                else if (V is string && Champ.Upper) V = ((string)V).ToUpper();
                else if (V is Enum) V = Convert.ToInt64(V);
                // Les marqueurs « sans sentence » (levée 13, mise 12) s'écrivent comme l'état qu'ils nomment : 0 ou 1.
                if (Champ.Name == "quarantaine" && V is int && (int)V == (int)RepCommon.TypeQuarantaine.UNQUARANTAINE_SANSSENTENCE) V = (int)RepCommon.TypeQuarantaine.Aucune;
                else if (Champ.Name == "quarantaine" && V is int && (int)V == (int)RepCommon.TypeQuarantaine.QUARANTAINE_SANSSENTENCE) V = (int)RepCommon.TypeQuarantaine.Quarantaine;
                Fields.Add(new Field(Champ.Name, V));
            }
        }

        /// <summary>
        /// Rend l'insertion (No_Interne vide) ou la mise à jour de l'enregistrement, ses listes filles en instructions
        /// filles ; pas de mise à jour si rien n'a changé (les listes filles sont alors rendues seules).
        /// </summary>
        public virtual Instructions InstructionWrite()
        {
            AutoClean();
            var Res = new Instructions();
            _Instruction = null;
            Instructions Cible = Res;
            if (IsCreateInstruction())
            {
                var Fields = new Fields();
                AutoFields(Fields);
                if (No_Interne.Length == 0) _Instruction = new InstructionInsert(GetNameTable(), Fields, _AutoCalCul);
                else _Instruction = new InstructionUpdate(GetNameTable(), Fields, No_Interne);
                Res.Add(_Instruction);
                Cible = _Instruction.Instructions;
            }
            OnInstructionsRenderer(Cible);
            InsertList(Cible);
            return Res;
        }

        /// <summary>
        /// Appelé quand les instructions sont rendues : les abonnés peuvent en ajouter.
        /// </summary>
        public event Action<TClassWrite, Instructions> EvInstructionsRenderer;

        protected internal void OnInstructionsRenderer(Instructions Instructions)
        {
            if (EvInstructionsRenderer != null) EvInstructionsRenderer(this, Instructions);
        }

        /// <summary>
        /// Ajoute les instructions des listes filles (champs TClassWrites non [NonWrited]) : sous l'instruction de
        /// l'enregistrement, qui leur donne sa clé, ou à la suite quand il n'a rien à écrire.
        /// </summary>
        /// <summary>
        /// Vrai si une liste fille écrite a quelque chose à écrire (un enregistrement modifié plus bas).
        /// </summary>
        internal bool ListesAEcrire()
        {
            Plan P = PlanDe(GetType());
            foreach (FieldInfo f in P.Listes)
            {
                var L = f.GetValue(this) as TClassWrites;
                if (L != null && !P.NonEcrits.Contains(f) && L.IsCreateInstruction()) return true;
            }
            return false;
        }

        protected internal void InsertList(Instructions Instructions)
        {
            Plan P = PlanDe(GetType());
            foreach (FieldInfo f in P.Listes)
            {
                var L = f.GetValue(this) as TClassWrites;
                if (L != null && !P.NonEcrits.Contains(f)) Instructions.Add(L.InstructionWrite());
            }
        }
        #endregion

        #region Copie
        /// <summary>
        /// Copie profonde : enregistrements joints et listes filles copiés, champs [NonClone] partagés.
        /// </summary>
        public virtual object Clone()
        {
            return Copie(this, new Dictionary<object, object>());
        }

        internal static object Copie(object Source, Dictionary<object, object> Faits)
        {
            if (Source == null) return null;
            object Copie_;
            if (Faits.TryGetValue(Source, out Copie_)) return Copie_;
            if (!(Source is TClassWrite) && !(Source is TClassWrites)) return Source;
            Copie_ = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Source, null);
            Faits[Source] = Copie_;
            Plan P = PlanDe(Source.GetType());
            foreach (FieldInfo f in P.Tous)
            {
                if (f.FieldType.IsValueType || f.FieldType == typeof(string) || f.IsDefined(typeof(NonClone), true)) continue;
                object V = f.GetValue(Source);
                if (V is TClassWrite || V is TClassWrites) f.SetValue(Copie_, Copie(V, Faits));
                else if (V is IList && !(V is Array) && V.GetType().IsGenericType && typeof(TClassWrite).IsAssignableFrom(V.GetType().GetGenericArguments()[0]))
                {
                    var L = (IList)Activator.CreateInstance(V.GetType());
                    foreach (object o in (IList)V) L.Add(Copie(o, Faits));
                    f.SetValue(Copie_, L);
                }
            }
            return Copie_;
        }
        #endregion

        #region Requête
        /// <summary>
        /// SELECT d'un enregistrement et de ses jointures : colonnes "alias.colonne" et leur position (Index).
        /// </summary>
        internal class Requete
        {
            public readonly HashTableClone Index = new HashTableClone();
            private readonly List<string> _Colonnes = new List<string>();
            private readonly HashSet<string> _Alias = new HashSet<string>();
            private readonly StringBuilder _From = new StringBuilder();

            /// <summary>
            /// Ajoute les colonnes de R et ses jointures ; JointureMere : la jointure qui joint R (null en tête). Sous une
            /// jointure LEFT, une jointure RIGHT ou INNER perdrait les lignes qui n'ont pas R : elle se fait en LEFT.
            /// </summary>
            public void Ajouter(TClassWrite R, string Alias, string JointureMere = null)
            {
                _Alias.Add(Alias.ToLower());
                Plan P = PlanDe(R.GetType());
                foreach (ChampTCW Champ in R._ListChamps)
                {
                    if (P.NonLus.Contains(Champ.FieldInfo)) continue;
                    Index[Alias + "." + Champ.Name] = _Colonnes.Count;
                    _Colonnes.Add(Alias + "." + Champ.Name);
                }
                foreach (FieldInfo f in P.Jointures)
                {
                    var J = f.GetValue(R) as TClassWrite;
                    if (J == null || P.NonLus.Contains(f) || J.NomCle == null) continue;
                    string Cle = J.NomCle, Condition = null;
                    string JAlias = J.GetAliasTable();
                    if (_Alias.Contains(JAlias.ToLower()))
                    {
                        JAlias = JAlias + _Alias.Count;
                        J.AliasTable = JAlias;
                    }
                    if (R.AColonne(Cle)) Condition = JAlias + "." + Cle + " = " + Alias + "." + Cle;
                    else if (R.NomCle != null && J.AColonne(R.NomCle)) Condition = JAlias + "." + R.NomCle + " = " + Alias + "." + R.NomCle;
                    if (!string.IsNullOrEmpty(J.AddOn)) Condition = (Condition == null ? "" : Condition + " AND ") + "(" + J.AddOn + ")";
                    if (Condition == null) continue;
                    string Jointure = JointureMere != null && JointureMere.Trim().StartsWith("LEFT", StringComparison.OrdinalIgnoreCase) ? "LEFT" : J.Jointure;
                    _From.AppendFormat(" {0} JOIN {1} AS {2} ON ({3})", Jointure, J.GetNameTable(), JAlias, Condition);
                    Ajouter(J, JAlias, Jointure);
                }
            }

            public string Sql(string Table, string Alias, string Where, string AddOn, int Limite, string Ordre = null)
            {
                var S = new StringBuilder("SELECT ").Append(string.Join(", ", _Colonnes)).Append(" FROM ").Append(Table).Append(" AS ").Append(Alias).Append(_From);
                var Conditions = new List<string>();
                if (!string.IsNullOrEmpty(Where)) Conditions.Add("(" + Where + ")");
                if (!string.IsNullOrEmpty(AddOn)) Conditions.Add("(" + AddOn + ")");
                if (Conditions.Count > 0) S.Append(" WHERE ").Append(string.Join(" AND ", Conditions));
                if (!string.IsNullOrEmpty(Ordre)) S.Append(" ORDER BY ").Append(Alias).Append(".").Append(Ordre);
                if (Limite > 0) S.Append(" LIMIT ").Append(Limite);
                return S.ToString();
            }

            /// <summary>
            /// Lit les listes filles trouvées pendant une lecture (et, de proche en proche, les leurs).
            /// </summary>
            public static void LireListes(List<ITClassWrites> ListSDs, SQLDirectReader Traitment)
            {
                foreach (ITClassWrites L in ListSDs)
                {
                    var Liste = (TClassWrites)L;
                    Liste.Traitment = Traitment;
                    Liste.LireLien();
                }
            }
        }
        #endregion
    }
}
