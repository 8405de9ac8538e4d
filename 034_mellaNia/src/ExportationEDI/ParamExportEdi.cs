using System.Data;
using mellaNia.TacheCron;
using mellaNia.Utilitaire;
using RepGestionBase;
using TemplateObjet;

namespace mellaNia.ExportationEDI
{
    /// <summary>
    /// Ce qu'un exportateur EDI reçoit de sa tâche : ses paramètres, la connexion, le journal et le fichier à écrire.
    /// </summary>
    public class ParamExportEdi
    {
        public CronArgsExportEDI CronArgsExportEDI;
        public ProgressTraitment CronTraitment;
        public RepEnvironment RepEnvironment;
        public IDbConnection SqlConnection;
        public IEReplicateur IEReplicateur;
        public string NameFileComplet = "";
    }
}
