/*
 * Imports transfer files: it fetches every file whose name starts with "dx" into a fresh ImportSed
 * working folder, from FTP when the configured URL has a host and from a local folder otherwise,
 * then decompresses them there. Each plain file in that folder is skipped if its hash and size are
 * already in filecontrol; otherwise its fixed-width lines are grouped by tag into code/quantity
 * lists. Each tag must match exactly one movement with exactly one transfer, which
 * MetierMvt.MiseTransfertBarre then updates. The MD5 field links the duplicate check and the
 * filecontrol insert, so ControleDuFichier must run before AddControlFile for the same file.
 * Per-file errors go to ListeErreur and the journal is written and attached in the finally block.
 */
using System;
using System.IO;
using norroZo;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using LoadResources;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepCommon;
using System.Data;

using logger;

using Microsoft.Win32;
using System.Collections.Generic;
using TemplateObjet;
using System.Data.SqlClient;
using System.Data.Common;
using norteRo.Metier.Mouvement;
using System.Xml.Serialization;
using System.Text;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;
using RepGestionBase.Utilitaire.IMessage;

namespace evleNex
{
    using mellaNia.Utilitaire;
    using IOLicence;

    /// <summary>
    /// Permet l'importation des fichiers de transfert
    /// </summary>
    public class TacheRalvemexImport : CronTacheWithArgs<CronArgsRalvemexImport>
    {
        /// <summary>
        /// Created only after all files are gathered and decompressed; the finally block writes it
        /// only if it exists and holds lines, so a failure before that point leaves no journal
        /// attachment.
        /// </summary>
        private LogWriter _LogWriter;

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            // Starts as success. Set back to true by collected per-file errors, by any exception
            // escaping the main block, or by a failure while writing the journal.
            OutArgs.IsError = false;
            try
            {
                // Keys are file names and the values are unused. It first holds the fetched names
                // (to skip repeats and for decompression), then is refilled with the names found
                // in the working folder.
                Dictionary<string, string> ListFile = new Dictionary<string, string>();

                // TmpPath is concatenated with no separator, so it must already end with one for
                // the folder to land inside it.
                string Path = ctx.Daemon.Config.TmpPath + "ImportSed";
                DirectoryInfo DOld = null;
                if (Directory.Exists(Path))
                {
                    DOld = new DirectoryInfo(Path);
                    // Deleted and recreated so that only files fetched in this run get parsed.
                    IOPlus.DeleteDossier(Path);
                }
                DOld = Directory.CreateDirectory(Path);


                // An empty host means the URL path is read as a local folder instead of an FTP
                // location.
                if (_Configuration.URL.Host != "")
                {
                    FtpClient ftp = new FtpClient(ctx.Daemon.Config.Proxy);
                    ftp.URL = _Configuration.URL;
                    ftp.Login(ctx.ProgressTraitment);
                    try
                    {
                        foreach (string Fichier in ftp.GetFileList(ctx.ProgressTraitment))
                        {
                            // For example "DX0001.zip" is downloaded and "ab.txt" is ignored.
                            if (!ListFile.ContainsKey(Fichier) && _ControleMapp(Fichier))
                            {
                                ListFile.Add(Fichier, "");

                                try
                                {
                                    ftp.Download(ctx.ProgressTraitment, Fichier, Path + "\\" + Fichier);
                                }
                                catch (Exception ex)
                                {
                                    // Not caught per file: this reaches the outer catch and ends
                                    // the whole run with the local target path in the message.
                                    throw new Exception("Erreur sur le fichier " + Path + "\\" + Fichier, ex);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when a download throws, so the connection is closed before the
                        // outer catch reports the error.
                        ftp.Close();
                    }
                }
                else
                {
                    // Rewrites the configuration value itself, turning "/data/in/" into "\data\in"
                    // so the path can be used as a local directory.
                    _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', '\\').TrimEnd(new char[] { '\\' });
                    foreach (FileInfo Fi in new DirectoryInfo(_Configuration.URL.Path).GetFiles())
                    {
                        if (!ListFile.ContainsKey(Fi.Name) && _ControleMapp(Fi.Name))
                        {
                            ListFile.Add(Fi.Name, "");
                            // Overwrite is on, although the folder was just recreated empty.
                            Fi.CopyTo(Path + "\\" + Fi.Name, true);
                        }
                    }
                }
                // The list is rebuilt from the folder content below rather than reused, so parsing
                // works on whatever the folder holds after this call.
                Extracteur.DecompressionLocal(Path, ListFile, null);

                // Refilled with the plain files now in the working folder; subfolders are left
                // out.
                ListFile.Clear();

                foreach (FileSystemInfo Flch in DOld.GetFileSystemInfos())
                {
                    if ((Flch.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        ListFile.Add(Flch.Name, "");
                    }
                }

                _LogWriter = new LogWriter(LoadPack.Translate("Mise à jour du fichier transfert"), TypeLogApplicatif.Transfert, ctx.Pool.BaseSchema);
                _LogWriter.DateTime = System.DateTime.Now;

                foreach (string FicProgramate in ListFile.Keys)
                {
                    // Also sets the MD5 field that AddControlFile reads for this file. It is
                    // called outside the per-file try, so an exception here ends the whole run and
                    // not just this file.
                    if (ControleDuFichier(ctx.ProgressTraitment, Path + "\\" + FicProgramate, ctx.SqlConnection))
                    {
                        _LogWriterAdd(LoadPack.StringFormat("Le fichier \"{0}\" a déjà été traité. Il est donc ignoré", new FileInfo(FicProgramate).Name.ToUpper()), Typeligne.Normal);
                        continue;
                    }

                    // Closed in the finally block. Any exception inside the try is recorded for
                    // this file, and the loop moves on to the next file.
                    StreamReader STLEC_File = new StreamReader(Path + "\\" + FicProgramate);
                    try
                    {
                        _LogWriterAdd(LoadPack.StringFormat("Mise à jour du fichier : {0}", FicProgramate), Typeligne.Normal);
                        int NbreLigne = 0;

                        // One CodeTag per distinct tag, keyed by the trimmed, lower-cased tag
                        // text.
                        Dictionary<string, CodeTag> Dic = new Dictionary<string, CodeTag>();

                        //Parcours des lignes du STLEC_File.

                        while (!STLEC_File.EndOfStream)
                        {
                            // Lit une ligne
                            string Ligne = STLEC_File.ReadLine();
                            
                            // Compte le nombre de ligne
                            NbreLigne++;

                            // Retire les lignes vide
                            if (Ligne.Length > 0)
                            {
                                // Si c'est une ligne de début EOE
                                if (Ligne.Substring(0, 3).ToLower() == "eoe")
                                {
                                    // Si la ligne n'est pas complette
                                    if (Ligne.Length < 62)
                                        throw new UEG_Exception(ErrorCode.FormatFileError, LoadPack.StringFormat("Erreur de format sur la ligne {0}", Ligne));

                                    // Recupère le TAG
                                    string No_Tag = Ligne.Substring(8, 20).ToLower().Trim();
                                    // Recupère la date
                                    string Date = Ligne.Substring(54, 8).ToLower().Trim();

                                    // Header lines carry the tag in columns 8–27 and the date in
                                    // 54–61. The length check of 62 covers both fields, and only
                                    // the first header seen for a tag sets its date.
                                    if (!Dic.ContainsKey(No_Tag))
                                    {
                                        CodeTag CT = new CodeTag();
                                        CT.Tag = No_Tag;
                                        // The date field is read as digits split 4/2/2 into year,
                                        // month and day. A non-numeric or impossible value throws
                                        // and fails the file.
                                        CT.Date = new DateTime(Convert.ToInt32(Date.Substring(0, 4)), Convert.ToInt32(Date.Substring(4, 2)), Convert.ToInt32(Date.Substring(6, 2)));
                                        Dic.Add(No_Tag, CT);
                                    }
                                }
                                else if (Ligne.Substring(0, 3).ToLower() == "eol")
                                {
                                    // Si la ligne n'est pas complette
                                    if (Ligne.Length < 60)
                                        throw new UEG_Exception(ErrorCode.FormatFileError, LoadPack.StringFormat("Erreur de format sur la ligne {0}", Ligne));

                                    // Detail lines hold the tag in columns 8–27, the code in 35–50
                                    // and the quantity in 51–59. The length check of 60 covers all
                                    // three fields.
                                    string No_Tag = Ligne.Substring(8, 20).ToLower().Trim();
                                    string No_Carac = Ligne.Substring(35, 16).ToLower().Trim();
                                    // Convert.ToInt32 throws on non-numeric text, which fails the
                                    // whole file before any tag is applied.
                                    int QteSaisie = Convert.ToInt32(Ligne.Substring(51, 9).ToLower().Trim());

                                    // A detail line may come before its header. The tag is then
                                    // created with Date left at MinValue unless a later header
                                    // sets it.
                                    if (!Dic.ContainsKey(No_Tag))
                                    {
                                        CodeTag CT = new CodeTag();
                                        CT.Tag = No_Tag;
                                        Dic.Add(No_Tag, CT);
                                    }

                                    // Repeated codes are not merged; each detail line appends its
                                    // own entry.
                                    Dic[No_Tag].DicCode.Add(new MetierMvt.CodeQte(No_Carac, QteSaisie));
                                }
                                else if (Ligne.Substring(0, 1).ToLower() == "f")
                                {
                                    // The trailer stores the expected line count in columns 1–9.
                                    // The counter already includes blank lines and the trailer
                                    // itself, so a header, three details and a trailer must state
                                    // 5. Lines after the trailer are ignored; a file with no
                                    // trailer is read to the end with no count check.
                                    int NbrLigneTotal = Convert.ToInt32(Ligne.Substring(1, 9).ToLower().Trim());
                                    if (NbreLigne == NbrLigneTotal)
                                        break;
                                    else
                                        throw new UEG_Exception(ErrorCode.FormatFileError, LoadPack.StringFormat("Erreur sur le nombre de ligne du fichier", Ligne));
                                }
                            }
                        }

                        // Tags are applied only after the whole file has parsed, so a format error
                        // anywhere in the file leaves every tag of that file unapplied.
                        foreach (CodeTag CT in Dic.Values)
                        {
                            // A null result covers both an unknown tag and a tag that is not
                            // unique, as the log message says.
                            MetierMvt Mmvt = MetierMvt.LoadFromMetierMvtTag(ctx, CT.Tag);

                            if (Mmvt == null)
                            {
                                _LogWriterAdd(LoadPack.StringFormat(
                                        "Le Tag : {0} n'existe pas ou et n'est pas unique",
                                        CT.Tag),
                                        Typeligne.Erreur);

                                continue;
                            }

                            // Exactly one transfer movement is required; zero or several are
                            // logged as errors and the tag is skipped.
                            List<long> ListMvt = Mmvt.GetMvtMagasinsNoMvtMagasins(MetierMvt.TypeRealMvt.Transfert);

                            if (ListMvt.Count == 0)
                            {
                                _LogWriterAdd(LoadPack.StringFormat(
                                        "Impossible de trouver le transfert correspondant au Tag : {0}",
                                        CT.Tag),
                                        Typeligne.Erreur);

                                continue;
                            }
                            else if (ListMvt.Count > 1)
                            {
                                _LogWriterAdd(LoadPack.StringFormat(
                                        "Trop de transfert avec le même Tag : {0}",
                                        CT.Tag),
                                        Typeligne.Erreur);

                                continue;
                            }

                            // AddControlFile is evaluated for each tag, and each call builds a
                            // filecontrol instruction from the current MD5 and file size.
                            MetierMvt.MiseTransfertBarre(
                                ctx,
                                CT.DicCode,
                                ListMvt[0],
                                ref _LogWriter,
                                DateTime.Now,
                                true,
                                MetierMvt.TypeUniversalMvt.TransfertEdiClient,
                                "",
                                decimal.One,
                                AddControlFile(Path + "\\" + FicProgramate));
                        }

                    }
                    catch (Exception ex)
                    {
                        // The full exception text, prefixed with the file name, is kept; the
                        // remaining files are still processed.
                        ListeErreur.Add(FicProgramate + " " + ex.ToString());
                    }
                    finally
                    {
                        STLEC_File.Close();
                    }

                }

                // Per-file errors are joined one per line into the task message and mark the run
                // as failed.
                if (ListeErreur.Count > 0)
                {
                    StringBuilder SB = new StringBuilder();
                    foreach (String Err in ListeErreur)
                        SB.AppendLine(Err);

                    OutArgs.Message = SB.ToString();
                    OutArgs.IsError = true;
                }

            }
            catch (Exception Ex)
            {
                // Covers failures outside the per-file try, such as folder access, FTP,
                // decompression or the duplicate check. The message is replaced, not appended.
                OutArgs.IsError = true;
                OutArgs.Message = Ex.ToString();
            }
            finally
            {
                // Runs even after an error, so whatever was logged is still saved and attached.
                if (_LogWriter != null && _LogWriter.LigneWriters.Count > 0)
                {
                    Operation Op = new Operation();
                    Op.Instructions.Add(_LogWriter.InstructionsWrite());
                    try
                    {
                        NoReturns _NoReturns = Op.TraitementOperation(ctx, null, RepJob.OperationWay.Local);
                        // If the writer already knows its log number (not empty, null or "%nil%"),
                        // that number is read back; otherwise the number is taken from the
                        // operation's "logapplicatif" return.
                        if (_LogWriter.No_LogApplicatif != "" && _LogWriter.No_LogApplicatif != null && _LogWriter.No_LogApplicatif != "%nil%")
                        {
                            FilterBalise Fb = new FilterBalise(ctx, "");
                            Fb.HyperLiens = false;

                            LogWriter LogW1 = LogWriter.Read(ctx.ProgressTraitment, ctx.SqlConnection, ctx.Pool.BaseSchema, _LogWriter.No_LogApplicatif);

                            // The stored log is rendered to HTML, passed through FilterBalise with
                            // hyperlinks off, encoded as UTF-16 and attached as journal.html.
                            OutArgs.Attachments.Add(
                                UMessageAttachment.CreateFromStream(new MemoryStream(Encoding.Unicode.GetBytes(
                                    Fb.Changement(LogW1.GenerationHtml(ctx.UserParam, true)))),
                                "journal.html"));
                        }
                        else
                        {
                            NoReturn _NoReturn = _NoReturns.ReturnNoReturn("logapplicatif");
                            // Copies the writer's error level onto that return entry.
                            _NoReturn.Tag = _LogWriter.NiveauErreur;
                            string No_LogApplicatif = _NoReturn.No_Interne.ToString();

                            FilterBalise Fb = new FilterBalise(ctx, "");
                            Fb.HyperLiens = false;

                            if (No_LogApplicatif != "")
                            {
                                LogWriter LogW1 = LogWriter.Read(ctx.ProgressTraitment, ctx.SqlConnection, ctx.Pool.BaseSchema, No_LogApplicatif);

                                OutArgs.Attachments.Add(
                                    UMessageAttachment.CreateFromStream(new MemoryStream(Encoding.Unicode.GetBytes(
                                        Fb.Changement(LogW1.GenerationHtml(ctx.UserParam, true)))),
                                        "journal.html"));
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        // Appended rather than replacing, so earlier error text stays in the
                        // message.
                        OutArgs.IsError = true;
                        OutArgs.Message += "\n" + Ex.ToString();
                    }
                }
            }
        }



        /// <summary>
        /// Hex MD5 of the file last checked, shared between ControleDuFichier and AddControlFile;
        /// it stays empty until the first check.
        /// </summary>
        protected string MD5 = "";


        /// <summary>
        /// Compares the first two characters without case. Math.Min keeps short names from
        /// throwing: "d" is compared as "d" and rejected, and an empty name gives "" and is
        /// rejected.
        /// </summary>
        private bool _ControleMapp(string fichier)
        {
            if (fichier.Substring(0, Math.Min(2, fichier.Length)).ToLower() == "dx")
                return true;

            return false;
        }

        /// <summary>
        /// Cuts the text to the field's Taille: "ABCDEFG" with Taille 4 gives "ABCD", and shorter
        /// text is returned whole.
        /// </summary>
        protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
        {
            return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
        }

        /// <summary>
        /// Filled across the file loop and read afterwards to build the task message.
        /// </summary>
        private List<String> ListeErreur = new List<String>();

        /// <summary>
        /// Requires _LogWriter to exist, which holds only once the log writer has been created in
        /// Run.
        /// </summary>
        private void _LogWriterAdd(string Message, Typeligne Typeligne)
        {
            _LogWriter.Add(Message, Typeligne);
        }



        /// <summary>
        /// Returns true when filecontrol already has at least one row with this MD5, size and type
        /// 0. As a side effect it stores the hash in MD5 for the later AddControlFile call.
        /// </summary>
        public bool ControleDuFichier(TemplateObjet.ProgressTraitment Source, string fileName, IDbConnection SqlConnection)
        {

            MD5 = Md5Hash.HexaHash(Md5Hash.Hash(fileName));
            FileInfo FI = new FileInfo(fileName);

            SQLDirectReader SQLReaderFileAlreadyExist = new SQLDirectReader(SqlConnection,
                string.Format("SELECT Count(*) FROM filecontrol WHERE md5 = '{0}' AND size = '{1}' AND type = '{2}'", MD5, FI.Length, 0));

            // ContextReturnData is reset to null first, so a query that returns no row leaves it
            // null. Otherwise it holds the first column of the first row.
            SQLReaderFileAlreadyExist.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                Reader.ContextReturnData = null;

                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    Reader.ContextReturnData = SqlDataResult.DataReader.GetInt32(0);
                    break;
                }
            };

            SQLReaderFileAlreadyExist.Execute(Source);

            // No row at all is treated as an unknown error rather than as "not yet imported".
            if (SQLReaderFileAlreadyExist.ContextReturnData == null)
                throw new UEG_Exception(ErrorCode.UnknownError);

            // A count of 1 or more means a matching file was already imported.
            return (((int)SQLReaderFileAlreadyExist.ContextReturnData) >= 1);
        }


        /// <summary>
        /// Builds, but does not run, an insert-or-update of filecontrol with the same MD5, size and
        /// type 0 that ControleDuFichier looks up. MD5 must therefore already hold this file's
        /// hash.
        /// </summary>
        protected Instructions AddControlFile(string fileName)
        {
            Instructions Inss = new Instructions();
            FileInfo FI = new FileInfo(fileName);
            InstInsToUpdate Ins = new InstInsToUpdate("filecontrol", new Field[]{
                                                new Field("md5", MD5),
                                                new Field("size", FI.Length),
                                                new Field("type", 0)
                                                });

            Inss.Add(Ins);
            return Inss;
        }


        /// <summary>
        /// Each store number starts at "0" and accepts only one real value: after "12", setting
        /// "12" again passes but "15" throws. The backing fields are public, so writing them
        /// directly skips this check.
        /// </summary>
        class DonneTraMaj
        {
            public string No_MagasinC
            {
                get
                {
                    return _No_MagasinC;
                }
                set
                {
                    if (_No_MagasinC != "0" && _No_MagasinC != value)
                        throw new UEG_Exception(ErrorCode.FormatFileError, LoadPack.Translate("les transferts à sens multiple ne sont pas pris en charge par le programme"));

                    _No_MagasinC = value;
                }
            }

            public string No_MagasinD
            {
                get
                {
                    return _No_MagasinD;
                }
                set
                {
                    if (_No_MagasinD != "0" && _No_MagasinD != value)
                        throw new UEG_Exception(ErrorCode.FormatFileError, LoadPack.Translate("les transferts à sens multiple ne sont pas pris en charge par le programme"));

                    _No_MagasinD = value;
                }
            }

            public string Code_Modele = "";
            public string Niveau1 = "";
            public string Niveau2 = "";
            public string Niveau3 = "";
            public string Niveau4 = "";
            public string Taille = "";
            public string Code = "";
            public string _No_MagasinC = "0";
            public string _No_MagasinD = "0";
            public string No_CritMod = "";
            public string No_Libtaille = "";
            public List<LigQte> QteSaisies = new List<LigQte>();
            public List<LigQte> QteTransferts = new List<LigQte>();
        }

        /// <summary>
        /// Collects, for one tag, the header date and every code/quantity pair from the file's
        /// detail lines.
        /// </summary>
        class CodeTag
        {
            public string Tag = "";
            public DateTime Date = DateTime.MinValue;
            public List<MetierMvt.CodeQte> DicCode = new List<MetierMvt.CodeQte>();
        }

        /// <summary>
        /// The second constructor chains to the first, then adds the entity code and collection
        /// number.
        /// </summary>
        class LigQte
        {
            public LigQte(int QteDemander, string No_Dettail, int QteAjour)
            {
                this.QteDemander = QteDemander;
                this.No_Dettail = No_Dettail;
                this.QteAjour = QteAjour;
            }
            public LigQte(int QteDemander, string No_Dettail, int QteAjour, Int64 Code_Ent, string No_Collection)
                : this(QteDemander, No_Dettail, QteAjour)
            {
                this.Code_Ent = Code_Ent;
                this.No_Collection = No_Collection;
            }

            public int QteDemander;
            public string No_Dettail = "";
            public int QteAjour;
            public Int64 Code_Ent;
            public string No_Collection = "";
        }

        class MiseTra
        {
            public long Code_Ent;
            public DateTime Date = DateTime.MinValue;
            public string No_Collection = "";
            public string Libelle = "";
            public string No_EntTra = "";
        }

    }

}
