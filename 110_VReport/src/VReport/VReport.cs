using System.Collections.Generic;
using System.Globalization;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Configuration;
using VReport.Constantes;
using VReport.Formaters;
using VReport.ReportDatas;

namespace VReport
{
    /// <summary>
    /// Rapport : une table de données disposée en colonnes (ColumnsDesc) et en lignes regroupées par
    /// niveaux (LevelsDesc). Une édition dérivée décrit son rapport et fournit ses données
    /// (OnBuild) ; Build les calcule et rend le formateur prêt à être rendu (aperçu, impression,
    /// PDF).
    /// </summary>
    public abstract class VReport
    {
        private readonly MultiLangString _Name = new MultiLangString();

        public IParamsValues UserParams;
        public readonly List<ColumnParameter> ColumnsDesc = new List<ColumnParameter>();
        public readonly List<LevelParameter> LevelsDesc = new List<LevelParameter>();
        /// <summary>Colonnes de détail de l'édition.</summary>
        public readonly List<ColumnParameter> DetailsDesc = new List<ColumnParameter>();
        public readonly MultiLangString Description = new MultiLangString();
        /// <summary>Titre de la colonne des libellés.</summary>
        public readonly MultiLangString RefTitle = new MultiLangString();
        public ReportOptions Options = ReportOptions.SubGroupLevels;

        protected VReport(IParamsValues UserParams)
        {
            this.UserParams = UserParams;
        }

        public void SetName(CultureInfo Culture, string Name)
        {
            _Name[Culture] = Name;
        }

        /// <summary>Nom de l'édition dans la culture courante.</summary>
        public void SetName(string Name)
        {
            _Name[CultureInfo.CurrentCulture] = Name;
        }

        public string GetName(CultureInfo Culture)
        {
            return _Name.IsEmpty ? ToString() : _Name[Culture];
        }

        /// <summary>Déclare les étapes de progression de la construction.</summary>
        public virtual void OnCreateTraitment(ProgressTraitment TraitmentToUpdate)
        {
        }

        /// <summary>Décrit le rapport et charge ses données.</summary>
        protected abstract DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture);

        public virtual VReportFormater CreateDefaultFormater()
        {
            return new VReportFormater();
        }

        /// <summary>
        /// Charge les données, les calcule et rend le formateur de l'édition dans la culture donnée.
        /// </summary>
        public IPrintableFormater Build(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            DataSet datas = OnBuild(SQLLink, BuildTraitment, RenderCulture);
            if (BuildTraitment != null) BuildTraitment.CancelCheck();
            datas.Compute();
            VReportFormater f = CreateDefaultFormater();
            f.Report = this;
            f.Datas = datas;
            f.Culture = RenderCulture;
            return f;
        }
    }
}
