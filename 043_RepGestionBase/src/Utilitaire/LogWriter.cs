using System;
using System.Data;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Journal applicatif d'un traitement : un en-tête (logapplicatif : libellé, type, date, niveau d'erreur,
    /// magasin) et ses lignes (lignelogapplicatif), écrits par le réplicateur avec InstructionsWrite.
    /// NiveauErreur est la ligne la plus grave ajoutée.
    /// </summary>
    public class LogWriter
    {
        public const string TableEntete = "logapplicatif";
        public const string TableLignes = "lignelogapplicatif";

        public string Libelle;
        public TypeLogApplicatif TypeLogApplicatif;
        public DateTime DateTime = DateTime.Now;
        public string No_LogApplicatif = "";
        public Typeligne NiveauErreur = Typeligne.Information;
        public LigneWriters LigneWriters = new LigneWriters();
        private readonly InfoTables _Schema;

        public LogWriter(string Libelle, TypeLogApplicatif TypeLogApplicatif, InfoTables Schema)
        {
            this.TypeLogApplicatif = TypeLogApplicatif;
            _Schema = Schema;
            this.Libelle = _ALaTaille(TableEntete, "libelle", Libelle);
        }

        private string _ALaTaille(string Table, string Champ, string Texte)
        {
            InfoTable T = _Schema == null ? null : _Schema.ReturnObject(Table);
            DescriptionChamp C = T == null ? null : T.Champs.ReturnObject(Champ);
            if (Texte == null || C == null || C.Taille <= 0 || Texte.Length <= C.Taille) return Texte;
            return Texte.Substring(0, C.Taille);
        }

        public void Add(string Donnees)
        {
            Add(new LigneWriter(Donnees, Typeligne.Information));
        }

        public void Add(string Donnees, Typeligne Typeligne)
        {
            Add(new LigneWriter(Donnees, Typeligne));
        }

        public void Add(LigneWriter Ligne)
        {
            LigneWriters.Add(Ligne);
            if (Ligne.Typeligne > NiveauErreur) NiveauErreur = Ligne.Typeligne;
        }

        /// <summary>
        /// Instructions écrivant le journal : l'en-tête (créé s'il n'a pas encore de numéro, sinon son niveau mis à
        /// jour) et les lignes ajoutées.
        /// </summary>
        public Instructions InstructionsWrite()
        {
            return InstructionsWrite(null);
        }

        public Instructions InstructionsWrite(string No_Magasin)
        {
            Instruction Entete;
            if (string.IsNullOrEmpty(No_LogApplicatif))
            {
                Fields Champs = new Fields { new Field("libelle", Libelle), new Field("type", (int)TypeLogApplicatif), new Field("date", DateTime), new Field("niveau", (int)NiveauErreur) };
                if (!string.IsNullOrEmpty(No_Magasin)) Champs.Add(new Field("no_magasin", No_Magasin));
                Entete = new InstructionInsert(TableEntete, Champs);
            }
            else
                Entete = new InstructionUpdate(TableEntete, new[] { new Field("niveau", (int)NiveauErreur) }, No_LogApplicatif);
            foreach (LigneWriter Ligne in LigneWriters)
                Entete.Instructions.Add(_InsertLigne(Ligne, No_LogApplicatif));
            return new Instructions { Entete };
        }

        private static InstructionInsert _InsertLigne(LigneWriter Ligne, string No_LogApplicatif)
        {
            Fields Champs = new Fields { new Field("typeligne", (int)Ligne.Typeligne), new Field("datetime", Ligne.DateTime), new Field("refsolution", Ligne.RefSolution),
                new Field("typemessage", (int)Ligne.TypeMessage), new Field("message", Ligne.Donnees) };
            if (!string.IsNullOrEmpty(No_LogApplicatif)) Champs.Add(new Field("no_logapplicatif", No_LogApplicatif));
            return new InstructionInsert(TableLignes, Champs);
        }

        /// <summary>Niveau d'erreur du journal, tel que l'en-tête le range dans sa colonne flag</summary>
        public int Flag
        {
            get { return (int)NiveauErreur; }
        }

        /// <summary>
        /// Ajoute à Liste l'insertion des lignes ajoutées depuis le dernier envoi dans le journal No_LogApplicatif
        /// déjà écrit, puis les retire (une ligne n'est insérée qu'une fois).
        /// </summary>
        public void InsertLigne(Instructions Liste, string No_LogApplicatif)
        {
            foreach (LigneWriter Ligne in LigneWriters)
                Liste.Add(_InsertLigne(Ligne, No_LogApplicatif));
            LigneWriters.Clear();
        }

        /// <summary>
        /// Le journal en HTML : un tableau des lignes (date, nature, message), précédé du titre et du niveau du
        /// journal quand Complet.
        /// </summary>
        public string GenerationHtml(TemplateObjet.ParamsControl.IParamsValues UserParam, bool Complet)
        {
            System.Text.StringBuilder Html = new System.Text.StringBuilder();
            if (Complet)
                Html.AppendFormat("<h1>{0}</h1>\n<p>{1:G} - {2}</p>\n", System.Net.WebUtility.HtmlEncode(Libelle ?? ""), DateTime, NiveauErreur);
            Html.AppendLine("<table>");
            foreach (LigneWriter Ligne in LigneWriters)
                Html.AppendFormat("<tr class=\"{1}\"><td>{0:G}</td><td>{1}</td><td>{2}</td></tr>\n", Ligne.DateTime, Ligne.Typeligne, Ligne.ToStringForHtml(UserParam));
            Html.AppendLine("</table>");
            return Html.ToString();
        }

        /// <summary>
        /// Relit un journal écrit (en-tête et lignes) sur la connexion.
        /// </summary>
        public static LogWriter Read(ProgressTraitment Traitment, IDbConnection SqlConnection, InfoTables Schema, string No_LogApplicatif)
        {
            LogWriter Log = null;
            SQLDirectReader Lecture = new SQLDirectReader(SqlConnection);
            Lecture.RawTraitement += r => Log = ReadComplete(r, Schema, No_LogApplicatif);
            Lecture.Execute(Traitment);
            return Log;
        }

        private static IDbCommand _Commande(SQLDirectReader Reader, string Sql, string No_LogApplicatif)
        {
            IDbCommand Command = Reader.CreateCommand(Sql);
            IDbDataParameter Param = Command.CreateParameter();
            Param.ParameterName = "no";
            Param.Value = Convert.ToInt64(No_LogApplicatif);
            Command.Parameters.Add(Param);
            return Command;
        }

        /// <summary>
        /// Relit un journal écrit, sur la connexion d'une lecture en cours ; null s'il n'existe pas.
        /// </summary>
        public static LogWriter ReadComplete(SQLDirectReader Reader, InfoTables Schema, string No_LogApplicatif)
        {
            LogWriter Log = null;
            IDbCommand Command = _Commande(Reader, "SELECT libelle, type, date, niveau FROM " + TableEntete + " WHERE no_logapplicatif = @no", No_LogApplicatif);
            try
            {
                using (IDataReader R = Command.ExecuteReader())
                    if (R.Read())
                        Log = new LogWriter(R.GetString(0), (TypeLogApplicatif)R.GetInt32(1), Schema) { DateTime = R.GetDateTime(2), NiveauErreur = (Typeligne)R.GetInt32(3), No_LogApplicatif = No_LogApplicatif };
            }
            finally
            {
                Reader.CloseCommand(Command);
            }
            if (Log == null) return null;
            Command = _Commande(Reader, "SELECT message, typeligne, datetime, refsolution, typemessage FROM " + TableLignes + " WHERE no_logapplicatif = @no ORDER BY no_lignelogapplicatif", No_LogApplicatif);
            try
            {
                using (IDataReader R = Command.ExecuteReader())
                    while (R.Read())
                        Log.LigneWriters.Add(new LigneWriter(R.GetString(0), (Typeligne)R.GetInt32(1), R.GetDateTime(2), R.GetInt64(3), (TypeMessage)R.GetInt32(4)));
            }
            finally
            {
                Reader.CloseCommand(Command);
            }
            return Log;
        }
    }
}
