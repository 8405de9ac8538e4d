using System;
using System.Collections.Generic;
using IOLicence;
using logger;

namespace RepMetier.MsgLog
{
    /// <summary>
    /// Message d'audit d'un usage de droit (CSTRights) par un utilisateur : une ligne de colonnes (date, utilisateur,
    /// profil, droit, puis celles des classes dérivées) écrite dans le journal par InsertLog.
    /// </summary>
    public class UMsgLogCSTRights
    {
        /// <summary>
        /// Colonnes de la ligne : Append("") ouvre une colonne, les autres Append ajoutent à la colonne en cours.
        /// </summary>
        public class LigneLog
        {
            private readonly List<string> _Colonnes = new List<string>();

            public LigneLog Append(object Valeur)
            {
                string Texte = Convert.ToString(Valeur);
                if (Valeur is string && Texte == "" || _Colonnes.Count == 0) _Colonnes.Add(Texte);
                else _Colonnes[_Colonnes.Count - 1] += Texte;
                return this;
            }

            public void Clear()
            {
                _Colonnes.Clear();
            }

            public override string ToString()
            {
                return string.Join(" | ", _Colonnes);
            }
        }

        public readonly ULog Logs;
        public string Username;
        public CSTRights Droit;
        public string No_Profil;
        protected readonly LigneLog _Log = new LigneLog();

        public UMsgLogCSTRights(ULog Logs)
        {
            this.Logs = Logs;
        }

        public UMsgLogCSTRights(ULog Logs, string Username, CSTRights Droit, string No_Profil)
            : this(Logs)
        {
            this.Username = Username;
            this.Droit = Droit;
            this.No_Profil = No_Profil;
        }

        /// <summary>
        /// Remplit la ligne (les classes dérivées ajoutent leurs colonnes après celles-ci).
        /// </summary>
        protected virtual void GenerationString()
        {
            _Log.Clear();
            _Log.Append(DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss"));
            _Log.Append("");
            if (!string.IsNullOrEmpty(Username)) _Log.Append(Username);
            _Log.Append("");
            if (!string.IsNullOrEmpty(No_Profil)) _Log.Append(No_Profil);
            _Log.Append("");
            _Log.Append(Droit);
        }

        public override string ToString()
        {
            GenerationString();
            return _Log.ToString();
        }

        /// <summary>
        /// Écrit la ligne dans le journal, au niveau audit.
        /// </summary>
        public void InsertLog()
        {
            (Logs ?? ULog.AppLog).Write(ULog.Niveau.Audit, ToString());
        }
    }
}
