/*
 * Imports sales movement files as till sales. Files are fetched from an FTP host or a local folder
 * into a fresh work folder and can be zipped into an archive first. Each file's vte lines are then
 * grouped into a header per store and date, one till numbered 0, debits in order of first
 * appearance, and detail lines. For each debit the code finds or creates the sales header and sale
 * line in the database, fills or reuses its details and one payment, sends the instructions
 * through the replicator and checks that payments equal details. It then recalculates that day for
 * the store and till. Afterwards the source files can be deleted and the work folder is removed,
 * and every message gathers in one buffer that becomes OutArgs.Message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

using norteRo.Metier.Mouvement;
using mellaNia.Common;
using mellaNia.Utilitaire;
using mellaNia.EDI;
using norroZo.Utilitaire;

using LoadResources;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using GestionBase.ClassWrite;
using NetworkLayer.Utilitaires;
using RepCommon;
using TTypeCode = RepCommon.Constantes.TypeCode;
using TemplateObjet;

namespace obraVel
    {
    /// <summary>
    /// Scheduled task run with CronArgsVte settings. Run does all the work; the private helpers and
    /// nested classes serve it alone.
    /// </summary>
    public class TacheVte: CronTacheWithArgs<CronArgsVte>
        {
        /// <summary>
        /// Buffer shared by Message and MessageErr. Both append to it, so errors and information
        /// appear interleaved in the order they happened.
        /// </summary>
        private StringBuilder message = new StringBuilder();
        /// <summary>
        /// Store mapping keyed by the trimmed, lower-cased mapping text from the configuration. Run
        /// refills it at the start of each run.
        /// </summary>
        private Dictionary<string, CronArgsPririfen.MapMagasin> _DicMapp = new Dictionary<string, CronArgsPririfen.MapMagasin>();
        /// <summary>
        /// Static, so the counter is shared by every instance in the process and keeps growing
        /// across runs. It makes archive names unique.
        /// </summary>
        private static int CptArchive;

        /// <summary>
        /// Any exception stops the run and is reported through OutArgs.IsError and OutArgs.Message
        /// rather than thrown. Files and debits handled before the failure have already been sent
        /// to the replicator.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
            {
            OutArgs.IsError = false;
            try
                {
                // Rebuilt on each run so that configuration changes take effect. Duplicate mapping
                // keys make Add throw, and the empty catch swallows that, so the first entry with
                // a given key wins.
                _DicMapp.Clear();
                foreach(CronArgsPririfen.MapMagasin map in this._Configuration.MappingMagasin)
                    {
                    try
                        {
                        _DicMapp.Add(map.Mapping.Trim().ToLower(), map);
                        }
                    catch
                        {
                        }
                    }
                //// Recuperation de fichier import sur server /////
                Dictionary<string, string> ListFichier = new Dictionary<string, string>();
                // Work folder under the process's current directory, named after the licence so
                // that separate licences do not share files.
                string ImportPath = Environment.CurrentDirectory + "\\TempImport-" + ctx.Daemon.Licence.Name;
                DirectoryInfo localTemp = null; 
                // A folder left by an earlier run, including one from a failed run, is deleted and
                // created again. Only files fetched in this run are then found when the folder is
                // listed below.
                if(Directory.Exists(ImportPath))
                    {
                    localTemp = new DirectoryInfo(ImportPath);
                    IOPlus.DeleteDossier(ImportPath);
                    }
                localTemp = Directory.CreateDirectory(ImportPath);

                // A non-empty host selects FTP. Otherwise the path of the URL is read as a local
                // or network folder.
                if(_Configuration.URL.Host != "")
                    {
                    FtpClient ftpClient = new FtpClient(ctx.Daemon.Config.Proxy);
                    ftpClient.URL = this._Configuration.URL;
                    ftpClient.Login(ctx.ProgressTraitment);
                    try
                        {
                        foreach(string name in ftpClient.GetFileList(ctx.ProgressTraitment))
                            {
                            string CheminLocal = ImportPath + "\\" + name;
                            // A name is fetched only once. It must pass the prefix test in
                            // _ControleMapp, and its local path must stay inside the work folder:
                            // a listed name such as ..\x.txt resolves outside it and is skipped.
                            if(!ListFichier.ContainsKey(name) && _ControleMapp(name) && EstDansDossier(ImportPath, CheminLocal))
                                {
                                ListFichier.Add(name, "");
                                ftpClient.Download(ctx.ProgressTraitment, name, CheminLocal);
                                }
                            }
                        }
                    finally
                        {
                        // Closed in finally, so the connection is released even when a download
                        // throws.
                        ftpClient.Close();
                        }
                    }
                else
                    {
                    // The configured path is normalised in place: slashes become backslashes and
                    // trailing separators are removed, so in/sales/ becomes in\sales. The change
                    // stays on _Configuration for the rest of the run.
                    _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', '\\').TrimEnd('\\');
                    DirectoryInfo localImport = new DirectoryInfo(_Configuration.URL.Path);
                    foreach(FileInfo info in localImport.GetFiles())
                        {
                        if(!ListFichier.ContainsKey(info.Name) && _ControleMapp(info.Name))
                            {
                            ListFichier.Add(info.Name, "");
                            // Overwrite is allowed, although the work folder was just recreated
                            // and should hold no older copy.
                            info.CopyTo(ImportPath + "\\" + info.Name, true);
                            }
                        }
                    }

                // Receives the names gathered so far. Whatever this call leaves in the work folder
                // is what the rest of the run reads.
                Extracteur.DecompressionLocal(ImportPath, ListFichier, null);

                //// variable choppé dans le fichier uniquement pour etre sur et reaffecter lors de l'archivage 
                ////le fichier ou il sont intialement
                ListFichier.Clear();
                // The list is rebuilt from the folder itself, files only. Parsing, archiving and
                // source deletion therefore all use the names present after the call above, not
                // the names that were fetched.
                foreach(FileSystemInfo info in localTemp.GetFileSystemInfos())
                    {
                    if((info.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                        ListFichier.Add(info.Name, "");
                        }
                    }

                // Archiving happens before any parsing, so a file is archived even when its import
                // fails later.
                if(_Configuration.Archive)
                    {
                    string Temp = "";
                    /// archivage
                    if(_Configuration.CheminArchive != "")
                        {
                        // A configured archive path written with forward slashes is converted to
                        // the platform separator.
                        Temp = _Configuration.CheminArchive.Replace('/', Path.DirectorySeparatorChar);
                        }
                    else
                        {
                        // Default archive folder: Archive-<licence name> under the user's local
                        // application data.
                        Temp = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "Archive-" + ctx.Daemon.Licence.Name);
                        }
                    if(!Directory.Exists(Temp))
                        {
                        Directory.CreateDirectory(Temp);
                        this.Message(LoadPack.StringFormat("Création du dossier {0}", Temp));
                        }

                    // The archive name joins a sortable timestamp with the counter. The colons of
                    // the time, e.g. 12:30:05, become 12.30.05 because Windows file names cannot
                    // hold colons. The counter keeps two archives made in the same second apart.
                    string TempoPath = Temp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + LoadPack.StringFormat("Archive-{0:s}-{1}.zip", DateTime.Now, CptArchive++).Replace(':', '.');
                    this.Message(LoadPack.StringFormat("Création de l'archive : {0}", TempoPath));
                    using(FileStream fs = new FileStream(TempoPath, FileMode.OpenOrCreate))
                        {
                        using(ZipSecurizedArchive zip = new ZipSecurizedArchive(fs))
                            {
                            zip.Password = null; ;
                            foreach(string key in ListFichier.Keys)
                                {
                                // The key is the name as listed in the folder, so the file is
                                // read under that exact name.
                                zip.AddFile(ImportPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + key, key);
                                }
                            }
                        }
                    }

                ctx.Pool.BaseSchema.ReturnObject("membre").Champs.ReturnObject("nom");

                // Each file is parsed and written on its own, since headers are grouped only
                // within one file. When two files share a store and date, the second pass finds
                // the header the first one created.
                foreach(string file in ListFichier.Keys)
                    {
                    Dictionary<string, EntVente> DEntVte = new Dictionary<string, EntVente>();
                    using(StreamReader sr = new StreamReader(ImportPath + "\\" + file))
                        {
                        while(!sr.EndOfStream)
                            {
                            // Fields are read by position: 1 store code, 3 record type, 4 debit
                            // number, 5 date, 7 barcode, 8 quantity, 9 unit price, 10 price
                            // adjustment. A line with fewer fields throws, and the outer catch
                            // then ends the whole run.
                            List<string> Datas = (LecteurFile.AvSplit(sr.ReadLine(), TSeparateur.Point));

                            // Only lines whose type field is vte, in any letter case, are
                            // imported. Every other line is ignored.
                            if(Datas[3].ToLower() == "vte")
                                {
                                // Every sale goes to till 0, so each header holds exactly one till
                                // entry.
                                int NCaisse = 0;
                                string No_Mag = Datas[1];
                                string No_Debit = Datas[4];
                                string Date = Datas[5];
                                string Ean13 = Datas[7];
                                string Qte = Datas[8];
                                string PVU = Datas[9];
                                string PVT = Datas[10];
                                // The header key uses the raw store and date text, e.g. store 12
                                // and date D give 12-D. Spaces and case in the store code count
                                // here, even though the mapping lookup ignores them.
                                string IndexEntVte = string.Format("{0}-{1}", No_Mag, Date);
                                if(!DEntVte.ContainsKey(IndexEntVte))
                                    {
                                    // An unmapped store logs an error and skips the line. No
                                    // header is stored for it, so every later line of that store
                                    // logs the error again.
                                    if(!_DicMapp.ContainsKey(No_Mag.Trim().ToLower()))
                                        {
                                        this.MessageErr(LoadPack.StringFormat("Magasin {0} inconnu", No_Mag));
                                        continue;
                                        }

                                    EntVente ent = new EntVente();
                                    ent.No_Magasin = this._DicMapp[No_Mag.Trim().ToLower()].No_Magasin;
                                    // The date must start with eight digits in year, month, day
                                    // order.
                                    ent.Date_Vte = DeFormatDate(Date);

                                    EntCaisse caisse = new EntCaisse();
                                    caisse.Caisse = NCaisse;
                                    ent.DCaisse.Add(NCaisse, caisse);
                                    DEntVte.Add(IndexEntVte, ent);
                                    }

                                // A debit number seen for the first time in this till gets the
                                // next sequence value, shifted left by 14 bits. The first debit
                                // gets 1<<14 = 16384 and the second 32768, which leaves the low 14
                                // bits clear. The debit number in the file only identifies the
                                // debit and is not stored.
                                if(!DEntVte[IndexEntVte].DCaisse[NCaisse].ListDebit.ContainsKey(No_Debit))
                                    {
                                    DebitVente debit = new DebitVente();
                                    DEntVte[IndexEntVte].DCaisse[NCaisse].MaxDebit++;
                                    debit.N_Debit = DEntVte[IndexEntVte].DCaisse[NCaisse].MaxDebit << 14;
                                    DEntVte[IndexEntVte].DCaisse[NCaisse].ListDebit.Add(No_Debit, debit);
                                    }

                                DetailVente detail = new DetailVente();
                                detail.Ean13 = Ean13;
                                // The file quantity is negated and the unit price taken as an
                                // absolute value. Quantity 2 and unit price -10 give Qte -2 and
                                // PVU 10.
                                detail.Qte = Convert.ToInt32(Qte) * -1;
                                detail.PVU = Math.Abs(StringSQL.SQLToDecimal(PVU));

                                // A price field of exactly .00 means no adjustment, so PVT = PVU *
                                // Qte. Any other text is parsed and subtracted: with PVU 10, Qte
                                // -2 and a field parsing to 3, PVT = -20 - 3 = -23.
                                if(PVT == ".00")
                                    {
                                    detail.PVT = detail.PVU * detail.Qte;
                                    }
                                else
                                    {
                                    detail.PVT = (detail.PVU * detail.Qte) - StringSQL.SQLToDecimal(PVT);
                                    }

                                DEntVte[IndexEntVte].DCaisse[NCaisse].ListDebit[No_Debit].ListDetail.Add(detail);
                                // The debit total is the sum of its detail PVTs. It later becomes
                                // the payment amount, so a newly written debit balances.
                                DEntVte[IndexEntVte].DCaisse[NCaisse].ListDebit[No_Debit].Total += detail.PVT;
                                }
                            }
                        }
                    foreach(EntVente entvte in DEntVte.Values)
                        {
                        // Tax groups are cached per header because each one is built for this
                        // header's date and store. All debits of the header share the cache.
                        Dictionary<string, LGroupe_Taxe> DicGrp = new Dictionary<string, LGroupe_Taxe>();
                        foreach(EntCaisse caisse in entvte.DCaisse.Values)
                            {
                            if(caisse.ListDebit.Count > 0)
                                {
                                // A store missing from magasin gives an empty string, and a NULL
                                // code gives %nil%. Convert.ToInt32 throws on either, which ends
                                // the run in error.
                                entvte.Code_Magasin = Convert.ToInt32(DonneeMoiLeNoDe(ctx.ProgressTraitment, ctx.SqlConnection, string.Format("SELECT code_magasin FROM magasin WHERE no_magasin = '{0}'", EchappeSQL(entvte.No_Magasin))));

                                // Looks for an existing header by store, till and date. EchappeSQL
                                // doubles the single quotes in the store value so that it stays
                                // inside its quoted literal.
                                SQLDirectReader sql = new SQLDirectReader(ctx.SqlConnection, string.Format("SELECT no_entvte, cloture FROM entvte WHERE no_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}' ", EchappeSQL(entvte.No_Magasin), caisse.Caisse, StringSQL.FormatSQLDate(entvte.Date_Vte)));
                                sql.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    string Td = "";
                                    if(SqlDataResult.DataReader.Read())
                                        {
                                        Td = SqlDataResult.DataReader.GetString(0);
                                        // A closed day only logs an error. Its header number is
                                        // still used, and the debits are still written into it.
                                        if(SqlDataResult.DataReader.GetBoolean(1))
                                            {
                                            this.MessageErr(LoadPack.StringFormat("Journée de vente du {0:d} du magasin [MAG({1})] de la caisse {2} est clôturée ", entvte.Date_Vte, entvte.Code_Magasin,caisse.Caisse));
                                            }
                                        }
                                    // With no header yet, one is inserted through the replicator
                                    // for this store, and its internal number is read back from
                                    // the returned NoReturns under entvte.
                                    if(Td == "")
                                        {
                                        Instruction instruc = new InstructionInsert("entvte", new Field[] 
                                        {
                                        new Field("no_magasin", entvte.No_Magasin),
                                        new Field("caisse", caisse.Caisse),
                                        new Field("date_vte", entvte.Date_Vte),
                                        new Field("libelle", LoadPack.Translate("Importation des ventes"))
                                        });
                                        Td = SendToReplicateur(ctx, instruc, entvte.No_Magasin).ReturnNo_Interne("entvte");
                                        }

                                    // Set inside the callback, so it is available only after
                                    // Execute returns. Every later query and line for this till
                                    // depends on it.
                                    caisse.No_EntVte = Td;
                                };
                                sql.Execute(ctx.ProgressTraitment);

                                // The country is needed only when an existing sale line is
                                // reloaded.
                                string No_Pays = DonneeMoiLeNoDe(ctx.ProgressTraitment, ctx.SqlConnection, string.Format("SELECT no_pays FROM magasin WHERE no_magasin = '{0}'", EchappeSQL(entvte.No_Magasin)));

                                foreach(DebitVente debit in caisse.ListDebit.Values)
                                    {
                                    // Positional cursors into the stored line: file detail i
                                    // overwrites stored detail i. After the loop, the entries
                                    // beyond each cursor are voided.
                                    int InLigVte = 0;
                                    int InModReg = 0;
                                    // Finds an existing sale line by masking the low 14 bits with
                                    // ~16383, which keeps only the sequence part. A stored n_debit
                                    // of 16384 + k therefore matches debit 16384 for any k below
                                    // 16384.
                                    string No_LigVte = DonneeMoiLeNoDe(ctx.ProgressTraitment, ctx.SqlConnection, string.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit & {2} = '{1}'", EchappeSQL(caisse.No_EntVte), debit.N_Debit, (~(long)16383)));
                                    // True when there is no stored line, or when modification is
                                    // allowed. A stored debit with ModifVte off is left untouched
                                    // but still counts in the progress stats below.
                                    if((No_LigVte != "" && this._Configuration.ModifVte) || No_LigVte == "")
                                        {
                                        LGroupe_Taxe groupe = null;
                                        TLigVte ligv = null;

                                        if(No_LigVte != "" && this._Configuration.ModifVte)
                                            {
                                            // Reloads the stored line with its details and
                                            // payments, and flags it so that writing treats it as
                                            // a modified debit.
                                            ligv = TLigVte.CreateOnLigVte(No_LigVte, No_Pays, new TLigVte.TInfoEntete(entvte.Date_Vte, entvte.No_Magasin, caisse.Caisse, entvte.Code_Magasin, NoProfil), new TLigVte.TOptionMaj(false, false, ctx.UserParam.Comportement.RbRemise, ctx.UserParam.Comportement.DateDActivation, ctx.UserParam.Comportement.TailleDecimal), ctx);
                                            ligv.ModificationDebit = true;
                                            }
                                        else
                                            {
                                            ligv = new TLigVte(new TLigVte.TInfoEntete(entvte.Date_Vte, entvte.No_Magasin, caisse.Caisse, entvte.Code_Magasin, NoProfil), new TLigVte.TOptionMaj(false, false, ctx.UserParam.Comportement.RbRemise, ctx.UserParam.Comportement.DateDActivation, ctx.UserParam.Comportement.TailleDecimal));
                                            }

                                        ligv.No_EntVte = caisse.No_EntVte;
                                        // The written debit number is the sequence value plus the
                                        // environment's NUR. NUR lands in the low bits that the
                                        // lookup above masks out.
                                        ligv.N_Debit = (debit.N_Debit + ctx.Daemon.Environment.NUR).ToString();
                                        ligv.No_Vendeur = _Configuration.No_Vendeur;

                                        foreach(DetailVente detvente in debit.ListDetail)
                                            {
                                            bool Nouveau = false;
                                            if(detvente.Ean13 != "")
                                                {
                                                // Barcode lookup over UPC and EAN codes. It joins
                                                // down to the model's tax group and the criterion,
                                                // and to an article of this store only; with no
                                                // article for the store, column 3 is NULL.
                                                SQLDirectReader rcode = new SQLDirectReader(ctx.SqlConnection, string.Format("SELECT co.no_code, m.no_groupe_taxe, c.no_critmod, a.no_article FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = '{3}') WHERE co.code = '{0}' AND (co.type = '{1}' OR co.type = '{2}')", EchappeSQL(detvente.Ean13), (int)TTypeCode.UPC, (int)TTypeCode.EAN, EchappeSQL(entvte.No_Magasin)));
                                                rcode.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                                {
                                                    if(!SqlDataResult.DataReader.Read())
                                                        {
                                                        // With no matching code the barcode is cleared, and
                                                        // the detail is written below as an uncoded line of
                                                        // the configured sub-family.
                                                        detvente.Ean13 = "";
                                                        }
                                                    else
                                                        {
                                                        detvente.No_Groupe_Taxe = SqlDataResult.DataReader.GetString(1);
                                                        detvente.No_CritMod = SqlDataResult.DataReader.GetString(2);
                                                        // A NULL article keeps the %nil% default from
                                                        // DetailVente.
                                                        if(!SqlDataResult.DataReader.IsDBNull(3))
                                                            {
                                                            detvente.No_Article = SqlDataResult.DataReader.GetString(3);
                                                            }
                                                        }
                                                };
                                                rcode.Execute(ctx.ProgressTraitment);

                                                // Each tax group is loaded once per header through a
                                                // raw reader callback, and DicGrp serves it from
                                                // then on.
                                                if(detvente.No_Groupe_Taxe != "")
                                                    {
                                                    if(DicGrp.ContainsKey(detvente.No_Groupe_Taxe))
                                                        {
                                                        groupe = DicGrp[detvente.No_Groupe_Taxe];
                                                        }
                                                    else
                                                        {
                                                        SQLDirectReader sqlGrp = new SQLDirectReader(ctx.SqlConnection);
                                                        sqlGrp.RawTraitement += delegate(SQLDirectReader Reader)
                                                        {
                                                            groupe = LGroupe_Taxe.CreateOnGroupe_Taxe(detvente.No_Groupe_Taxe, entvte.Date_Vte, entvte.No_Magasin, Reader);
                                                        };
                                                        sqlGrp.Execute(ctx.ProgressTraitment);

                                                        DicGrp.Add(detvente.No_Groupe_Taxe, groupe);
                                                        }
                                                    }
                                                }
                                            TDetVte dl = null;
                                            // When modifying, the stored detail at the same
                                            // position is reused. A new detail is created once the
                                            // file holds more details than the stored line.
                                            if(No_LigVte != "" && this._Configuration.ModifVte)
                                                {
                                                if(InLigVte >= ligv.DetVtes.Count)
                                                    {
                                                    dl = new TDetVte();
                                                    Nouveau = true;
                                                    }
                                                else
                                                    {
                                                    dl = ligv.DetVtes[InLigVte];
                                                    }
                                                }
                                            else if(No_LigVte == "")
                                                {
                                                dl = new TDetVte();
                                                Nouveau = true;
                                                }
                                            if(detvente.Ean13 == "")
                                                {
                                                // An uncoded detail takes its taxes from the group
                                                // of the configured sub-family. Article and
                                                // criterion become %nil%, the same marker that
                                                // DonneeMoiLeNoDe returns for NULL.
                                                string No_GrpTaxe = DonneeMoiLeNoDe(ctx.ProgressTraitment, ctx.SqlConnection, string.Format("SELECT no_groupe_taxe FROM sous_famille WHERE no_sous_famille = '{0}'", EchappeSQL(_Configuration.No_Sous_Famille)));
                                                if(DicGrp.ContainsKey(No_GrpTaxe))
                                                    {
                                                    groupe = DicGrp[No_GrpTaxe];
                                                    }
                                                else
                                                    {
                                                    SQLDirectReader sqlGrp = new SQLDirectReader(ctx.SqlConnection);
                                                    sqlGrp.RawTraitement += delegate(SQLDirectReader Reader)
                                                    {
                                                        groupe = LGroupe_Taxe.CreateOnGroupe_Taxe(No_GrpTaxe, entvte.Date_Vte, entvte.No_Magasin, Reader);
                                                    };
                                                    sqlGrp.Execute(ctx.ProgressTraitment);

                                                    DicGrp.Add(No_GrpTaxe, groupe);
                                                    }
                                                dl.No_Sous_Famille = _Configuration.No_Sous_Famille;
                                                dl.No_Article = "%nil%";
                                                dl.No_Critmod = "%nil%";
                                                }
                                            else
                                                {
                                                // A coded detail carries the barcode, the article
                                                // found for this store (or %nil%) and the criterion.
                                                dl.Code = detvente.Ean13;
                                                dl.No_Article = detvente.No_Article;
                                                dl.No_Critmod = detvente.No_CritMod;
                                                }

                                            dl.Quarantaine = TypeQuarantaine.Ok;
                                            dl.Heure = detvente.Heure;
                                            dl.No_Vendeur = _Configuration.No_Vendeur;
                                            dl.PAMP = detvente.Pamp;
                                            dl.PV = detvente.PVU;
                                            dl.QT_Vte = detvente.Qte;
                                            dl.TypeVente = TTypeVente.Fermee;
                                            dl.PVT = detvente.PVT;
                                            // One of the branches above must have set groupe,
                                            // since its taxes are read here.
                                            dl.SetTaxes(groupe.Taxes);
                                            dl.Quarantaine = TypeQuarantaine.Ok;
                                            // With SansModifStock the detail gets OpMaj.Corrige,
                                            // the same mark given to voided details below.
                                            if(this._Configuration.SansModifStock)
                                                {
                                                dl.MAJ = OpMaj.Corrige;
                                                }
                                            // Only new details are appended and linked to the
                                            // line's internal number. Reused ones are already in
                                            // DetVtes.
                                            if(Nouveau)
                                                {
                                                ligv.DetVtes.Add(dl);
                                                dl.No_LigVte = ligv.No_Interne;
                                                }

                                            InLigVte++;
                                            }

                                        TModReg modReg = null;

                                        // Each debit gets one payment. InModReg is still 0 here,
                                        // so a modified line reuses its first stored payment and a
                                        // new line gets a new one.
                                        if(No_LigVte != "" && this._Configuration.ModifVte)
                                            {
                                            if(InModReg >= ligv.ModRegs.Count)
                                                {
                                                modReg = new TModReg();
                                                }
                                            else
                                                {
                                                modReg = ligv.ModRegs[InModReg];
                                                }
                                            }
                                        else if(No_LigVte == "")
                                            {
                                            modReg = new TModReg();
                                            }

                                        if(modReg != null)
                                            {
                                            // The payment method is the reglement row whose
                                            // type_reg is rg. Its details are then loaded for the
                                            // sale date.
                                            modReg.No_Reglement = DonneeMoiLeNoDe(ctx.ProgressTraitment, ctx.SqlConnection, string.Format("SELECT no_reglement FROM reglement WHERE type_reg = '{0}'", "rg"));
                                            SQLDirectReader sqlMod = new SQLDirectReader(ctx.SqlConnection);
                                            sqlMod.RawTraitement += delegate(SQLDirectReader Reader)
                                            {
                                                TReglement rg = TReglement.CreateOnReglement(modReg.No_Reglement, entvte.Date_Vte, Reader);
                                                modReg.SetReglement(rg);
                                            };
                                            sqlMod.Execute(ctx.ProgressTraitment);
                                            modReg.Date_Dif = DateTime.MinValue;
                                            // The payment amount equals the debit total built from
                                            // the file.
                                            modReg.Rg = debit.Total;
                                            modReg.ValeurDevise = decimal.Zero;
                                            modReg.Quarantaine = TypeQuarantaine.Ok;

                                            // The payment is added to the list only when it was
                                            // not reused from it.
                                            if(InModReg >= ligv.ModRegs.Count || ligv.ModRegs[InModReg] != modReg)
                                                ligv.ModRegs.Add(modReg);
                                            modReg.No_LigVte = ligv.No_Interne;
                                            }

                                        InModReg++;

                                        ///////// passage en dommages les lignes qui ne sont plus presente
                                        if(InLigVte < ligv.DetVtes.Count)
                                            {
                                            // Stored details past the last file detail are voided:
                                            // quantity and PVT drop to 0 and they are flagged
                                            // damaged with Corrige. They stay on the line but add
                                            // nothing to its total.
                                            for(int i = InLigVte; i < ligv.DetVtes.Count; i++)
                                                {
                                                TDetVte dL = ligv.DetVtes[i];
                                                dL.MAJ = OpMaj.Corrige;
                                                dL.NoMAJ = false;
                                                dL.Quarantaine = TypeQuarantaine.Endomage;
                                                dL.QT_Vte = 0;
                                                dL.PVT = decimal.Zero;
                                                }
                                            }
                                        if(InModReg < ligv.ModRegs.Count)
                                            {
                                            // Stored payments after the first are voided in the
                                            // same way, so only the one payment counts.
                                            for(int i = InModReg; i < ligv.ModRegs.Count; i++)
                                                {
                                                TModReg dM = ligv.ModRegs[i];
                                                dM.Quarantaine = TypeQuarantaine.Endomage;
                                                dM.Rg = decimal.Zero;
                                                dM.ValeurDevise = decimal.Zero;
                                                }
                                            }

                                        // The line turns its changes into instructions, and they
                                        // are sent only when there is at least one.
                                        Instructions ins = ligv.InstructionWrite();

                                        if(ins.Count > 0)
                                            SendToReplicateur(ctx, ins, entvte.No_Magasin);

                                        // Totals are taken after voiding, so voided details and
                                        // payments contribute 0. A mismatch only logs the debit,
                                        // date, store code and till, because the data has already
                                        // been sent.
                                        decimal Total_Ligvte = decimal.Zero;
                                        foreach(TDetVte det in ligv.DetVtes)
                                            {
                                            Total_Ligvte += det.PVT;
                                            }

                                        decimal Total_ModeReg = decimal.Zero;
                                        foreach (TModReg modeg in ligv.ModRegs)
                                            {
                                            Total_ModeReg += modeg.Rg;
                                            }

                                        if(Total_ModeReg != Total_Ligvte)
                                            {
                                            this.MessageErr(LoadPack.StringFormat("Erreur débit {0} à la date du {1:d} du magasin [MAG({2})] de la caisse {3} est déséquilibré ", ProcedureFormatage.PCode(ctx.UserParam, null, ligv.N_Debit), entvte.Date_Vte, entvte.Code_Magasin, caisse.Caisse));
                                            }

                                        }
                                    // Counted once per debit, whether it was written or skipped.
                                    ctx.ProgressTraitment.Stats.CurrentNbMade++;
                                    }

                                // Once every debit of the till is handled, the day is recalculated
                                // for one store, one till and one date, with the configured
                                // sub-family.
                                ParameCaisse parame = new ParameCaisse();
                                parame.DateDeb = entvte.Date_Vte;
                                parame.DateFin = entvte.Date_Vte;
                                List<string> LMap = new List<string>();
                                LMap.Add(entvte.No_Magasin);
                                parame.ListMagasin = LMap;
                                parame.CaisseDeb = caisse.Caisse;
                                parame.CaisseFin = caisse.Caisse;
                                parame.AllCaisse = false;
                                parame.OptionAuto = ParameCaisse.TOptionAuto.Automatique;
                                parame.No_SousFamille = _Configuration.No_Sous_Famille;
                                List<int> LMag = new List<int>();
                                parame.ListMagasinTra = LMag;
                                parame.Retour = true;

                                // This choice overrides the mode set above: Automatique with
                                // ForceMAJ, Queuevide without it.
                                if(_Configuration.ForceMAJ)
                                    {
                                    parame.OptionAuto = ParameCaisse.TOptionAuto.Automatique;
                                    }
                                else
                                    {
                                    parame.OptionAuto = ParameCaisse.TOptionAuto.Queuevide;
                                    }

                                MAJJournee mJournee = new MAJJournee(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection, parame);
                                // Runs once per till and header, so a file with several dates
                                // triggers several recalculations.
                                mJournee.MettreAJour();

                                } //// fin de if caisse ccontient des debits ///

                            } //// fin FOR caisse ////
                        } //// entvte //// 
                    } //// file
                //// suppression du ou des fichier si option cochée /////
                if(_Configuration.Suppression)
                    {
                    // Deletion uses the names rebuilt from the work folder, on the same host or
                    // folder the files came from.
                    if(_Configuration.URL.Host != "")
                        {
                        FtpClient ftpClient = new FtpClient(ctx.Daemon.Config.Proxy);
                        ftpClient.URL = this._Configuration.URL;
                        ftpClient.Login(ctx.ProgressTraitment);
                        try
                            {
                            foreach(string filename in ListFichier.Keys)
                                {
                                ftpClient.DeleteRemoteFile(ctx.ProgressTraitment, filename);
                                }
                            }
                        finally
                            {
                            ftpClient.Close();
                            }
                        }
                    else
                        {
                        // Normalised again, this time with the platform separator, before each
                        // file is deleted.
                        _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                        foreach(string filename in ListFichier.Keys)
                            {
                            File.Delete(_Configuration.URL.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + filename);
                            }
                        }
                    }
                // Reached only on success. After a failure the folder stays until the next run
                // clears it at the start.
                IOPlus.DeleteDossier(localTemp);
                OutArgs.Message = message.ToString();
                }
            catch(Exception ex)
                {
                OutArgs.IsError = true;
                // The exception text follows the messages gathered before the failure.
                OutArgs.Message = message.ToString() + "\n" + ex.ToString();
                }
            }

        /// <summary>
        /// Reads year, month and day from the first eight characters. A shorter string throws,
        /// non-digits make the conversion throw, and any later characters are ignored.
        /// </summary>
        private DateTime DeFormatDate(string date)
            {
            return new DateTime(Convert.ToInt32(date.Substring(0, 4)), Convert.ToInt32(date.Substring(4, 2)), Convert.ToInt32(date.Substring(6, 2)));
            }

        private void MessageErr(string Donnee)
            {
            message.AppendLine(Donnee);
            }

        private void Message(string Donnee)
            {
            message.AppendLine(Donnee);
            }

        /// <summary>
        /// True only when MappingMagasin has at least one entry and the first ten characters of the
        /// file name, lower-cased, equal the fixed prefix. A name shorter than ten characters is
        /// compared whole and fails. The mapping entries themselves are never looked at.
        /// </summary>
        private bool _ControleMapp(string fichier)
            {
            bool Resultat = false;
            foreach(CronArgsPririfen.MapMagasin map in this._Configuration.MappingMagasin)
                {
                if(fichier.Substring(0, Math.Min(10, fichier.Length)).ToLower() == "mvtstyleco")
                    {
                    Resultat = true;
                    break;
                    }
                }
            return Resultat;
            }

        protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
            {
            // Cuts the text to the field's declared size: with Taille 5, ABCDEFG becomes ABCDE,
            // and shorter text is returned whole.
            return (Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length)));
            }

        private static bool EstDansDossier(string Dossier, string Chemin)
            {
            // Both paths are made absolute. The separator added to the folder stops a sibling such
            // as TempImport-Ax from matching TempImport-A. The comparison ignores case.
            string Base = Path.GetFullPath(Dossier).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Chemin).StartsWith(Base, StringComparison.OrdinalIgnoreCase);
            }

        private static string EchappeSQL(string Donnee)
            {
            // Doubles single quotes so the value can sit inside a quoted SQL literal. Null becomes
            // an empty string.
            return Donnee == null ? "" : Donnee.Replace("'", "''");
            }

        /// <summary>
        /// Returns the first column of the first row as text: an empty string when there is no row,
        /// and %nil% when the value is NULL. Callers compare against both markers.
        /// </summary>
        public string DonneeMoiLeNoDe(ProgressTraitment Source, IDbConnection SqlConnection, string SQL)
            {
            string No = "";
            SQLDirectReader sql = new SQLDirectReader(SqlConnection, SQL);
            sql.DatasTraitment += delegate(SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
            {
                if(SqlDataResult.DataReader.Read())
                    {
                    if(SqlDataResult.DataReader.IsDBNull(0))
                        {
                        No = "%nil%";
                        }
                    else
                        {
                        No = SqlDataResult.DataReader.GetString(0);
                        }
                    }
                else
                    {
                    No = "";
                    }
            };
            sql.Execute(Source);

            return No;
            }

        /// <summary>
        /// Wraps the instruction set in an operation aimed at one store, runs it on the current
        /// connection and returns the numbers it produced.
        /// </summary>
        private NoReturns SendToReplicateur(ContexteReplicateur ctx, Instructions ins, string No_Magasin)
            {
            Operation ope = new Operation();
            ope.Instructions.Add(ins);
            ope.No_Magasins = new string[] { No_Magasin };

            return (ope.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection));
            }

        /// <summary>
        /// Single-instruction form. Run uses its result to read the internal number of a newly
        /// inserted header.
        /// </summary>
        private NoReturns SendToReplicateur(ContexteReplicateur ctx, Instruction ins, string No_Magasin)
            {
            Operation ope = new Operation();
            ope.Instructions.Add(ins);
            ope.No_Magasins = new string[] { No_Magasin };
            return (ope.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection));
            }

        #region SubClass, struct, enum...

        /// <summary>
        /// One sale header per store and date in a file. DCaisse is keyed by till number.
        /// </summary>
        class EntVente
            {
            public DateTime Date_Vte = DateTime.MinValue;
            public string No_Magasin = "";
            public string Magasin = "";
            public int Code_Magasin;
            public Dictionary<int, EntCaisse> DCaisse = new Dictionary<int, EntCaisse>();
            }

        /// <summary>
        /// ListDebit is keyed by the debit number as written in the file. MaxDebit counts the
        /// distinct debits and feeds the shifted sequence numbers.
        /// </summary>
        class EntCaisse
            {
            public int Caisse;
            public string No_EntVte = "";
            public Dictionary<string, DebitVente> ListDebit = new Dictionary<string, DebitVente>();
            public long MaxDebit;
            }

        /// <summary>
        /// N_Debit holds the shifted sequence value, and Total the sum of the detail PVTs.
        /// </summary>
        class DebitVente
            {
            public long N_Debit;
            public decimal Total;
            public List<DetailVente> ListDetail = new List<DetailVente>();
            }

        /// <summary>
        /// Run never assigns Pamp or Heure, so details are written with 0 and DateTime.MinValue.
        /// No_CritMod and No_Article default to %nil% until a barcode match fills them.
        /// </summary>
        class DetailVente
            {
            public string Ean13 = "";
            public int Qte;
            public decimal Pamp;
            public decimal PVU;
            public decimal PVT;
            public DateTime Heure = DateTime.MinValue;
            public string No_Sous_Famille = "";
            public string Sous_Famille = "";
            public string No_CritMod = "%nil%";
            public string No_Article = "%nil%";
            public string No_Groupe_Taxe = "";
            }
        #endregion
        }
    }
