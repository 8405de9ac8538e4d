using System;
using norroZo.Utilitaire;
using RepGestionBase;

namespace galreTo
{
    /// <summary>
    /// Tâche planifiée de la synchronisation avec la place de marché (CronArgsGarant, réglée par Velvovel.ArgsGarant) :
    /// magasins et société, catalogue (ImportationRef), commandes de la place importées en ventes, stock publié (tout
    /// avec SynchroTotal ou au premier passage, sinon ce qui a changé depuis le dernier) et, avec ExportationCde, le
    /// fichier des commandes fournisseur remis à URL / EmailAddress.
    /// </summary>
    public class TacheGarant : CronTacheWithArgs<CronArgsGarant>
    {
        public override bool ModernLog { get { return true; } }

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            AdherentSync Adherent = _Configuration.AdherentSync;
            MarketPlace Place = new MarketPlace(ctx.Logs, Adherent);
            Place.GestionMagasin(ctx);
            if (Adherent.ImportationRef) Place.GetReferencier(ctx);
            Place.ImportationCommande(ctx);
            Place.SendStock(ctx, _Configuration.SynchroTotal || LastExecution == DateTime.MinValue ? (DateTime?)null : LastExecution);
            if (Adherent.ExportationCde)
            {
                string Fichier = Place.SetCdeFour(ctx);
                SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, NoProfil, "", _Configuration.EmailSubject, "",
                          new[] { Fichier }, new[] { System.IO.Path.GetFileName(Fichier) }, false, false);
            }
        }
    }
}
