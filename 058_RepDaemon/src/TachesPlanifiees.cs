using System;
using System.Collections.Generic;
using System.IO;
using TemplateObjet;

namespace RepDaemon
{
    /// <summary>
    /// Une tâche planifiée du service : la tâche d'un plug-in (l'entrée PluginCronTache de ce titre), ses
    /// arguments enregistrés (XML de son type d'arguments), le profil pour qui elle tourne et son horaire :
    /// toutes les Periode minutes à partir de Prochaine (Periode 0 : à la demande seulement).
    /// </summary>
    [Serializable]
    public class TachePlanifiee : SerializableXml<TachePlanifiee>
    {
        public string Nom = "";
        public string Args = "";
        public int NoProfil = 0;
        /// <summary>Destinataires du compte rendu (adresses séparées par « ; »)</summary>
        public string Destinataires = "";
        public int Periode = 0;
        public DateTime Prochaine = DateTime.MinValue;
        public bool Active = true;
        /// <summary>Dernière exécution réussie ; une tâche jamais lancée part du 1er janvier 1900 (depuis toujours), d'où
        /// les tâches comptent encore quelques jours en arrière (LastExecution.AddDays(-3))</summary>
        public DateTime DerniereExecution = new DateTime(1900, 1, 1);
        public string DernierResultat = "";

        /// <summary>
        /// Vrai si l'heure de la tâche est venue
        /// </summary>
        public bool EstDue(DateTime Maintenant)
        {
            return Active && Periode > 0 && Prochaine <= Maintenant;
        }

        /// <summary>
        /// Pose la prochaine exécution après Maintenant, sur la grille de la période
        /// </summary>
        public void Replanifier(DateTime Maintenant)
        {
            if (Periode <= 0) return;
            if (Prochaine == DateTime.MinValue) Prochaine = Maintenant;
            long Pas = TimeSpan.FromMinutes(Periode).Ticks;
            if (Prochaine <= Maintenant) Prochaine = Prochaine.AddTicks(((Maintenant - Prochaine).Ticks / Pas + 1) * Pas);
        }
    }

    /// <summary>
    /// Les tâches planifiées du service, gardées dans un fichier XML à côté de sa configuration.
    /// </summary>
    [Serializable]
    public class TachesPlanifiees : SerializableXml<TachesPlanifiees>
    {
        public List<TachePlanifiee> Taches = new List<TachePlanifiee>();

        public static TachesPlanifiees Charger(string Fichier)
        {
            return File.Exists(Fichier) ? LoadFromXmlFileWithError(Fichier) : new TachesPlanifiees();
        }

        public TachePlanifiee Trouver(string Nom)
        {
            return Taches.Find(t => t.Nom == Nom);
        }

        /// <summary>
        /// Ajoute la tâche, ou remplace celle du même nom
        /// </summary>
        public void Enregistrer(TachePlanifiee Tache)
        {
            Taches.RemoveAll(t => t.Nom == Tache.Nom);
            Taches.Add(Tache);
        }
    }
}
