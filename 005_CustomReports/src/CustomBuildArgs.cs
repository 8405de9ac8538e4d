using RepGestionBase;

namespace CustomReports
{
    /// <summary>Contexte de construction d'une édition personnalisée : les balises s'y résolvent.</summary>
    public class CustomBuildArgs
    {
        /// <summary>
        /// Fixed at construction: the context, the report and the options of one build.
        /// </summary>
        public readonly ContexteMetier Context;
        public readonly CustomReport Report;
        public readonly CustomReportOptions BuildOptions;

        public CustomBuildArgs(ContexteMetier Context, CustomReport Report, CustomReportOptions BuildOptions)
        {
            this.Context = Context;
            this.Report = Report;
            this.BuildOptions = BuildOptions;
        }
    }
}
