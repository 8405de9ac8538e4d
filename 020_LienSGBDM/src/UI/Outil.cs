using System;
using logger;

namespace LienSGBDM.UI.Outil
{
    /// <summary>Suites d'un incident non bloquant (une impression qui échoue...).</summary>
    public static class Issue
    {
        /// <summary>Journalise l'erreur en avertissement, avec son détail s'il est donné.</summary>
        public static void AvertissementLog(Exception Erreur, string Detail = null)
        {
            if (Erreur == null) return;
            if (string.IsNullOrEmpty(Detail))
                ULog.AppLog.Warning(Erreur);
            else
                ULog.AppLog.Warning("{0} : {1}", Detail, Erreur.Message);
        }
    }
}
