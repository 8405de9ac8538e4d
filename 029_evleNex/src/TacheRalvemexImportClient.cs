/*
 * Imports client and voucher records from semicolon-separated files into the database as a
 * scheduled task. Run empties a temporary folder, gathers files named clients.csv from an FTP
 * server or from a local directory given by the configured URL, passes them to
 * Extracteur.DecompressionLocal, then reads every file left in that folder line by line. Lines
 * whose first field is "1" load or create a client family matched by card codes and fill it, with
 * CarteModif merging the card codes; lines starting with "2" load or create a voucher and attach
 * it to the member owning the listed card codes. Write instructions are queued and sent in batches
 * through Operation, and any exception ends the run with its text recorded in OutArgs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GestionBase.ClassWrite;
using LoadResources;
using NetworkLayer.Utilitaires;
using mellaNia.Common;
using mellaNia.EDI;
using mellaNia.Utilitaire;
using norroZo.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace evleNex
{
    /// <summary>
    /// Scheduled task whose settings come from _Configuration, typed by
    /// CronArgsRalvemexImportClient; it reads URL, No_Magasin and No_Type_Carte from it.
    /// </summary>
    public class TacheRalvemexImportClient : CronTacheWithArgs<CronArgsRalvemexImportClient>
    {
        /// <summary>
        /// Cache of country numbers keyed by the lowercased "country-province" pair. It lives on
        /// the task instance, so results from earlier lines and earlier runs of the same instance
        /// are reused; a pair with no row in the pays table is never stored, so it is queried again
        /// on every line that carries it.
        /// </summary>
        private Dictionary<string, string> _Pays = new Dictionary<string, string>();

        /// <summary>
        /// Three-character prefix that marks a points card: CarteModif left-pads each card code
        /// with zeros to 13 characters and compares its first three characters with this value. It
        /// is public, static and writable, so a change affects every instance.
        /// </summary>
        public static string _CodeDeb = "099";

        /// <summary>
        /// Fetches, extracts and imports the files, reporting the outcome through OutArgs rather
        /// than by throwing.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            // IsError is only ever set to true after this point, never reset, so one
            // duplicate-member line marks the whole run as failed even though the other lines are
            // still written.
            OutArgs.IsError = false;

            #region On tente de récupérer les fichiers

            try
            {
                Dictionary<string, string> Liste = new Dictionary<string, string>();
                // The folder name is appended to TmpPath without a separator, so TmpPath must end
                // with one for the folder to sit inside it.
                string PathApurAuto = ctx.Daemon.Config.TmpPath + "ImportSed";
                DirectoryInfo DirCur = null;

                #region Gestion du répertoire DirCurrent

                // The whole folder from a previous run is deleted and then recreated, so only
                // files gathered in this run are read below.
                if (Directory.Exists(PathApurAuto))
                {
                    DirCur = new DirectoryInfo(PathApurAuto);
                    IOPlus.DeleteDossier(PathApurAuto);
                }

                DirCur =
                    Directory.CreateDirectory(PathApurAuto);

                #endregion

                #region Récupération du pack

                // An empty host selects the local branch, where URL.Path is used as a directory
                // name instead of a remote location.
                if (_Configuration.URL.Host != "")
                {
                    var Ftp = new FtpClient(ctx.Daemon.Config.Proxy);
                    Ftp.URL = _Configuration.URL;
                    // Login, listing and each download report progress through the same
                    // ProgressTraitment of the business context.
                    Ftp.Login((ctx as ContexteMetier).ProgressTraitment);
                    try
                    {
                        foreach (string FichierDistant in Ftp.GetFileList((ctx as ContexteMetier).ProgressTraitment))
                        {
                            // Liste works as a set of names: only names accepted by _ControleMapp
                            // are fetched, and a name listed twice is downloaded once.
                            if (!Liste.ContainsKey(FichierDistant) && _ControleMapp(FichierDistant))
                            {
                                Liste.Add(FichierDistant, "");
                                Ftp.Download((ctx as ContexteMetier).ProgressTraitment, FichierDistant,
                                             PathApurAuto + "\\" + FichierDistant);
                            }
                        }
                    }
                    finally
                    {
                        // The connection is closed even when a listing or download throws; the
                        // exception still reaches the outer catch.
                        Ftp.Close();
                    }
                }
                else
                {
                    // Rewrites the configured path with backslashes and no trailing one, e.g.
                    // "D:/import/" becomes "D:\import"; the configuration object itself is
                    // changed, and a second pass leaves the result unchanged.
                    _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', '\\').TrimEnd('\\');
                    foreach (
                        FileInfo FileCur in new DirectoryInfo(_Configuration.URL.Path).GetFiles())
                    {
                        if (!Liste.ContainsKey(FileCur.Name) && _ControleMapp(FileCur.Name))
                        {
                            Liste.Add(FileCur.Name, "");
                            // The source files are copied, not moved, so they stay in place and
                            // are picked up again by the next run.
                            FileCur.CopyTo(PathApurAuto + "\\" + FileCur.Name, true);
                        }
                    }
                }

                #endregion

                // Liste holds the fetched names at this call; it is rebuilt afterwards from what
                // the folder actually contains.
                Extracteur.DecompressionLocal(PathApurAuto, Liste, null);

                #region On récupère la liste des fichiers

                Liste.Clear();
                // Every regular file present after the extraction step is read, whatever its name,
                // not only the names accepted by _ControleMapp.
                foreach (FileSystemInfo FileCur in DirCur.GetFileSystemInfos())
                {
                    if ((FileCur.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        Liste.Add(FileCur.Name, "");
                    }
                }

                #endregion

                #region On prépare les informations utile

                // Table and field descriptions are fetched once per run so that ALaBonneTaille can
                // cut each imported value to its column size before it is written.
                InfoTable TInfoMembre = (ctx as ContexteMetier).Pool.BaseSchema.ReturnObject("membre");
                InfoTable TInfoAdresse = (ctx as ContexteMetier).Pool.BaseSchema.ReturnObject("adresses");
                DescriptionChamp ChampIdent = TInfoMembre.Champs.ReturnObject("ident");
                DescriptionChamp ChampNom = TInfoMembre.Champs.ReturnObject("nom");
                DescriptionChamp ChampPrenom = TInfoMembre.Champs.ReturnObject("prenom");
                DescriptionChamp ChampMail = TInfoMembre.Champs.ReturnObject("mail");
                DescriptionChamp ChampTel1 = TInfoMembre.Champs.ReturnObject("tel1");
                DescriptionChamp ChampTel2 = TInfoMembre.Champs.ReturnObject("tel2");
                DescriptionChamp ChampMotdepasse = TInfoMembre.Champs.ReturnObject("motdepasse");

                DescriptionChamp ChampAdresse1 = TInfoAdresse.Champs.ReturnObject("adresse1");
                DescriptionChamp ChampAdresse2 = TInfoAdresse.Champs.ReturnObject("adresse2");
                DescriptionChamp ChampAdresse3 = TInfoAdresse.Champs.ReturnObject("adresse3");
                DescriptionChamp ChampCodePostal = TInfoAdresse.Champs.ReturnObject("code_postal");
                DescriptionChamp ChampVille = TInfoAdresse.Champs.ReturnObject("ville");
                DescriptionChamp ChampTelAdresse1 = TInfoAdresse.Champs.ReturnObject("tel1");
                DescriptionChamp ChampFax = TInfoAdresse.Champs.ReturnObject("fax");

                #endregion

                // ListeIns collects write instructions across lines and files and is flushed in
                // batches; TypeFichier keeps the record type of the last line handled, so the
                // voucher branch knows whether client writes may still be queued.
                var ListeIns = new Instructions();
                string TypeFichier = "";

                foreach (string FichierCurrent in Liste.Keys)
                {
                    var Reader = new StreamReader(PathApurAuto + "\\" + FichierCurrent);

                    try
                    {
                        while (!Reader.EndOfStream)
                        {
                            string Ligne = Reader.ReadLine();
                            // Fields are addressed by position; a line with fewer fields than an
                            // index used below throws, which stops the whole import through the
                            // catch at the end of Run after the finally block closes the reader.
                            List<string> ListeStr = LecteurFile.AvSplit(Ligne, TSeparateur.PointVirgule);

                            #region Traitement de la ligne de donnée

                            // Only record types "1" and "2" do anything; any other line falls
                            // through to the batch-size check.
                            switch (ListeStr[0])
                            {
                                case "1":
                                    #region Gestion d'une fiche client

                                    TypeFichier = ListeStr[0];

                                    #region On vérifie si le client existe déjà

                                    string No_Membre = null;

                                    // Looks for members holding any of the comma-separated card
                                    // codes in field 21, restricted by
                                    // ConditionCode.RetourWhereClient on the code alias;
                                    // GenerationINCote turns the split codes into the IN list.
                                    SQLDirectReader ReaderCheck = new SQLDirectReader((ctx as ContexteMetier).Pool,
                                                                                      string.Format(
                                                                                          "SELECT distinct m.no_membre FROM membre AS m LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) LEFT JOIN code AS co ON(co.no_code = cc.no_code) WHERE co.code IN({0}) AND ({1})",
                                                                                          StringSQL.GenerationINCote(ListeStr[21].Split(',')),
                                                                                          ConditionCode.RetourWhereClient("co")));
                                    // If several members share the listed card codes, an error is
                                    // flagged and the line is skipped.
                                    bool PlusieursMembres = false;
                                    // Each row read overwrites No_Membre, so with one row it holds
                                    // that member and with none it stays null, which later selects
                                    // a new family.
                                    ReaderCheck.DatasTraitment += delegate(SQLDirectReader Reader1,
                                                                           SQLReaderResult SqlDataResult)
                                        {
                                            int NbrResult = 0;
                                            while (SqlDataResult.DataReader.Read())
                                            {
                                                Reader1.CancelCheck();
                                                No_Membre = SqlDataResult.DataReader.GetString(0);
                                                NbrResult++;
                                            }

                                            if (NbrResult > 1)
                                            {
                                                OutArgs.IsError = true;
                                                OutArgs.Message =
                                                    LoadPack.StringFormat("Plus d'un client sélection avec la liste de code suivant : {0}", ListeStr[21]);
                                                PlusieursMembres = true;
                                            }
                                        };
                                    ReaderCheck.Execute((ctx as ContexteMetier).ProgressTraitment);
                                    if (PlusieursMembres)
                                        continue;

                                    #endregion

                                    #region On prépare la fiiche à l'insertion

                                    TFamilleClient Famille = null;

                                    // The family is built inside a reader callback because
                                    // CreateFamilleClientToMembre takes the reader to load the
                                    // existing member; a null No_Membre gives a new family from
                                    // CreateFamilleClient instead.
                                    var ReaderDest = new SQLDirectReader((ctx as ContexteMetier).Pool);
                                    ReaderDest.RawTraitement += delegate(SQLDirectReader Reader1)
                                        {
                                            if (No_Membre != null)
                                            {
                                                Famille =
                                                    TFamilleClient.CreateFamilleClientToMembre(No_Membre, Reader1);
                                            }
                                            else
                                            {
                                                Famille = TFamilleClient.CreateFamilleClient();
                                            }
                                        };
                                    ReaderDest.Execute((ctx as ContexteMetier).ProgressTraitment);

                                    // On fiche la personne réelle
                                    Famille.Membres[0].Ident = ALaBonneTaille(ListeStr[1], ChampIdent);
                                    // Client line layout: 1 ident, 2 nom, 3 prenom, 4 and 5
                                    // phones, 6 sexe, 8 to 10 JJ1, MM1 and AA1, 11 creation date,
                                    // 12 to 18 address, 19 and 20 country and province, 21 to 24
                                    // card data, 25 mail, 26 password; field 7 is not read.
                                    Famille.Membres[0].Nom = ALaBonneTaille(ListeStr[2], ChampNom);
                                    Famille.Membres[0].Prenom = ALaBonneTaille(ListeStr[3], ChampPrenom);
                                    Famille.Membres[0].Tel1 = ALaBonneTaille(ListeStr[4], ChampTel1);
                                    Famille.Membres[0].Tel2 = ALaBonneTaille(ListeStr[5], ChampTel2);
                                    // The integer is cast to Sexe without a range check, so an
                                    // unknown number is stored as is; a non-numeric field throws
                                    // FormatException.
                                    Famille.Membres[0].Sexe = (Sexe) Convert.ToInt32(ListeStr[6]);
                                    Famille.Membres[0].Mail = ALaBonneTaille(ListeStr[25], ChampMail);
                                    Famille.Membres[0].MotDePasse = ALaBonneTaille(ListeStr[26], ChampMotdepasse);
                                    Famille.Membres[0].JJ1 = Convert.ToInt32(ListeStr[8]);
                                    Famille.Membres[0].MM1 = Convert.ToInt32(ListeStr[9]);
                                    Famille.Membres[0].AA1 = Convert.ToInt32(ListeStr[10]);

                                    // .Date drops the time part so only the calendar day is kept
                                    // as the creation date.
                                    Famille.Date_Create = StringSQL.FromSQLDateTime(ListeStr[11]).Date;

                                    Famille.Adresses.Adresse1 = ALaBonneTaille(ListeStr[12], ChampAdresse1);
                                    Famille.Adresses.Adresse2 = ALaBonneTaille(ListeStr[13], ChampAdresse2);
                                    Famille.Adresses.Adresse3 = ALaBonneTaille(ListeStr[14], ChampAdresse3);
                                    Famille.Adresses.Code_Postal = ALaBonneTaille(ListeStr[15], ChampCodePostal);
                                    Famille.Adresses.Ville = ALaBonneTaille(ListeStr[16], ChampVille);
                                    Famille.Adresses.Tel1 = ALaBonneTaille(ListeStr[17], ChampTelAdresse1);
                                    Famille.Adresses.Fax = ALaBonneTaille(ListeStr[18], ChampFax);
                                    // Country and province are lowercased before building both the
                                    // cache key and the query, so "FR" and "fr" share one cache
                                    // entry.
                                    ListeStr[19] = ListeStr[19].ToLower();
                                    ListeStr[20] = ListeStr[20].ToLower();
                                    string cleMap = string.Format("{0}-{1}", ListeStr[19], ListeStr[20]);
                                    if (!_Pays.ContainsKey(cleMap))
                                    {
                                        // Quotes are doubled so the values stay inside the SQL
                                        // string literals; only the first no_pays returned is
                                        // cached, the loop breaking after it.
                                        SQLDirectReader ReaderPays = new SQLDirectReader((ctx as ContexteMetier).Pool,
                                                                                         string.Format(
                                                                                             "SELECT no_pays FROM pays WHERE pays = '{0}' AND province = '{1}'",
                                                                                             ListeStr[19].Replace("'", "''"), ListeStr[20].Replace("'", "''")));
                                        ReaderPays.DatasTraitment += delegate(SQLDirectReader Reader1,
                                                                              SQLReaderResult SqlDataResult)
                                            {
                                                while (SqlDataResult.DataReader.Read())
                                                {
                                                    Reader1.CancelCheck();
                                                    _Pays.Add(cleMap, SqlDataResult.DataReader.GetString(0));
                                                    break;
                                                }
                                            };
                                        ReaderPays.Execute((ctx as ContexteMetier).ProgressTraitment);
                                        
                                    }
                                    // A pair with no country row leaves the address country as it is.
                                    string NoPays;
                                    if (_Pays.TryGetValue(cleMap, out NoPays))
                                        Famille.Adresses.No_Pays = NoPays;

                                    // On fiche les cartes
                                    string[] NumCartes = ListeStr[21].Split(',');
                                    // Field 21 holds one or more comma-separated card codes, 22
                                    // the emission date, 23 the validity date and 24 the points,
                                    // all handed to CarteModif.
                                    string DateCarte = ListeStr[22];
                                    string DateValidation = ListeStr[23];
                                    string NPoint = ListeStr[24];

                                    // A family without No_Interne gets the configured store and
                                    // the GenerationGroup mailing type; a loaded family keeps its
                                    // own. Both branches update only the first card of the first
                                    // member.
                                    if (Famille.No_Interne == "")
                                    {
                                        Famille.No_Magasin = _Configuration.No_Magasin;
                                        Famille.Membres[0].TypeMailingMembre = TypeMailingMembre.GenerationGroup;
                                        CarteModif(Famille.Membres[0].Cartes[0], NumCartes, DateCarte,
                                                   DateValidation, NPoint);
                                    }
                                    else
                                    {
                                        CarteModif(Famille.Membres[0].Cartes[0], NumCartes, DateCarte,
                                                   DateValidation, NPoint);
                                    }

                                    #endregion

                                    // The family's instruction is queued; once 11 instructions are
                                    // waiting the batch is sent and the queue cleared.
                                    ListeIns.Add(Famille.InstructionWrite());

                                    if (ListeIns.Count > 10)
                                    {
                                        // The queue is cleared only after TraitementOperation
                                        // returns; if it throws, the catch in Run ends the import
                                        // with these instructions unsent.
                                        Operation LeOperation = new Operation {Instructions = {ListeIns}};
                                        LeOperation.TraitementOperation(ctx, null, RepJob.OperationWay.Normal);
                                        ListeIns.Clear();
                                    }
                                    #endregion
                                    break;
                                case "2":
                                    #region Gestion d'un bon

                                    // The voucher code in field 8 is trimmed once here, so the
                                    // lookup query and Bon.Code.Code both use the trimmed value.
                                    ListeStr[8] = ListeStr[8].Trim();

                                    // Queued client writes are sent before the first voucher that
                                    // follows a client line, because the member lookup below reads
                                    // the database and would not find clients still waiting in the
                                    // queue.
                                    if (TypeFichier == "1" && ListeIns.Count > 0)
                                    {
                                        Operation LeOperation = new Operation {Instructions = {ListeIns}};
                                        LeOperation.TraitementOperation(ctx, null, RepJob.OperationWay.Normal);
                                        ListeIns.Clear();
                                    }
                                    TypeFichier = ListeStr[0];

                                    #region Il faut vérifier si le bon existe déjà ou non

                                    string No_Bon = null;
                                    // Finds an existing voucher by its code under
                                    // ConditionCode.RetourWhereBon; with several rows the last one
                                    // read is kept, and no row leaves No_Bon null.
                                    SQLDirectReader ReaderCheckBon = new SQLDirectReader((ctx as ContexteMetier).Pool,
                                                                                         string.Format(
                                                                                             "SELECT b.no_bon FROM bon AS b LEFT JOIN code AS co ON(co.no_code = b.no_code) WHERE co.code = '{0}' AND ({1})",
                                                                                             ListeStr[8].Replace("'", "''"),
                                                                                             ConditionCode.RetourWhereBon
                                                                                                 ("co")));
                                    ReaderCheckBon.DatasTraitment += delegate(SQLDirectReader Reader1,
                                                                              SQLReaderResult SqlDataResult)
                                        {
                                            while (SqlDataResult.DataReader.Read())
                                            {
                                                Reader1.CancelCheck();
                                                No_Bon = SqlDataResult.DataReader.GetString(0);
                                            }
                                        };
                                    ReaderCheckBon.Execute((ctx as ContexteMetier).ProgressTraitment);

                                    #endregion

                                    #region On prépare le bon à son insertion

                                    // An existing voucher is loaded through the reader; otherwise
                                    // a reduction voucher is created with default values. Its
                                    // Libelle is replaced from field 5 in both cases, and
                                    // No_Membre is replaced when the lookup below finds a member.
                                    TBon Bon = null;
                                    var ReaderBon = new SQLDirectReader((ctx as ContexteMetier).Pool);
                                    ReaderBon.RawTraitement += delegate(SQLDirectReader Reader1)
                                        {
                                            if (No_Bon != null)
                                            {
                                                Bon = TBon.CreateOnBon(No_Bon, Reader1);
                                            }
                                            else
                                            {
                                                Bon = new TBon();
                                                Bon.Libelle = LoadPack.Translate("Carte privilège");
                                                Bon.Type_Bon = TType_Bon.Reduction;
                                                Bon.No_Membre = "%nil%";
                                                Bon.No_Monnaies = "16384";
                                                Bon.No_Si_EntCdeCli = "%nil%";
                                                Bon.No_ModReg = "%nil%";
                                                Bon.No_LigVte = "%nil%";
                                                Bon.Flag = 0;
                                            }
                                        };
                                    ReaderBon.Execute((ctx as ContexteMetier).ProgressTraitment);

                                    #region On recherche le client associé

                                    // Finds the owner from the card codes in field 9 with the same
                                    // query as for client lines; the last row read sets
                                    // Bon.No_Membre, and with no row the voucher keeps the value
                                    // it was loaded or created with.
                                    SQLDirectReader ReaderCheckClient =
                                        new SQLDirectReader((ctx as ContexteMetier).Pool,
                                                            string.Format(
                                                                "SELECT distinct m.no_membre FROM membre AS m LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) LEFT JOIN code AS co ON(co.no_code = cc.no_code) WHERE co.code IN({0}) AND ({1})",
                                                                StringSQL.GenerationINCote(ListeStr[9].Split(',')),
                                                                ConditionCode.RetourWhereClient("co")));
                                    ReaderCheckClient.DatasTraitment += delegate(SQLDirectReader Reader1,
                                                                                 SQLReaderResult SqlDataResult)
                                        {
                                            int NbrResult = 0;
                                            while (SqlDataResult.DataReader.Read())
                                            {
                                                Reader1.CancelCheck();
                                                Bon.No_Membre = SqlDataResult.DataReader.GetString(0);
                                                NbrResult++;
                                            }

                                            // Several owners flag the run as failed, but unlike
                                            // client lines the voucher is still written, attached
                                            // to the last member read.
                                            if (NbrResult > 1)
                                            {
                                                OutArgs.IsError = true;
                                                OutArgs.Message =
                                                    LoadPack.StringFormat(
                                                        "Plus d'un client sélection avec la liste de code suivant : {0}", ListeStr[9]);
                                            }
                                        };
                                    ReaderCheckClient.Execute((ctx as ContexteMetier).ProgressTraitment);

                                    #endregion

                                    // Voucher line layout: 1 emission date, 2 return date, 3
                                    // amount, 4 return count, 5 label, 6 validity date, 7
                                    // quarantine, 8 code, 9 owner card codes; empty dates in
                                    // fields 2 and 6 become DateTime.MinValue.
                                    Bon.Date_Emis = StringSQL.FromSQLDateTime(ListeStr[1]).Date;
                                    if (ListeStr[2] != "")
                                        Bon.Date_Retour = StringSQL.FromSQLDateTime(ListeStr[2]).Date;
                                    else
                                        Bon.Date_Retour = DateTime.MinValue;
                                    // Comma decimal separators are turned into dots before
                                    // conversion, e.g. "12,50" becomes "12.50".
                                    Bon.Montant = StringSQL.SQLToDecimal(ListeStr[3].Replace(',', '.'));
                                    // Convert.ToInt32 on a decimal rounds to the nearest integer
                                    // with ties to even, so 2.5 gives 2 and 3.5 gives 4.
                                    Bon.SetN_Retour(Convert.ToInt32(StringSQL.SQLToDecimal(ListeStr[4])));
                                    Bon.Libelle = ListeStr[5];
                                    if (ListeStr[6] != "")
                                        Bon.Date_Validite = StringSQL.FromSQLDateTime(ListeStr[6]).Date;
                                    else
                                        Bon.Date_Validite = DateTime.MinValue;
                                    // The integer is cast to TypeQuarantaine without a range
                                    // check, as for Sexe on client lines.
                                    Bon.Quarantaine = (TypeQuarantaine) Convert.ToInt32(ListeStr[7]);
                                    Bon.Code.Code = ListeStr[8];
                                    ListeIns.Add(Bon.InstructionWrite());

                                    #endregion

                                    #endregion

                                    break;
                            }
                            // Only voucher lines can push the queue past 20, since a client line
                            // flushes at 11; e.g. 21 consecutive voucher lines are sent together
                            // here.
                            if (ListeIns.Count > 20)
                            {
                                Operation LeOperation = new Operation {Instructions = {ListeIns}};
                                LeOperation.TraitementOperation(ctx, null, RepJob.OperationWay.Normal);
                                ListeIns.Clear();
                            }

                            #endregion
                        }

                        // Whatever remains at the end of a file is sent, so each file starts with
                        // an empty queue.
                        if (ListeIns.Count > 0)
                        {
                            Operation LeOperation = new Operation {Instructions = {ListeIns}};
                            LeOperation.TraitementOperation(ctx, null, RepJob.OperationWay.Normal);
                            ListeIns.Clear();
                        }
                    }
                    finally
                    {
                        // The file is closed even when a line throws, before the exception reaches
                        // the outer catch.
                        Reader.Close();
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any exception, from the transfer, a malformed field or a database call, ends the
                // run here with the full exception text; batches already sent are not undone here
                // and instructions still queued are dropped.
                OutArgs.IsError = true;
                OutArgs.Message = Ex.ToString();
            }

            #endregion
        }

        /// <summary>
        /// Merges the incoming card codes into Carte and sets its dates, type and points. Existing
        /// codes are kept, codes not yet present are added, and an entry with an empty code is
        /// removed; one code carrying the _CodeDeb prefix is enough to make it a points card.
        /// </summary>
        private void CarteModif(TCarte Carte, string[] Codes, string DateCreation, string DateValidation,
                                string N_Point)
        {
            bool estUneCartePoint = false;
            var ListeCode = new Dictionary<string, TCodeCarte>();
            // Indexes existing code entries by their code text; when two entries share a code, the
            // first one is kept.
            foreach (TCodeCarte CodeCarte in Carte.CodeCartes)
            {
                if (!ListeCode.ContainsKey(CodeCarte.Code.Code))
                {
                    ListeCode.Add(CodeCarte.Code.Code, CodeCarte);
                }
            }
            // Only the entry indexed under the empty code is removed, since the dictionary holds
            // one entry per code.
            if (ListeCode.ContainsKey(""))
            {
                Carte.CodeCartes.Remove(ListeCode[""]);
            }

            List<string> ACreer = new List<string>();
            foreach (string CodeStr in Codes)
            {
                // Codes shorter than 13 characters are left-padded with zeros first, e.g.
                // "991234567890" becomes "0991234567890" and its prefix "099" matches; a code of
                // 13 characters or more is compared on its own first three.
                if (CodeStr.PadLeft(13, '0').Substring(0, 3) == _CodeDeb)
                {
                    estUneCartePoint = true;
                }
                if (!ListeCode.ContainsKey(CodeStr))
                {
                    ACreer.Add(CodeStr);
                }
            }

            foreach (string NewCode in ACreer)
            {
                var CodeCarte = new TCodeCarte();
                CodeCarte.No_Carte = Carte.No_Interne;
                CodeCarte.Code.Code = NewCode;
                Carte.CodeCartes.Add(CodeCarte);
            }

            // On indique les dates 
            Carte.Date_Emit = StringSQL.FromSQLDateTime(DateCreation);
            // Points card: configured card type, points from field 24 rounded through
            // Convert.ToInt32, and a validity cut to the day, where a value equal to new
            // DateTime(1800, 1, 1) is replaced by DateTime.MinValue. Other cards get the default
            // type and keep their points and validity. Date_Emit, set above, keeps its time part.
            if (estUneCartePoint)
            {
                Carte.No_TypeCarte = _Configuration.No_Type_Carte;
                Carte.N_Point = Convert.ToInt32(StringSQL.SQLToDecimal(N_Point));
                Carte.Date_Validite = StringSQL.FromSQLDateTime(DateValidation).Date;
                if (Carte.Date_Validite.CompareTo(new DateTime(1800, 1, 1)) == 0)
                    Carte.Date_Validite = DateTime.MinValue;
            }
            else
            {
                Carte.No_TypeCarte = Clients.OptionClient.CarteDefaut;
            }
        }

        /// <summary>
        /// Accepts only files named clients.csv, compared after lowercasing, so "Clients.CSV"
        /// passes and "clients.csv.zip" does not.
        /// </summary>
        private bool _ControleMapp(string fichier)
        {
            return fichier.ToLower() == "clients.csv";
        }

        /// <summary>
        /// Permet de tronquer un champ pour qu'il est la bonne taile à l'insertion
        /// </summary>
        protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
        {
            // The column size Taille is converted to int and the value cut to it, e.g. with Taille
            // 30 a 45-character name keeps its first 30 characters and a 12-character one is
            // unchanged; a null value throws.
            return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
        }
    }
}
