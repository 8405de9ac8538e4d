using System;
using System.IO;

namespace upgrade_db
{
    /// <summary>
    /// Journal de l'utilitaire : chaque message va à la console et au fichier upgrade_db.log placé
    /// à côté du programme (horodaté). LogInLine laisse la ligne ouverte pour la suite (« OK »).
    /// </summary>
    public class LogsUp : IDisposable
    {
        private StreamWriter _File;
        private bool _LineOpen = false;

        public LogsUp()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upgrade_db.log"))
        { }

        public LogsUp(string FileName)
        {
            try
            {
                _File = new StreamWriter(new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                _File.AutoFlush = true;
            }
            catch (Exception e)
            {
                // Sans fichier, le journal reste à la console
                _File = null;
                Console.WriteLine("Journal " + FileName + " : " + e.Message);
            }
        }

        public void Log(string Txt)
        {
            Console.WriteLine(Txt);
            _Write(Txt, true);
        }

        /// <summary>
        /// Écrit sans fin de ligne. ToFile à false ne touche que la console (progression réécrite
        /// sur place par « \r »).
        /// </summary>
        public void LogInLine(string Txt, bool ToFile)
        {
            Console.Write(Txt);
            if (ToFile) _Write(Txt, false);
        }

        private void _Write(string Txt, bool EndLine)
        {
            if (_File == null) return;
            lock (this)
            {
                if (!_LineOpen) _File.Write(DateTime.Now.ToString() + " - ");
                if (EndLine) _File.WriteLine(Txt);
                else _File.Write(Txt);
                _LineOpen = !EndLine;
            }
        }

        public void Dispose()
        {
            if (_File != null)
            {
                _File.Close();
                _File = null;
            }
        }
    }
}
