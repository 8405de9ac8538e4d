namespace valsaNo
{
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using TemplateObjet;
    using TemplateObjet.ParamsControl;
    
    /// <summary>
    /// Donnee pour le desktop
    /// </summary>
    class Data
    {
        /// <summary>
        /// Flux sur le texte du fichier de sortie du fichier d'export des reglements
        /// </summary>
		public StreamWriter Flux;

        /// <summary>
        /// Objet surveillant la progression du traitement ainsi que la demande d'abandon 
        /// </summary>
        public ProgressTraitment CronTraitment;

        /// <summary>
        /// Connexion SQL
        /// </summary>
        public IDbConnection SqlConnection;

        /// <summary>
        /// Arguments cron de l'export comptable
        /// </summary>
        public CronArgsCompta CronArgsCompta;

        /// <summary>
        /// Parametres
        /// </summary>
        public IParamsValues UserParam;

        /// <summary>
        /// Permet de vérifier si l'entête dont on à besoin a déjà été ajouté
        /// </summary>
        public Dictionary<string, bool> DicEnt = new Dictionary<string, bool>(); 

        /// <summary>
        /// Returns the string unchanged; no conversion is done.
        /// </summary>
        public static string GetTextASCII(string chaine16)
        {
            return chaine16;
        }
    }
}
