using System;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Options d'une exécution de tâche automatisée, que la tâche peut changer pendant Run.
    /// </summary>
    [Flags]
    public enum CronTabOptions
    {
        None = 0,
        /// <summary>Le compte rendu est envoyé même quand la tâche réussit</summary>
        SendMailReport = 1,
        /// <summary>La tâche écrit son propre journal applicatif : aucun n'est créé pour elle</summary>
        DontCreateAutoLog = 2
    }
}
