using System;
using System.Collections.Generic;
using System.Threading;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Une écriture d'un lot envoyé au réplicateur, sur une table. Ses instructions filles (Instructions)
    /// s'appliquent après elle ; une fille qui insère reçoit la clé de sa mère (no_&lt;table mère&gt;) si sa table
    /// a cette colonne et qu'elle ne la porte pas ou la laisse vide, une fille qui met à jour si elle la porte vide.
    /// Un champ nommé deux fois n'est écrit qu'une fois : le dernier donné l'emporte. Liens : instructions du lot qui recevront la clé insérée par celle-ci.
    /// Erreur faux : un échec (ou aucune ligne touchée) n'arrête pas le lot.
    /// </summary>
    public abstract class Instruction
    {
        private static long _DernierId;

        public readonly uint IdInsttruction = (uint)Interlocked.Increment(ref _DernierId);
        public MagicNumber MagicNumber = MagicNumber.CreateMagic();
        public readonly List<long> Liens = new List<long>();
        public Instructions Instructions = new Instructions();
        public Fields Fields = new Fields();
        public bool Erreur = true;
        protected string _Table;
        protected Instruction _Mere;
        private ContexteApplication _Contexte;

        protected Instruction(string Table, IEnumerable<Field> Fields)
        {
            _Table = Table == null ? null : Table.Trim();
            if (Fields != null)
                foreach (Field F in Fields)
                {
                    this.Fields.Remove(this.Fields.ReturnObject(F.Name));
                    this.Fields.Add(F);
                }
        }

        public string NomTable
        {
            get { return _Table; }
        }

        public string Table
        {
            get { return _Table; }
        }

        /// <summary>
        /// Colonne de la clé interne de la table : no_&lt;table&gt;.
        /// </summary>
        public string NoInterneColonne
        {
            get { return "no_" + _Table.ToLower(); }
        }

        /// <summary>
        /// Valeur donnée au champ nommé (null s'il n'est pas écrit).
        /// </summary>
        public object this[string Name]
        {
            get { Field F = Fields.ReturnObject(Name); return F == null ? null : F.Value; }
        }

        /// <summary>
        /// Champ valant la colonne nommée de la ligne écrite : la clé insérée (par MagicNumber) ou la valeur donnée.
        /// </summary>
        public MagicField GetMagicField(string Name)
        {
            return new MagicField(Name, Convert.ToString(this[Name]), string.Equals(Name, NoInterneColonne, StringComparison.OrdinalIgnoreCase) ? MagicNumber : null);
        }

        /// <summary>
        /// Clé interne (colonne Colonne de Table) désignée par Valeur : la clé reçue à l'insertion quand Valeur est
        /// le MagicNumber d'une ligne insérée dans le lot (Contexte, à défaut celui où l'instruction s'applique),
        /// sinon Valeur elle-même.
        /// </summary>
        public string _ReturnRNoInterne(string Colonne, string Valeur, string Table, ContexteApplication Contexte)
        {
            Contexte = Contexte ?? _Contexte;
            uint Magic;
            string Cle;
            if (Contexte != null && uint.TryParse(Valeur, out Magic) && Contexte.Magics.TryGetValue(Magic, out Cle)) return Cle;
            return Valeur;
        }

        /// <summary>
        /// Applique l'instruction (puis ses filles) dans le contexte.
        /// </summary>
        public void Appliquer(ContexteApplication Contexte, Instruction Parent)
        {
            _Mere = Parent;
            _Contexte = Contexte;
            if (Parent != null && (this is InstructionInsert || (this is InstructionUpdate && Fields.ReturnObject(Parent.NoInterneColonne) != null)) && Contexte.Cles.ContainsKey(Parent.IdInsttruction)
                && Contexte.AColonne(_Table, Parent.NoInterneColonne))
                Completer(new Field(Parent.NoInterneColonne, Contexte.Cles[Parent.IdInsttruction]));
            int Lignes = Ecrire(Contexte);
            if (Lignes == 0 && Erreur && ZeroEstErreur)
                throw new RepException(string.Format("{0} sur {1} : aucune ligne", GetType().Name, _Table));
            Contexte.Appliquer(Instructions, this);
        }

        /// <summary>
        /// Donne sa valeur à un champ de lien : ajouté s'il manque, rempli s'il est vide ("", "%nil%" ou null).
        /// </summary>
        public void Completer(Field Lien)
        {
            Field F = Fields.ReturnObject(Lien.Name);
            if (F == null) Fields.Add(Lien);
            else if (!(F is MagicField) && (F.Value == null || F.Value is DBNull || (F.Value is string && ((string)F.Value == "" || (string)F.Value == "%nil%")))) Fields[Fields.IndexOf(F)] = Lien;
        }

        /// <summary>
        /// Clé de la ligne écrite (null si elle n'est pas connue).
        /// </summary>
        public virtual object CleLigne(ContexteApplication Contexte)
        {
            return null;
        }

        /// <summary>
        /// Réécrit la ligne écrite par l'instruction (sa clé sur elle-même), pour qu'elle soit reprise comme modifiée.
        /// </summary>
        public void Toucher(ContexteApplication Contexte)
        {
            object Cle = CleLigne(Contexte);
            if (Cle == null) return;
            Contexte.Commande();
            Contexte.Execute(string.Format("UPDATE {0} SET {1} = {1} WHERE {1} = {2}", _Table, NoInterneColonne, Contexte.Parametre(Cle)));
        }

        /// <summary>
        /// Vrai si ne toucher aucune ligne est un échec.
        /// </summary>
        protected virtual bool ZeroEstErreur
        {
            get { return false; }
        }

        /// <summary>
        /// Écrit en base ; rend le nombre de lignes touchées.
        /// </summary>
        protected abstract int Ecrire(ContexteApplication Contexte);

        /// <summary>
        /// Remplace {0}, {1}... (entre apostrophes ou non) d'une condition par les valeurs des champs, en paramètres.
        /// </summary>
        protected static string Condition(ContexteApplication Contexte, string Format, IList<Field> Valeurs)
        {
            if (Valeurs == null) return Format;
            for (int i = 0; i < Valeurs.Count; i++)
            {
                if (Valeurs[i] == null) continue;
                string Param = Contexte.Parametre(Valeurs[i].GetValue(Contexte));
                Format = Format.Replace("'{" + i + "}'", Param).Replace("{" + i + "}", Param);
            }
            return Format;
        }

        public override string ToString()
        {
            return GetType().Name + " " + _Table;
        }
    }
}
