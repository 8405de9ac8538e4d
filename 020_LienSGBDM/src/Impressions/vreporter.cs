using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using AvForm;
using DesignProgress;
using logger;
using LoadResources;
using RepGestionBase;
using TemplateObjet;
using MelnoBex;
using VReport;
using VReport.Formaters;
using VReport.Renderer;

using utilitaires;

namespace LienSGBDM.Impressions
{
    /// <summary>
    /// C'est le reporter qui permet de générer les éditions depuis la base
    /// <remarks>A l'issue de son travail, le reporter fournit un IprintableFormater dont la structure dépend du moteur de rendu qui sera utilisé.</remarks>
    /// </summary>
    public class VReporter
    {
        /// <summary>
        /// Returns whether the error counts as handled by the caller.
        /// </summary>
        public delegate bool CallBackErrorHandler(Exception e);

        /// <summary>
        /// Builds the formatter to preview from a front-end business context. A null return skips
        /// the preview.
        /// </summary>
        public delegate IPrintableFormater LaunchHandler(ContexteMetier context);

        /// <summary>
        /// Crée un Traitment adapté à la préparation des analyses
        /// </summary>
        /// <param name="Report">Report à analyser</param>
        /// <returns>le traitement qui a été créé</returns>
        public static Traitment CreateTraitment(VReport.VReport Report)
        {
            var Traitment = new Traitment();
            Traitment.Title = Report.GetName(LoadResources.LoadPack.CurrentCulture);
            Report.OnCreateTraitment(Traitment);
            Traitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Génération rapport"), LoadResources.LoadPack.Translate("La disposition des données est préparée et publiée..."), false));
            return Traitment;
        }


        public static void BuildAndPreview(VForm Parent, VReport.VReport Report, CultureInfo RenderCulture)
        {
            VReporterParam args = new VReporterParam();
            args.Render = RenderCulture;
            args.Report = Report;
            PrintableFormater pf = null;

            Traitment Lancement = CreateTraitment(Report);
            Lancement.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                 // Runs inside the progress window's processing step. The result is captured in pf
                 // so the completion handler can open the preview, and it stays null if Build
                 // returns something that is not a PrintableFormater.
                 pf = args.Report.Build(SGBDM.ListeConnexions, Source, args.Render) as PrintableFormater;
            };

