using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace logger
{
    /// <summary>
    /// Journal d'application. Chaque ligne est gardée en mémoire (Entries) et ajoutée au fichier
    /// du journal racine (Repertoire/NomFichier), d'où ReadJournal la relit. Une opération
    /// (CreateLogOperation) a son propre identifiant CtxID et partage le CtxLogId du processus ;
    /// avec Propagate, ses lignes sont aussi comptées dans le journal parent. Chaque ligne écrite est
    /// aussi remise à LigneEcrite (recopie des journaux d'un poste vers le service, LogsReplicator).
    /// </summary>
    public class ULog
    {
        public enum Niveau { Debug, Info, Audit, Warning, Error }

        public class Entry
        {
            public DateTime Date;
            public Niveau Niveau;
            public string CtxID;
            public string CtxLogId;
            public string Message;

            public override string ToString()
            {
                return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}", Date, Niveau, CtxID, CtxLogId, Message.Replace("\r", "").Replace("\n", " | "));
            }
        }

        /// <summary>Dossier des fichiers de journaux.</summary>
        public static string Repertoire = Path.Combine(Path.GetTempPath(), "Magasin", "logs");

        private static readonly object _FileLock = new object();

        /// <summary>Levé après l'écriture de chaque ligne, dans tout journal.</summary>
        public static event Action<ULog, Entry> LigneEcrite;
        private static ULog _AppLog;
        [ThreadStatic] private static ULog _ThreadLog;

        public static ULog AppLog
        {
            get { lock (_FileLock) return _AppLog ?? (_AppLog = new ULog("application", null)); }
        }

        /// <summary>Journal du fil courant : une opération de AppLog propre à chaque fil.</summary>
        public static ULog ThreadLog
        {
            get
            {
                if (_ThreadLog == null)
                {
                    _ThreadLog = AppLog.CreateLogOperation("Thread " + Thread.CurrentThread.ManagedThreadId);
                    _ThreadLog.Propagate = true;
                }
                return _ThreadLog;
            }
            set { _ThreadLog = value; }
        }

        private readonly ULog _Parent;
        private readonly List<Entry> _Entries = new List<Entry>();
        private readonly Stack<string> _Steps = new Stack<string>();
        private ULog _LogSystem;
        private int _NbErrors, _NbWarnings;

        public readonly string Name;
        public readonly string NomFichier;
        /// <summary>Identifiant de ce journal.</summary>
        public readonly string CtxID;
        /// <summary>Identifiant du processus (partagé par toutes les opérations d'une même racine).</summary>
        public readonly string CtxLogId;
        /// <summary>Les erreurs et avertissements de l'opération comptent aussi pour le parent.</summary>
        public bool Propagate;

        public ULog(string Name) : this(Name, null) { }

        protected ULog(string Name, ULog Parent)
        {
            this.Name = Name;
            _Parent = Parent;
            CtxID = Guid.NewGuid().ToString("N");
            CtxLogId = Parent != null ? Parent.CtxLogId : CtxID;
            NomFichier = Parent != null ? Parent.NomFichier : Path.Combine(Repertoire, Name + ".log");
        }

        public ULog CreateLogOperation(string Name)
        {
            return new ULog(this.Name + "/" + Name, this);
        }

        /// <summary>Journal des messages système (réplication, réseau) de ce journal.</summary>
        public ULog LogSystem
        {
            get { lock (_Entries) return _LogSystem ?? (_LogSystem = CreateLogOperation("Système")); }
        }

        public bool HasErrors { get { return _NbErrors > 0; } }
        public bool HasWarning { get { return _NbWarnings > 0; } }
        public Entry[] Entries { get { lock (_Entries) return _Entries.ToArray(); } }

        /// <summary>L'étape en cours (Do/DoStep/DoChange), vide hors étape.</summary>
        public string CurrentStep { get { lock (_Steps) return _Steps.Count > 0 ? _Steps.Peek() : ""; } }

        private static string Format(string Message, object[] Args)
        {
            if (Message == null) return "";
            return Args == null || Args.Length == 0 ? Message : string.Format(LoadResources.LoadPack.CurrentCulture, Message, Args);
        }

        private static string Format(Exception Ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = Ex; e != null; e = e.InnerException)
                sb.Append(sb.Length > 0 ? " <- " : "").Append(e.GetType().Name).Append(": ").Append(e.Message);
            return sb.ToString();
        }

        public void Write(Niveau Niveau, string Message)
        {
            Entry entry = new Entry { Date = DateTime.Now, Niveau = Niveau, CtxID = CtxID, CtxLogId = CtxLogId, Message = Message };
            lock (_Entries) _Entries.Add(entry);
            for (ULog log = this; log != null; log = log.Propagate ? log._Parent : null)
            {
                if (Niveau == Niveau.Error) Interlocked.Increment(ref log._NbErrors);
                if (Niveau == Niveau.Warning) Interlocked.Increment(ref log._NbWarnings);
            }
            Ajouter(entry.ToString());
            Action<ULog, Entry> Ecrite = LigneEcrite;
            if (Ecrite != null) Ecrite(this, entry);
        }

        private void Ajouter(string Ligne)
        {
            try
            {
                lock (_FileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(NomFichier));
                    File.AppendAllText(NomFichier, Ligne + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Ajoute au fichier du journal une ligne d'un journal d'un autre programme (Entry.ToString d'un poste) : elle
        /// garde sa date, son niveau, son journal et son processus, Origine précède son message. Une ligne d'une autre
        /// forme est écrite dans ce journal.
        /// </summary>
        public void Recopier(string Ligne, string Origine)
        {
            string[] Champs = Ligne.Split(new char[] { '\t' }, 5);
            if (Champs.Length < 5)
            {
                Info(Origine + Ligne);
                return;
            }
            Champs[4] = Origine + Champs[4];
            Ajouter(string.Join("\t", Champs));
        }

        public void Debug(string Message, params object[] Args) { Write(Niveau.Debug, Format(Message, Args)); }
        public void Info(string Message, params object[] Args) { Write(Niveau.Info, Format(Message, Args)); }
        public void Audit(string Message, params object[] Args) { Write(Niveau.Audit, Format(Message, Args)); }
        public void Warning(string Message, params object[] Args) { Write(Niveau.Warning, Format(Message, Args)); }
        public void Error(string Message, params object[] Args) { Write(Niveau.Error, Format(Message, Args)); }
        public void Warning(Exception Ex) { Write(Niveau.Warning, Format(Ex)); }
        public void Error(Exception Ex) { Write(Niveau.Error, Format(Ex)); }
        public void Warning(Exception Ex, string Message, params object[] Args) { Write(Niveau.Warning, Format(Message, Args) + " : " + Format(Ex)); }
        public void Error(Exception Ex, string Message, params object[] Args) { Write(Niveau.Error, Format(Message, Args) + " : " + Format(Ex)); }

        /// <summary>Ouvre une étape (fermée au Dispose) ; elle est écrite en Debug.</summary>
        public IDisposable Do(string Message, params object[] Args) { return Open(Niveau.Debug, Format(Message, Args)); }

        /// <summary>Comme Do, mais l'étape est écrite en Info.</summary>
        public IDisposable DoAndLog(string Message, params object[] Args) { return Open(Niveau.Info, Format(Message, Args)); }

        /// <summary>Détail de l'étape en cours.</summary>
        public void DoStep(string Message, params object[] Args)
        {
            Write(Niveau.Debug, CurrentStep + " : " + Format(Message, Args));
        }

        /// <summary>Remplace le libellé de l'étape en cours.</summary>
        public void DoChange(string Message, params object[] Args)
        {
            string text = Format(Message, Args);
            lock (_Steps) { if (_Steps.Count > 0) _Steps.Pop(); _Steps.Push(text); }
            Write(Niveau.Debug, text);
        }

        private IDisposable Open(Niveau Niveau, string Text)
        {
            lock (_Steps) _Steps.Push(Text);
            Write(Niveau, Text);
            return new Step(this, _Steps.Count);
        }

        private class Step : IDisposable
        {
            private ULog _Log;
            private readonly int _Depth;
            public Step(ULog Log, int Depth) { _Log = Log; _Depth = Depth; }
            public void Dispose()
            {
                if (_Log == null) return;
                lock (_Log._Steps) while (_Log._Steps.Count >= _Depth) _Log._Steps.Pop();
                _Log = null;
            }
        }

        /// <summary>Relit dans le fichier du journal les lignes d'un journal (CtxID) ou d'un processus (CtxLogId) ou, si Id est vide, toutes.</summary>
        public static string[] ReadJournal(string NomFichier, string Id)
        {
            lock (_FileLock)
            {
                if (!File.Exists(NomFichier)) return new string[0];
                return File.ReadAllLines(NomFichier, Encoding.UTF8)
                    .Where(l => string.IsNullOrEmpty(Id) || l.Split('\t').Skip(2).Take(2).Contains(Id)).ToArray();
            }
        }
    }
}
