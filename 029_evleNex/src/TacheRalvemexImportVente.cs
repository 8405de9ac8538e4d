/*
 * Imports sales files into the sales tables in one scheduled run. Run gathers every file whose
 * name starts with "ventes" from an FTP server or a local folder into a fresh temporary folder,
 * then reads each file line by line. Field 0 of each line selects the record kind: "1" opens a
 * sale (till header, debit number, customer card), "2" adds an article detail and "3" adds a
 * payment. The sale being built lives in a local TLigVte that later lines fill, and WriteLigVte
 * writes it when the next "1" line starts or the file ends, after checking that details and
 * payments balance. An imbalance, an ambiguous customer, an unknown sub-family or an unknown
 * payment type stops the whole run, while an unknown store only skips its file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using norroZo.Utilitaire;
using GestionBase.ClassWrite;
using RepGestionSQL;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using System.IO;
using RepCommon;
using TypeCode = RepCommon.Constantes.TypeCode;
using LoadResources;
using RepGestionBase.Replication;
using mellaNia.EDI;
using GestionBase.ClassWrite.StuctureTable;
using mellaNia.Common;
using mellaNia.Utilitaire;

namespace evleNex
{
    /// <summary>
    /// Scheduled task typed on CronArgsRalvemexImportVente. Through _Configuration it reads the
    /// source URL, the vendor number stamped on sales and details, and the card type given to the
    /// cards it creates.
    /// </summary>
    public class TacheRalvemexImportVente : CronTacheWithArgs<CronArgsRalvemexImportVente>
    {
        /// <summary>
        /// Three-character prefix for the card codes this import handles. Codes are left-padded
        /// with zeros to 13 characters and the first three compared, so "0991234567890" matches,
        /// while "12345" becomes "0000000012345" and gives "000".
        /// </summary>
        public static string _CodeDeb = "099";
        /// <summary>
        /// Same padded-prefix test, applied to voucher codes on payment lines: a code starting with
        /// "098" makes the payment look up a voucher by that code.
        /// </summary>
        public static string _CodeDebBons = "098";
        private Dictionary<string, string> _Pays = new Dictionary<string, string>();

        /// <summary>
        /// Handles the whole import in one pass. A blocking error leaves with a plain return, so no
        /// later file is read, and any exception is caught at the end and reported with its full
        /// text. OutArgs.Message keeps only the last error set, so a missing store followed by a
        /// later error shows only the later one.
        /// </summary>
        protected override void Run(RepGestionBase.ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {

            OutArgs.IsError = false;
            try
            {
                Dictionary<string, string> ListeFichier = new Dictionary<string, string>();

                // Working folder for downloaded or copied files. It is emptied at each run so
                // files from a previous run are not imported again.
                String RepTmp = ctx.Daemon.Config.TmpPath + "ImportSed";

                DirectoryInfo dirdec = null;
                if (Directory.Exists(RepTmp))
                {
                    dirdec = new DirectoryInfo(RepTmp);


                    IOPlus.DeleteDossier(RepTmp);
                }

                // The folder is recreated here, and this dirdec is the one enumerated after
                // extraction.
                dirdec = Directory.CreateDirectory(RepTmp);

                // A non-empty host means the source is an FTP server. An empty host means URL.Path
                // names a local or network folder.
                if (_Configuration.URL.Host != "")
                {
                    FtpClient cnFtp = new FtpClient(ctx.Daemon.Config.Proxy);
                    cnFtp.URL = _Configuration.URL;
                    cnFtp.Login(ctx.ProgressTraitment);
                    try
                    {

                        // Only names passing _ControleMapp are downloaded, and the dictionary
                        // stops a name from being fetched twice if the listing repeats it.
                        foreach (String fileFtp in cnFtp.GetFileList(ctx.ProgressTraitment))
                        {
                            if (!ListeFichier.ContainsKey(fileFtp) && _ControleMapp(fileFtp))
                            {
                                ListeFichier.Add(fileFtp, "");
                                cnFtp.Download(ctx.ProgressTraitment, fileFtp, RepTmp + "\\" + fileFtp);
                            }

                        }
                    }
                    finally
                    {
                        // The connection is closed even when a download throws; the exception
                        // still reaches the outer catch.
                        cnFtp.Close();
                    }
                }
                else
                {
                    // Forward slashes become backslashes and trailing backslashes are removed, so
                    // "D:/depot/ventes/" becomes "D:\depot\ventes" and each file name is appended
                    // with a single separator. The normalised path is written back into the
                    // configuration.
                    _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', '\\').TrimEnd(new char[] { '\\' });
                    foreach (FileInfo fileLocalEtab in new DirectoryInfo(_Configuration.URL.Path).GetFiles())
                    {
                        if (!ListeFichier.ContainsKey(fileLocalEtab.Name) && _ControleMapp(fileLocalEtab.Name))
                        {
                            ListeFichier.Add(fileLocalEtab.Name, "");
                            // Copies with overwrite enabled, so a same-named file already in the
                            // temp folder does not make CopyTo throw.
                            fileLocalEtab.CopyTo(RepTmp + "\\" + fileLocalEtab.Name, true);
                        }

                    }
                }

                // The fetched names are passed to Extracteur.DecompressionLocal. The list is then
                // cleared and rebuilt from what the folder actually holds, so the files processed
                // are those present after this call, not the ones fetched.
                Extracteur.DecompressionLocal(RepTmp, ListeFichier, null);
                ListeFichier.Clear();
                foreach (FileSystemInfo fileEtab in dirdec.GetFileSystemInfos())
                {

                    // Subfolders are skipped; only plain files are read as sales files.
                    if ((fileEtab.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        ListeFichier.Add(fileEtab.Name, "");
                    }
                }

                // Schema descriptions of the member and address tables. The name and first-name
                // descriptions give the column sizes that ALaBonneTaille cuts new members' names
                // to.
                InfoTable itmembre = ctx.Pool.BaseSchema.ReturnObject("membre");
                InfoTable itadresse = ctx.Pool.BaseSchema.ReturnObject("adresses");

                DescriptionChamp dcIdent = itmembre.Champs.ReturnObject("ident");
                DescriptionChamp dcNom = itmembre.Champs.ReturnObject("nom");
                DescriptionChamp dcPrenom = itmembre.Champs.ReturnObject("prenom");
                DescriptionChamp dcMail = itmembre.Champs.ReturnObject("mail");
                DescriptionChamp dcTel1 = itmembre.Champs.ReturnObject("tel1");
                DescriptionChamp dcTel2 = itmembre.Champs.ReturnObject("tel2");
                DescriptionChamp dcadresse1 = itadresse.Champs.ReturnObject("adresse1");
                DescriptionChamp dcadresse2 = itadresse.Champs.ReturnObject("adresse2");
                DescriptionChamp dcadresse3 = itadresse.Champs.ReturnObject("adresse3");
                DescriptionChamp dccod_postal = itadresse.Champs.ReturnObject("code_postal");
                DescriptionChamp dcville = itadresse.Champs.ReturnObject("ville");
                DescriptionChamp dctel1_p = itadresse.Champs.ReturnObject("tel1");
                DescriptionChamp dcfax = itadresse.Champs.ReturnObject("fax");
                DescriptionChamp dcmdp = itadresse.Champs.ReturnObject("motdepasse ");

                // Each file is handled on its own, with its own tax-group cache, store and running
                // sale.
                foreach (String file in ListeFichier.Keys)
                {
                    StreamReader sr = new StreamReader(RepTmp + "\\" + file);
                    try
                    {
                        // Tax groups loaded for this file, keyed by group number, so each group is
                        // read from the database once per file.
                        Dictionary<string, LGroupe_Taxe> liste_Groupe = new Dictionary<string, LGroupe_Taxe>();
                        String no_magasin = "";
                        String no_pays = "";

                        int code_magasin = 0;
                        try
                        {
                            // The store code is the four characters after the "ventes" prefix, so
                            // "ventes0042_x.txt" gives 42. A name too short or not numeric there
                            // skips the file without reporting an error, and the finally block
                            // still closes the reader.
                            code_magasin = Convert.ToInt32(file.Substring(6, 4));
                        }
                        catch
                        {
                            continue;
                        }
                        // Resolves the store's internal number and country. If several rows match,
                        // the last one read wins.
                        SQLDirectReader SDRm = new SQLDirectReader(ctx.Pool, String.Format("SELECT no_magasin, no_pays FROM magasin WHERE code_magasin = {0}", code_magasin));
                        SDRm.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                        {
                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                no_magasin = SqlDataResult.DataReader.GetString(0);
                                no_pays = SqlDataResult.DataReader.GetString(1);
                            }
                        };
                        SDRm.Execute(ctx.ProgressTraitment);
                        // An unknown store flags the run as failed but only skips this file; later
                        // files are still imported.
                        if (no_magasin == "")
                        {
                            OutArgs.IsError = true;
                            OutArgs.Message = LoadPack.StringFormat("Le magasin {0} n'existe pas", code_magasin);
                            continue;
                        }

                        Instructions si = new Instructions();
                        // The sale currently being built. It stays null until the file's first "1"
                        // line, and "2" and "3" lines fill whichever sale the last "1" line
                        // opened.
                        TLigVte ligvte = null;

                        int caisse = 0;
                        DateTime datevte = DateTime.MinValue;

                        // CptDet counts the detail lines and CptReg the payment lines seen so far
                        // for the current sale. They are used to reuse an existing sale's details
                        // and payments in order, and WriteLigVte uses them to neutralise the ones
                        // the file no longer has.
                        int CptDet = 0;
                        int CptReg = 0;
                        // Shared by "2" and "3" lines. It marks the detail or payment object as
                        // newly created, so it must be appended to the sale.
                        bool CreateDetVte = false;

                        while (!sr.EndOfStream)
                        {

                            // Fields are split on the TSeparateur.QVirg separator. The record type
                            // is field 0, and the field positions used below are fixed for each
                            // type.
                            List<string> Ligne = LecteurFile.AvSplit(sr.ReadLine(), TSeparateur.QVirg);

                        switch (Ligne[0])
                        {
                            // Header line: field 2 is the till, 3 the sale date, 4 the debit
                            // number, 5 and 6 the last and first name, 7 the comma-separated card
                            // codes and 14 the card validity date.
                            case "1":
                                // The previous sale is written before the new one starts, and an
                                // imbalance there ends the whole run.
                                if (WriteLigVte(ctx, ligvte, CptDet, CptReg, datevte, code_magasin, no_magasin, caisse, OutArgs))
                                {
                                    return;
                                }

                                CptDet = 0;
                                CptReg = 0;
                                ligvte = null;

                                caisse = Convert.ToInt32(Ligne[2]);
                                datevte = StringSQL.FromSQLDateTime(Ligne[3]);

                                long n_debut = Convert.ToInt64(Ligne[4]);
                                String codes = Ligne[7];
                                String Nom = Ligne[5].ToLower();
                                String Prenom = Ligne[6].ToLower();

                                DateTime date_validite = StringSQL.FromSQLDateTime(Ligne[14]);

                                String no_entvte = "";

                                // Finds the sales header for this store, till and day; every sale
                                // of that day on that till shares it.
                                SQLDirectReader sdrevte = new SQLDirectReader(ctx.Pool, String.Format("SELECT no_entvte, cloture FROM entvte WHERE no_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}' ", no_magasin, caisse, StringSQL.FormatSQLDate(datevte)));
                                sdrevte.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader.CancelCheck();
                                        no_entvte = SqlDataResult.DataReader.GetString(0);
                                    }
                                };
                                sdrevte.Execute(ctx.ProgressTraitment);

                                // With no header yet, one is inserted for the store and its
                                // internal number is taken from the operation's returned numbers.
                                // Later lines for the same day then find it through the query
                                // above.
                                if (no_entvte == "")
                                {
                                    InstructionInsert ii = new InstructionInsert("entvte",
                                        new Field("no_magasin", no_magasin),
                                        new Field("caisse", caisse),
                                        new Field("date_vte", datevte),
                                        new Field("libelle", LoadPack.Translate("Importation des ventes")));

                                    Operation tmpOp = new Operation();
                                    tmpOp.Instructions.Add(ii);
                                    tmpOp.No_Magasins = new string[] { no_magasin };

                                    NoReturns Nr = tmpOp.TraitementOperation(ctx);
                                    no_entvte = Nr.ReturnNo_Interne("entvte");
                                }
                                // Card to attach to the sale. It stays null when the line has no
                                // codes, or when no member matches and no card can be created.
                                LCarte tc = null;

                                if (codes != "")
                                {
                                    String no_membre = "";
                                    bool PlusieursMembres = false;
                                    // Finds the distinct members owning a card that carries any of
                                    // the listed codes, limited by the client-code condition on
                                    // the code table.
                                    SQLDirectReader sdrmem = new SQLDirectReader(ctx.Pool, String.Format("SELECT distinct no_membre FROM carte AS c LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) LEFT JOIN code AS co ON(co.no_code = cc.no_code) WHERE code IN({0}) AND ({1})",
                                        StringSQL.GenerationINCote(codes.Split(',')), ConditionCode.RetourWhereClient("co")));
                                    sdrmem.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                    {
                                        int Cptl = 0;
                                        while (SqlDataResult.DataReader.Read())
                                        {
                                            Reader.CancelCheck();
                                            no_membre = SqlDataResult.DataReader.GetString(0);
                                            Cptl++;
                                        }

                                        // Two or more members for the same codes is ambiguous. The
                                        // flag is needed because this return only leaves the
                                        // callback; the check after Execute then ends the whole
                                        // run.
                                        if (Cptl > 1)
                                        {
                                            OutArgs.IsError = true;
                                            OutArgs.Message = LoadPack.StringFormat("Plus d'un client sélection avec la liste de code suivant : {0}", codes);
                                            PlusieursMembres = true;
                                            return;
                                        }
                                    };
                                    sdrmem.Execute(ctx.ProgressTraitment);
                                    if (PlusieursMembres)
                                    {
                                        return;
                                    }


                                    if (no_membre != "")
                                    {
                                        // For a known member, the first card holding a code with
                                        // the _CodeDeb prefix is preferred, otherwise the member's
                                        // first card. The inner break only leaves the code loop,
                                        // hence the second test.
                                        LCartes lcarte = LCartes.CreateOnMembre(no_membre, ctx);
                                        foreach (LCarte Lc in lcarte)
                                        {
                                            foreach (TCodeCarte TC in Lc.CodeCartes)
                                            {
                                                if (TC.Code.Code.PadLeft(13, '0').Substring(0, 3) == _CodeDeb)
                                                {
                                                    tc = Lc;
                                                    break;
                                                }
                                            }

                                            if (tc != null)
                                            {
                                                break;
                                            }
                                        }


                                        if (tc == null && lcarte.Count > 0)
                                        {
                                            tc = lcarte[0];
                                        }

                                        // The card's validity is moved forward only when the file
                                        // gives a later validity date; an equal or earlier date
                                        // leaves the card unchanged.
                                        if (tc != null && tc.Date_Validite < date_validite)
                                        {
                                            SQLDirectReader sdrsta = new SQLDirectReader(ctx.Pool);
                                            sdrsta.RawTraitement += delegate(SQLDirectReader Reader)
                                            {
                                                // The card is reloaded through the reader given to
                                                // the callback, updated, and written in its own
                                                // operation for the store.
                                                TCarte Carte = TCarte.CreateCarte(tc.No_Interne, Reader);
                                                Carte.Date_Validite = date_validite;

                                                Operation tmpOp = new Operation();
                                                tmpOp.Instructions.Add(Carte.InstructionWrite());
                                                tmpOp.No_Magasins = new string[] { no_magasin };

                                                tmpOp.TraitementOperation(ctx);

                                            };
                                            sdrsta.Execute(ctx.ProgressTraitment);
                                        }
                                    }
                                    else
                                    {
                                        // With no matching member, a new client family with one
                                        // member, address and card is created for each listed code
                                        // that has the _CodeDeb prefix. Other codes are ignored,
                                        // so a codes field without any of them leaves tc null.
                                        foreach (String code in codes.Split(','))
                                        {
                                            if (code.PadLeft(13, '0').Substring(0, 3) == _CodeDeb)
                                            {
                                                TFamilleClient tfc = TFamilleClient.CreateFamilleClient();
                                                TMembre tm = tfc.Membres[0];
                                                TAdresses ta = tfc.Adresses;
                                                TCarte tcartemm = tm.Cartes[0];

                                                // Names arrive lower-cased from the header and are
                                                // cut to the column size.
                                                tm.Nom = ALaBonneTaille(Nom, dcNom);
                                                tm.Prenom = ALaBonneTaille(Prenom, dcPrenom);
                                                // The e-mail is built from the card code, so each
                                                // created member gets a distinct address.
                                                tm.Mail = String.Format("{0}@ralvemex.fr", code);
                                                tm.MotDePasse = "0000";
                                                tm.TypeMailingMembre = TypeMailingMembre.AucunMailing;

                                                tfc.No_Magasin = no_magasin;
                                                tfc.Date_Create = datevte;

                                                ta.No_Pays = no_pays;

                                                tcartemm.No_TypeCarte = _Configuration.No_Type_Carte;
                                                tcartemm.Date_Emit = datevte;
                                                tcartemm.Date_Validite = date_validite;
                                                tcartemm.CodeCartes[0].Code.Code = code;


                                                Operation tmpOp = new Operation();
                                                tmpOp.Instructions.Add(tfc.InstructionWrite());
                                                tmpOp.No_Magasins = new string[] { no_magasin };
                                                // The write returns the new card's internal number,
                                                // which is used to reload it as an LCarte for
                                                // SetCarte. If several codes qualify, the last card
                                                // created is the one kept.
                                                String nocarte = tmpOp.TraitementOperation(ctx).ReturnNo_Interne("carte");

                                                tc = LCartes.CreateOnCarte(nocarte, ctx)[0];
                                            }

                                        }
                                    }
                                }

                                String no_ligvte = "";

                                // An existing sale with this header and debit number means the
                                // file is being imported again, so that sale is loaded and updated
                                // instead of duplicated.
                                SQLDirectReader sdrdlig = new SQLDirectReader(ctx.Pool, String.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit = '{1}'", no_entvte, n_debut));
                                sdrdlig.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader.CancelCheck();
                                        no_ligvte = SqlDataResult.DataReader.GetString(0);
                                    }
                                };
                                sdrdlig.Execute(ctx.ProgressTraitment);

                                if (no_ligvte != "")
                                {
                                    ligvte = TLigVte.CreateOnLigVte(no_ligvte, no_pays, new TLigVte.TInfoEntete(datevte, no_magasin, caisse, code_magasin, NoProfil),
                                        new TLigVte.TOptionMaj(true, false, ctx.UserParam.Comportement.RbRemise, ctx.UserParam.Comportement.DateDActivation, ctx.UserParam.Comportement.TailleDecimal), ctx);
                                    // Marks the loaded sale as an update of an existing debit.
                                    ligvte.ModificationDebit = true;

                                }
                                else
                                {
                                    // New sale. The "2" and "3" lines test No_Interne to tell this
                                    // case from a loaded sale.
                                    ligvte = new TLigVte(new TLigVte.TInfoEntete(datevte, no_magasin, caisse, code_magasin, NoProfil),
                                        new TLigVte.TOptionMaj(true, false, ctx.UserParam.Comportement.RbRemise, ctx.UserParam.Comportement.DateDActivation, ctx.UserParam.Comportement.TailleDecimal));
                                }

                                ligvte.No_EntVte = no_entvte;
                                ligvte.N_Debit = n_debut.ToString();
                                ligvte.No_Vendeur = _Configuration.No_Vendeur;

                                ligvte.SetCarte(tc);
                                break;

                            // Detail line: field 6 is the sub-family code, 7 the EAN, 8 the
                            // quantity, 9 the total price, 10 the unit price, 11 the average cost,
                            // 12 the status and 13 the defective flag. Decimal commas are turned
                            // into points before parsing, so "12,50" reads as 12.50.
                            case "2":
                                CreateDetVte = false;

                                String ean13 = Ligne[7];

                                String no_groupe_taxe = "";
                                String no_critmod = "";
                                String no_article = "";
                                String no_sous_famille = "";

                                String code_rfs = Ligne[6];
                                // The file carries no time for a detail, so it stays at
                                // DateTime.MinValue.
                                DateTime heure = DateTime.MinValue;
                                decimal pamp = StringSQL.SQLToDecimal(Ligne[11].Replace(',', '.'));
                                decimal pv = StringSQL.SQLToDecimal(Ligne[10].Replace(',', '.'));
                                decimal pvt = StringSQL.SQLToDecimal(Ligne[9].Replace(',', '.'));
                                int TotCalcul = Convert.ToInt32(Ligne[8]);
                                StatutVte statut = (StatutVte)Convert.ToInt32(Ligne[12]);
                                // Convert.ToBoolean accepts only "True" or "False" text, in any
                                // case. Any other value throws and ends the run through the outer
                                // catch.
                                bool Defectueux = Convert.ToBoolean(Ligne[13]);

                                if (ean13 != "")
                                {
                                    // Looks the EAN up among house and central EAN codes. The
                                    // query brings back the model's tax group and sub-family, the
                                    // critmod row and, when the store holds that article, the
                                    // article number.
                                    SQLDirectReader sdrdet = new SQLDirectReader(ctx.Pool,
                                        String.Format("SELECT co.no_code, m.no_groupe_taxe, c.no_critmod, a.no_article, m.no_sous_famille FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = '{3}') WHERE co.code = '{0}' AND (co.type = '{1}' OR co.type = '{2}')", ean13.Replace("'", "''"), (int)TypeCode.EanHouse, (int)TypeCode.EanCentrale, no_magasin));
                                    sdrdet.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                    {
                                        // Only the first row is used. When no code matches, ean13
                                        // is cleared so the detail falls back to the sub-family
                                        // lookup below.
                                        if (!SqlDataResult.DataReader.Read())
                                        {
                                            Reader.CancelCheck();
                                            ean13 = "";
                                            return;
                                        }

                                        no_groupe_taxe = SqlDataResult.DataReader.GetString(1);
                                        no_critmod = SqlDataResult.DataReader.GetString(2);
                                        no_sous_famille = SqlDataResult.DataReader.GetString(4);

                                        // The article join is a left join limited to this store,
                                        // so a code without an article in the store leaves
                                        // no_article empty.
                                        if (!SqlDataResult.DataReader.IsDBNull(3))
                                        {
                                            no_article = SqlDataResult.DataReader.GetString(3);
                                        }
                                    };
                                    sdrdet.Execute(ctx.ProgressTraitment);
                                }

                                TDetVte tdetvte = null;

                                // For a loaded sale, the CptDet-th existing detail is reused in
                                // file order, and a new detail is created only past the existing
                                // count. A new sale always gets new details.
                                if (ligvte.No_Interne != "")
                                {
                                    if (CptDet >= ligvte.DetVtes.Count)
                                    {
                                        tdetvte = new TDetVte();
                                        CreateDetVte = true;
                                    }
                                    else
                                    {
                                        tdetvte = ligvte.DetVtes[CptDet];
                                    }
                                }
                                else if (ligvte.No_Interne == "")
                                {
                                    tdetvte = new TDetVte();
                                    CreateDetVte = true;
                                }

                                if (ean13 == "")
                                {
                                    // Without a usable EAN, the detail is booked on the sub-family
                                    // found by its code, with article and critmod set to the
                                    // "%nil%" marker. An unknown sub-family ends the whole run.
                                    SQLDirectReader sdrsf = new SQLDirectReader(ctx.Pool, String.Format("SELECT no_groupe_taxe, no_sous_famille FROM sous_famille WHERE code_rfs = '{0}'", code_rfs.Replace("'", "''")));
                                    sdrsf.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                    {
                                        if (SqlDataResult.DataReader.Read())
                                        {
                                            Reader.CancelCheck();
                                            no_groupe_taxe = SqlDataResult.DataReader.GetString(0);
                                            no_sous_famille = SqlDataResult.DataReader.GetString(1);
                                        }
                                    };
                                    sdrsf.Execute(ctx.ProgressTraitment);

                                    if (no_sous_famille == "")
                                    {
                                        OutArgs.IsError = true;
                                        OutArgs.Message = LoadPack.StringFormat("Le code sous-famille ({0}) n'est pas défini", code_rfs.ToUpper());
                                        return;
                                    }

                                    tdetvte.No_Sous_Famille = no_sous_famille;
                                    tdetvte.No_Article = "%nil%";
                                    tdetvte.No_Critmod = "%nil%";

                                }
                                else
                                {
                                    tdetvte.Code = ean13;
                                    tdetvte.No_Article = no_article;
                                    tdetvte.No_Critmod = no_critmod;
                                    tdetvte.No_Sous_Famille = no_sous_famille;
                                }

                                tdetvte.Quarantaine = TypeQuarantaine.UNQUARANTAINE_SANSSENTENCE;
                                tdetvte.Heure = heure;
                                tdetvte.No_Vendeur = _Configuration.No_Vendeur;
                                tdetvte.PAMP = pamp;
                                tdetvte.PV = pv;
                                tdetvte.QT_Vte = TotCalcul;
                                tdetvte.TypeVente = TTypeVente.VENTE;
                                tdetvte.PVT = pvt;
                                tdetvte.Defectueux = Defectueux;
                                tdetvte.Statut = statut;

                                LGroupe_Taxe gtaxe = null;

                                // Tax groups are cached in liste_Groupe, so a group is loaded once
                                // per file and reused by every later detail line that names it.
                                if (no_groupe_taxe != "")
                                {
                                    if (liste_Groupe.ContainsKey(no_groupe_taxe))
                                    {
                                        gtaxe = liste_Groupe[no_groupe_taxe];
                                    }
                                    else
                                    {
                                        SQLDirectReader sdrtaxe = new SQLDirectReader(ctx.Pool);
                                        sdrtaxe.RawTraitement += delegate(SQLDirectReader Reader)
                                        {
                                            gtaxe = LGroupe_Taxe.CreateOnGroupe_Taxe(no_groupe_taxe, datevte, no_magasin, Reader);
                                            liste_Groupe.Add(no_groupe_taxe, gtaxe);
                                        };
                                        sdrtaxe.Execute(ctx.ProgressTraitment);
                                    }
                                }
                                tdetvte.SetTaxes(gtaxe.Taxes);
                                tdetvte.Quarantaine = TypeQuarantaine.UNQUARANTAINE_SANSSENTENCE;

                                // Only new details are appended and linked to the sale's internal
                                // number; a reused one is already in DetVtes.
                                if (CreateDetVte)
                                {
                                    ligvte.DetVtes.Add(tdetvte);
                                    tdetvte.No_LigVte = ligvte.No_Interne;
                                }
                                // Every detail line is counted, reused or new, so WriteLigVte
                                // knows where the file's details end.
                                CptDet++;
                                break;
                            // Payment line: field 5 is an optional deferred date, 6 the payment
                            // type name, 7 a voucher code, 9 the amount and 10 an optional
                            // currency value. Empty optional fields leave DateTime.MinValue and 0.
                            case "3":
                                CreateDetVte = false;

                                String typereg = Ligne[6].ToLower();
                                String codebon = Ligne[7];
                                DateTime date_dif = DateTime.MinValue;
                                if (Ligne[5] != "")
                                {
                                    date_dif = StringSQL.FromSQLDateTime(Ligne[5]);
                                }
                                decimal rg = StringSQL.SQLToDecimal(Ligne[9].Replace(',', '.'));
                                decimal devise = 0;
                                if (Ligne[10] != "")
                                {
                                    devise = StringSQL.SQLToDecimal(Ligne[10].Replace(',', '.'));
                                }


                                TModReg tmodreg = null;
                                // Same in-order reuse rule as detail lines, using CptReg and
                                // ModRegs; here CreateDetVte marks the payment as new.
                                if (ligvte.No_Interne != "")
                                {
                                    if (CptReg >= ligvte.ModRegs.Count)
                                    {
                                        tmodreg = new TModReg();
                                        CreateDetVte = true;
                                    }
                                    else
                                    {
                                        tmodreg = ligvte.ModRegs[CptReg];
                                    }
                                }
                                else if (ligvte.No_Interne == "")
                                {
                                    tmodreg = new TModReg();
                                    CreateDetVte = true;
                                }

                                bool RegInconnu = false;
                                // Payment types are matched on their lower-cased name, so "CB" in
                                // the file matches a stored "cb" or "Cb". An unknown type ends the
                                // whole run through the flag, because the return only leaves the
                                // callback.
                                SQLDirectReader sdrt = new SQLDirectReader(ctx.Pool, String.Format("SELECT no_reglement FROM reglement WHERE lower(type_reg) = '{0}'", typereg.Replace("'", "''")));
                                sdrt.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    if (SqlDataResult.DataReader.Read())
                                    {
                                        tmodreg.No_Reglement = SqlDataResult.DataReader.GetString(0);
                                    }
                                    else
                                    {
                                        OutArgs.IsError = true;
                                        OutArgs.Message = LoadPack.StringFormat("Mode de règlement {0} inconnue", typereg);
                                        RegInconnu = true;
                                        return;
                                    }
                                };
                                sdrt.Execute(ctx.ProgressTraitment);
                                if (RegInconnu)
                                {
                                    return;
                                }

                                SQLDirectReader SDRTR = new SQLDirectReader(ctx.Pool);
                                // Loads the payment type's settings as of the sale date and
                                // attaches them to the payment.
                                SDRTR.RawTraitement += delegate(SQLDirectReader Reader)
                                {
                                    TReglement tr = TReglement.CreateOnReglement(tmodreg.No_Reglement, datevte, Reader);
                                    tmodreg.SetReglement(tr);
                                };
                                SDRTR.Execute(ctx.ProgressTraitment);

                                tmodreg.Date_Dif = date_dif;
                                tmodreg.Rg = rg;
                                tmodreg.ValeurDevise = devise;
                                tmodreg.Quarantaine = TypeQuarantaine.UNQUARANTAINE_SANSSENTENCE;

                                // A code with the _CodeDebBons prefix attaches the voucher of that
                                // code when it is read back. If it is not found, or the code has
                                // another prefix, the payment's voucher is cleared.
                                if (codebon.PadLeft(13, '0').Substring(0, 3) == _CodeDebBons)
                                {
                                    SQLDirectReader SDRb = new SQLDirectReader(ctx.Pool);
                                    SDRb.RawTraitement += delegate(SQLDirectReader Reader)
                                    {
                                        TBon bon = TBon.CreateOnCode(codebon, Reader);
                                        if (bon.ReadOk())
                                        {
                                            tmodreg.SetBonRetour(bon);
                                        }
                                        else
                                        {
                                            tmodreg.SetBonRetour(null);
                                        }
                                    };
                                    SDRb.Execute(ctx.ProgressTraitment);
                                }
                                else
                                {
                                    tmodreg.SetBonRetour(null);
                                }

                                // New payments are appended and linked to the sale's internal
                                // number.
                                if (CreateDetVte)
                                {
                                    ligvte.ModRegs.Add(tmodreg);
                                    tmodreg.No_LigVte = ligvte.No_Interne;
                                }
                                // Every payment line is counted, reused or new, so WriteLigVte
                                // knows where the file's payments end.
                                CptReg++;
                                break;
                        }
                    }
                

                        // The last sale of the file has no following "1" line, so it is written
                        // here; an imbalance ends the run.
                        if (WriteLigVte(ctx, ligvte, CptDet, CptReg, datevte, code_magasin, no_magasin, caisse, OutArgs))
                        {
                            return;
                        }

                    }
                    finally
                    {
                        // The file is closed whether the loop finishes, skips with continue or
                        // ends the run with return.
                        sr.Close();
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing a field, ends the run with the full
                // exception text as the message.
                OutArgs.IsError = true;
                OutArgs.Message = ex.ToString();
            }
        }

        /// <summary>
        /// Writes one built sale and returns true only when its totals do not balance, which
        /// callers treat as an order to end the run. A null sale (no "1" line read yet) and a
        /// written sale both return false. cptDet and cptReg are how many details and payments the
        /// file gave, so existing ones past those counts are zeroed and quarantined, not removed,
        /// before the totals are taken.
        /// </summary>
        private bool WriteLigVte(RepGestionBase.ContexteReplicateur ctx, TLigVte ligvte, int cptDet, int cptReg, DateTime datevte, int code_magasin, String no_magasin, int caisse, CronTacheRunOutArgs OutArgs)
        {
            if (ligvte != null)
            {

                //Complétude des detail et montant mode de règlement

                if (cptDet < ligvte.DetVtes.Count)
                {
                    for (int i = cptDet; i < ligvte.DetVtes.Count; i++)
                    {
                        TDetVte td = ligvte.DetVtes[i];

                        // An existing detail missing from the file is kept, but its quantity and
                        // total are zeroed, it is quarantined and it is excluded from update.
                        td.MAJ = OpMaj.Aucune_Maj;
                        td.NoMAJ = false;

                        td.Quarantaine = TypeQuarantaine.QUARANTAINE_SANSSENTENCE;
                        td.QT_Vte = 0;
                        td.PVT = 0;
                    }
                }

                if (cptReg < ligvte.ModRegs.Count)
                {
                    for (int i = cptReg; i < ligvte.ModRegs.Count; i++)
                    {
                        TModReg tm = ligvte.ModRegs[i];

                        tm.Quarantaine = TypeQuarantaine.QUARANTAINE_SANSSENTENCE;
                        tm.Rg = 0;
                        tm.ValeurDevise = 0;
                    }
                }

                // Detail totals are summed and compared with payment amounts. For example, details
                // of 30.00 and 20.00 against one payment of 50.00 pass, while 45.00 fails; zeroed
                // leftovers add nothing.
                decimal TotalDetVte = 0;
                decimal TotalModReg = 0;

                foreach (TDetVte td in ligvte.DetVtes)
                {
                    TotalDetVte += td.PVT;
                }

                foreach (TModReg tm in ligvte.ModRegs)
                {
                    TotalModReg += tm.Rg;
                }

                //Control de l'équilibre ligne de vente à l'arric
                if (TotalModReg != TotalDetVte)
                {
                    OutArgs.IsError = true;
                    // The debit number is formatted through ProcedureFormatage.PCode for the
                    // message.
                    OutArgs.Message = LoadPack.StringFormat("Erreur débit {0} à la date du {1:d} du magasin [MAG({2})] de la caisse {3} est déséquilibré ", ProcedureFormatage.PCode(ctx.UserParam, null, ligvte.N_Debit), datevte, code_magasin, caisse);
                    return true;
                }


                // Card checks and card computation run on the balanced sale before its write
                // instructions are built.
                ligvte.ListeControleCarte(ctx.ProgressTraitment, ctx.Pool, ctx.UserParam, ligvte.Carte, no_magasin, datevte);
                ligvte.CalCulCarte(ligvte.Carte, no_magasin, datevte, null, 2);

                Instructions si = ligvte.InstructionWrite();

                // Nothing is sent when the sale produces no instruction.
                if (si.Count > 0)
                {
                    Operation tmpOp = new Operation();
                    tmpOp.Instructions.Add(si);
                    tmpOp.No_Magasins = new string[] { no_magasin };

                    tmpOp.TraitementOperation(ctx);
                }


            }
            return false;
        }

        /// <summary>
        /// Accepts a file name whose first six characters are "ventes" in any case, for example
        /// "VENTES0042.txt". Names shorter than six characters never match, because the cut keeps
        /// them whole.
        /// </summary>
        private Boolean _ControleMapp(string fichier)
        {
            return fichier.Substring(0, Math.Min(6, fichier.Length)).ToLower() == "ventes" ;
        }

        /// <summary>
        /// Cuts a value to the field's declared size. With a size of 30, a 40-character name keeps
        /// its first 30 characters, and shorter values are returned unchanged.
        /// </summary>
        protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
        {
            return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
        }
    }
}