            Lancement.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // A null pf is skipped without a log entry, so a failed build or a
                // non-PrintableFormater result opens no preview.
                if (pf != null)
                {
                    VForm Form = null;
                    if (Form == null)
                        Form = VPreviewWindow.CreatePreviewBox(pf);

                    if (Form == null)
                        Source.Logs.Error(new UEG_Exception(33554588, pf.ToString()));
                }
            };
            Lancement.BeginExecute(Parent);
        }

        public static void BuildAndPreview(VForm Parent, List<VReport.VReport> Report, CultureInfo RenderCulture)
        {
            VReporterParam args = new VReporterParam();
            args.Render = RenderCulture;
            // Only the head of the list is built on each pass. Report[0] throws on an empty list,
            // so the caller must pass at least one report.
            args.Report = Report[0];
            PrintableFormater pf = null;

            Traitment Lancement = CreateTraitment(Report[0]);
            Lancement.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                pf = args.Report.Build(SGBDM.ListeConnexions, Source, args.Render) as PrintableFormater;
            };

            Lancement.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // If a build yields no formatter, the remaining reports in the list are never
                // previewed.
                if (pf != null)
                {
                    VForm Form = null;

                    if (Form == null)
                        Form = VPreviewWindow.CreatePreviewBox(pf);

                    if (Form == null)
                        Source.Logs.Error(new UEG_Exception(33554588, pf.ToString()));

                    // Chains the next preview only after this one has finished. The list passed in
                    // is emptied down to its last element, so the caller's list is changed.
                    if (Report.Count > 1)
                    {
                        // Removing the head before recursing is what moves the chain forward.
                        // Without it the same report would be rebuilt without end.
                        Report.RemoveAt(0);
                        VReporter.BuildAndPreview(Parent, Report, RenderCulture);
                    }
                }
            };
            Lancement.BeginExecute(Parent);
        }

        /// <summary>
        /// Classe qui emballe les paramètres d'entrée du reporter
        /// </summary>
        class VReporterParam
        {
            public CultureInfo Render;
            public VReport.VReport Report;
        }

        /// <summary>
        /// Edite un report sur l'imprimante par défaut
        /// </summary>
        /// <param name="Source">Informations de progrès du report</param>
        /// <param name="Report">Report à imprimer</param>
        /// <param name="RenderCulture">Culture dans laquelle l'édition sera effectuée (normalement la même, sauf pour Datamining)</param>
        public static void BuildAndPrint(ProgressTraitment Source, VReport.VReport Report, CultureInfo RenderCulture, string NomImprimante = "")
        {
            VReporterParam args = new VReporterParam();
            args.Render = RenderCulture;
            args.Report = Report;

            // Builds synchronously on the caller's thread, using the given progress source instead
            // of opening a progress window.
            PrintDocument doc = new PrintDocument(args.Report.Build(SGBDM.ListeConnexions, Source, args.Render) as PrintableFormater);
            // An empty name keeps the default printer. Nothing is printed unless PrinterSettings.IsValid
            // accepts the resulting printer, and nothing reports the skip.
            if (!string.IsNullOrEmpty(NomImprimante))
                doc.WindowsDocument.PrinterSettings.PrinterName = NomImprimante;
            
			if (doc.WindowsDocument.PrinterSettings.IsValid)
                doc.WindowsDocument.Print();
        }

        /// <summary>
        /// Edite un ticket sur l'imprimante par défaut
        /// </summary>
        /// <param name="Source">Informations de progrès du report</param>
        /// <param name="Report">Report à imprimer</param>
        /// <param name="RenderCulture">Culture dans laquelle l'édition sera effectuée (normalement la même, sauf pour Datamining)</param>
        public static void BuildAndPrintTicket(ProgressTraitment Source, VReport.VReport Report, CultureInfo RenderCulture, string NomImprimante = "")
        {
            VReporterParam args = new VReporterParam();
            args.Render = RenderCulture;
            args.Report = Report;
            PrintableFormater pf;
            pf = args.Report.Build(SGBDM.ListeConnexions, Source, args.Render) as PrintableFormater;

            // Ticket layout is listing mode, fax option on, and portrait. These options are set
            // before the PrintDocument wraps the formatter.
            pf.SetReportOption("listing-mode", 1);
            pf.SetReportOption("fax", 1);
            pf.SetReportOption("landscape", 0);    // 0: portrait
            PrintDocument doc = new PrintDocument(pf);
            // An empty name keeps the default printer.
            if (!string.IsNullOrEmpty(NomImprimante))
                doc.WindowsDocument.PrinterSettings.PrinterName = NomImprimante;
            // The bottom margin is zero, so consecutive ticket content is not padded at the end.
            doc.Formater.Margins = new VReport.Utilitaires.XMargins(15, 15, 0, 15);
            if (doc.WindowsDocument.PrinterSettings.IsValid)
                doc.WindowsDocument.Print();
        }

        /// <summary>
        /// Affiche l'aperçu de l'édition demandée après avoir affiché une fenêtre de progression
        /// </summary>
        public static void LoadPrintEnvAndLaunch(VForm parent, LaunchHandler launch, ThreadStart callbackTerminated = null, CallBackErrorHandler callbackError = null)
        {
            IPrintableFormater result = null;

            Traitment Lancement = new Traitment(LoadResources.LoadPack.Translate("Génération de l'édition"));
            Lancement.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Chargement des éléments d'analyses"), LoadResources.LoadPack.Translate("Le système charge vos éléments d'analyses")));
            Lancement.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Chargement des droits d'analyses"), LoadResources.LoadPack.Translate("Le système charge vos droits d'analyses")));
            Lancement.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Génération du rapport"), LoadResources.LoadPack.Translate("Le système interroge la base et génère votre édition")));
            Lancement.TraitmentProc += delegate(Traitment src, ProgressStats Stats)
            {
                ContexteMetier context = new ContexteFrontEnd(src);

                // Jumps the progress display to the report-generation step before calling the
                // launch handler.
                Stats.ChangeToStep(2,1);
                result = launch(context);
            };

            Lancement.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // The error callback decides ExceptionHandled. Without a callback the flag keeps
                // whatever value the progress window gave it.
                if (Error != null)
                {
                    if (callbackError != null)
                        ExceptionHandled = callbackError(Error);
                }

                // A non-null result is previewed even when an error was reported. The completion
                // callback runs before the preview window is created.
                if (result != null)
                {
                    if (callbackTerminated != null)
                        callbackTerminated();

                    // A failure to create the preview is only logged, with the formatter's text as
                    // detail.
                    if (VPreviewWindow.CreatePreviewBox(result) == null)
                        Source.Logs.Error(new UEG_Exception(33554588, result.ToString()));
                }
            };

            Lancement.BeginExecute(parent);
        } 
    }
}
