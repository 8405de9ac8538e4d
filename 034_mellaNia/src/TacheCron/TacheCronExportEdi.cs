/*
 * Runs a scheduled EDI export and delivers its result. CronArgsExportEDI is the task's XML
 * configuration, with per-shop and per-brand code lists. TacheCronExportEDI.Run builds a
 * ParamExportEdi that shares the context's connection and environment and a log writer, picks one
 * exporter by type, and calls InitEDI then Export into a temporary file. The file is then either
 * mailed as plain ASCII body text or passed to the base class's file sending with an HTML cover
 * note. The log is always written, then read back and attached as journal.html, and any level
 * other than Log marks the run as failed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;

using TemplateObjet;
using norroZo;
using RepGestionBase;
using norroZo.Utilitaire;
using LoadResources;
using norroZo.IMail;
using NetworkLayer.Utilitaires;
using RepGestionBase.Utilitaire;
using mellaNia.ExportationEDI;

namespace mellaNia.TacheCron
{
    public class CronArgsExportEDI : SerializableXml<CronArgsExportEDI>
    {
        /// <summary>
        /// Codes sent for one shop, with Actif as its on/off flag.
        /// </summary>
        public class DonneParMagasin
        {
            public bool Actif;
            public string No_Magasin = "";
            public string IdentificationDuMagasin = " ";
            public string CodeInterne_API = "";
            public string CodeArticle_ZZZ = "";
            public string CodeVte_FG = "";
            public string Code_X47 = "";
            public DonneParMagasin()
            {
            }
        }
        /// <summary>
        /// Supplier identification sent for one brand, with Actif as its on/off flag.
        /// </summary>
        public class DonneParMarque
        {
            public bool Actif;
            public string No_Marque = "";
            public string IdentificationDuFournisseur = "";
            public DonneParMarque()
            {
            }
        }
        public int XJouDebut;
        public TypeExportEdit TypeExportEdit;
        public bool MessageEdi;
        /// <summary>
        /// Created up front so Run can read URL.Protocol on a default-built configuration without a
        /// null check.
        /// </summary>
        public VNWURL URL = new VNWURL();
        public string IdentificationDeLEmetteur = "";
        public string IdentificationDuDestinataire = "";
        public string No_Fournisseur = "";
        public string EmailAddress = "";
        public string EmailSubject = "";
        public string Date = "<date>";
        /// <summary>
        /// Passed to InitEDI, and also decides whether lines keep their breaks when the file is
        /// copied into a mail body.
        /// </summary>
        public bool RetourAlaLigne = true;

        public List<DonneParMagasin> Magasins = new List<DonneParMagasin>();
        public List<DonneParMarque> Marques = new List<DonneParMarque>();

        public CronArgsExportEDI()
        {
        }
    }

    public class TacheCronExportEDI : CronTacheWithArgs<CronArgsExportEDI>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // Starts as success; only the log level check after the export can set it back to
            // error.
            OutArgs.IsError = false;

            ParamExportEdi EdiParam = new ParamExportEdi();
            EdiParam.CronArgsExportEDI = this._Configuration;
            EdiParam.CronTraitment = ctx.ProgressTraitment;
            EdiParam.RepEnvironment = ctx.RepEnvironment;
            EdiParam.SqlConnection = ctx.SqlConnection;
            // IEReplicateur carries the log for the whole run: later steps read its error level,
            // write exceptions to it and use its log number to reread the journal.
            EdiParam.IEReplicateur = new mellaNia.Utilitaire.IEReplicateur(ctx.ProgressTraitment, ctx.SqlConnection, ctx.RepEnvironment, "");
            EdiParam.IEReplicateur.LogWriter = new LogWriter(LoadPack.StringFormat("Exportation EDI automatique"), TypeLogApplicatif.TacheCron, ctx.Daemon.SqlPool.BaseSchema);

            List<string> NamesFiles = new List<string>();
            List<string> NamesToSendFiles = new List<string>();

            try
            {
                // The exporter writes into this temporary path, which is later either deleted
                // after mailing or handed to SendFiles.
                string nameFile = ctx.Daemon.GetNewTmpFilename();

                EdiParam.NameFileComplet = nameFile;

                ExportateurEDI exportateurEDI = null;
                switch (this._Configuration.TypeExportEdit)
                {
                    case TypeExportEdit.Invrpt_35:
                        exportateurEDI = new ExportateurInvrpt35(EdiParam);
                        break;
                    case TypeExportEdit.Invrpt_35_Stock:
                        exportateurEDI = new ExportateurInvrpt35_stock(EdiParam);
                        break;
                    case TypeExportEdit.Invrpt_35VFEurope:
                        exportateurEDI = new ExportateurInvrpt35VFEurope(EdiParam);
                        break;
                    case TypeExportEdit.Slsrpt:
                        exportateurEDI = new ExporteurSlsrpt(EdiParam);
                        break;
                    case TypeExportEdit.SlsrptVFEurope:
                        exportateurEDI = new ExporteurSlsrptVFEurope(EdiParam);
                        break;
                }

                // InitEDI must run before Export so the line-break choice is in place when
                // segments are written.
                exportateurEDI.InitEDI(this._Configuration.RetourAlaLigne);

                // A zero count adds nothing to either list, so the mail loop sends nothing and
                // SendFiles gets empty arrays.
                int NbreEx = exportateurEDI.Export();
                if (NbreEx != 0)
                {
                    NamesFiles.Add(nameFile);
                    // The sent name is a prefix from the report kind plus the current UTC date, an
                    // underscore, then time with milliseconds (HHmmssfff), ending in .edi.
                    switch (this._Configuration.TypeExportEdit)
                    {
                        case TypeExportEdit.Invrpt_35:
                            {
                                NamesToSendFiles.Add("INVRPT_" + string.Format("{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow));
                                break;
                            }
                        case TypeExportEdit.Invrpt_35_Stock:
                            {
                                NamesToSendFiles.Add("INVRPT_" + string.Format("{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow));
                                break;
                            }
                        case TypeExportEdit.Invrpt_35VFEurope:
                            {
                                NamesToSendFiles.Add("INVRPT_" + string.Format("{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow));
                                break;
                            }
                        case TypeExportEdit.Slsrpt:
                            {
                                NamesToSendFiles.Add("SLSRPT_" + string.Format("{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow));
                                break;
                            }
                        case TypeExportEdit.SlsrptVFEurope:
                            {
                                NamesToSendFiles.Add("SLSRPT_" + string.Format("{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow));
                                break;
                            }
                    }
                }

                // Mailing the EDI content as body text needs both the MessageEdi flag and an email
                // URL; every other case goes through SendFiles.
                if (this._Configuration.MessageEdi == true && _Configuration.URL.Protocol == "email")
                {
                    int i = 0;
                    foreach (string a in NamesFiles)
                    {
                        UMessage Message = new UMessage();
                        // ASCII and a non-HTML body, so the EDI text is sent as plain text rather
                        // than attached.
                        Message.Encoding = System.Text.Encoding.ASCII;
                        Message.BigBodyIsHTML = false;
                        Message.Subject = this._Configuration.EmailSubject + " " + NamesToSendFiles[i];

                        // EmailAddress may hold several recipients separated by ';', each trimmed
                        // of surrounding spaces.
                        foreach (string s in this._Configuration.EmailAddress.Split(';'))
                        {
                            Message.AddRecipient(s.Trim());
                        }

                        StringBuilder builder = new StringBuilder();
                        StreamReader sr = new StreamReader(a);
                        try
                        {
                            // With RetourAlaLigne off, lines are joined with no separator, so the
                            // body becomes one continuous line.
                            while (!sr.EndOfStream)
                            {
                                if (this._Configuration.RetourAlaLigne)
                                {
                                    builder.AppendLine(sr.ReadLine());
                                }
                                else
                                {
                                    builder.Append(sr.ReadLine());
                                }
                            }
                        }
                        finally
                        {
                            // Closing in finally releases the file even if reading fails, which
                            // the later delete needs.
                            sr.Close();
                        }

                        Message.BigBody = builder.ToString();
                        Message.Send(ctx, null);
                        try
                        {
                            // Delete errors are swallowed so one locked file does not stop the
                            // loop or fail the task.
                            File.Delete(a);
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    #region compose text
                    // HTML cover text for the SendFiles path; the EDI file travels as a separate
                    // file there, not in the body.
                    StringBuilder builder = new StringBuilder();
                    builder.AppendLine("<p class=\"hello\">");
                    builder.AppendLine(LoadPack.Translate("Bonjour,"));
                    builder.AppendLine("</p>");
                    builder.AppendLine("<p>");
                    builder.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d\'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
                    builder.AppendLine("</p>");
                    builder.AppendLine("<p>");
                    builder.AppendLine(LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                    builder.AppendLine("</p>");
                    builder.AppendLine("<p class=\"sign\">");
                    builder.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
                    builder.AppendLine("</p>");
                    string Sujet = this._Configuration.EmailSubject;

                    // An empty configured subject falls back to a translated default.
                    if (Sujet == string.Empty)
                    {
                        Sujet = LoadPack.Translate("Exportation de données EDI terminée");
                    }
                    #endregion
                    // The temporary paths and the names to send them under are passed as parallel
                    // arrays, matched by position.
                    base.SendFiles(ctx, this._Configuration.URL, this._Configuration.EmailAddress, this.NoProfil, "", Sujet, builder.ToString(), NamesFiles.ToArray(), NamesToSendFiles.ToArray(), true, false);
                }


            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of rethrown, so the log is still written and the
                // journal still attached.
                EdiParam.IEReplicateur.WriteException(ex);
            }
            finally
            {
                EdiParam.IEReplicateur.WriteLog(ctx.ProgressTraitment);
            }

            // Any error level other than Log, including one recorded from a caught exception,
            // reports the run as failed.
            if (EdiParam.IEReplicateur.LogWriter.NiveauErreur != Typeligne.Log)
            {
                OutArgs.IsError = true;
            }

            // The journal HTML goes through FilterBalise with hyperlinks turned off before it is
            // attached.
            FilterBalise filterBalise = new FilterBalise(ctx, "");
            filterBalise.HyperLiens = false;
            LogWriter logJrnl = LogWriter.Read(ctx.ProgressTraitment, ctx.SqlConnection, ctx.Pool.BaseSchema, EdiParam.IEReplicateur._No_LogApplicatif);
            // The filtered HTML is encoded as UTF-16 bytes into a memory stream that the using
            // block disposes once the attachment has been added.
            using (Stream data = new System.IO.MemoryStream(System.Text.UnicodeEncoding.Unicode.GetBytes(filterBalise.Changement(logJrnl.GenerationHtml(ctx.UserParam, true)))))
            {
                OutArgs.Attachments.Add(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromStream(data, "journal.html", null));
            }
        }
    }
}
