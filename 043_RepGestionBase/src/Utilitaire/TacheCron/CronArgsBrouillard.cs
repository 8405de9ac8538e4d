using System;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// Réglages du brouillard de caisse (EditionsSpec.Brouillard.BrouillardCaisse) : les rubriques à éditer.
    /// </summary>
    public class CronArgsBrouillard
    {
        [Flags]
        public enum BrouillardOptions
        {
            /// <summary>Ventes, retours, soldes, promotions, tickets et règlements encaissés.</summary>
            VENTES_EDITION = 1,
            /// <summary>Bons émis : avoirs, acomptes, arrhes.</summary>
            BONS_EDITION = 2,
            /// <summary>Remise en banque des cartes et des chèques.</summary>
            REMISE_BANQUE_EDITION = 4,
            /// <summary>Remise des espèces, fond de caisse et remises à l'aveugle.</summary>
            REMISE_ESPECES_EDITION = 8,
            /// <summary>Ventes éditées sans ticket définitif (journal).</summary>
            VENT_EDT_NON_DEF_TICJ = 16,
            /// <summary>Détail des règlements : règlements différés et leur date.</summary>
            REGLEMENTS = 32,
            CLIENTS = 64,
            LIGNES_CLASSES = 128,
            VENDEURS = 256,
            DOCS_COMPTABLES = 512
        }
    }
}
