using System;
using System.Collections.Generic;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.Vente
{
    /// <summary>
    /// Ticket de service d'un article (table ticketservice, par mode critique) : le titre et le texte imprimés sur le
    /// ticket remis au client quand l'article est vendu (retouche, dépôt...).
    /// </summary>
    public class MetierTicketService : CMetier
    {
        public class TInfoService
        {
            public string Titre = "";
            /// <summary>Le texte, ligne par ligne.</summary>
            public string[] TextTicket = new string[0];
        }

        private TClassTable _TicketService;
        public readonly TInfoService InfoService = new TInfoService();

        public MetierTicketService(List<PluginMetier> PluginMetiers = null) : base(PluginMetiers)
        {
            EvApresLoad += (sender, e) => _Lecture();
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _TicketService = new TClassTable(Parent, new TRefTable("ticketservice"), ContexteCMetier);
            return new TClassTable[] { _TicketService };
        }

        private void _Lecture()
        {
            InfoService.Titre = Convert.ToString(_TicketService["titre"] ?? "");
            string Texte = Convert.ToString(_TicketService["textticket"] ?? "").Replace("\r\n", "\n");
            InfoService.TextTicket = Texte == "" ? new string[0] : Texte.Split('\n');
        }

        public static MetierTicketService LoadFromTicketService(ContexteMetier Contexte, long No_TicketService)
        {
            MetierTicketService Ts = new MetierTicketService();
            Ts.Load(Contexte, new ChampWhere("ticketservice", string.Format("ticketservice.no_ticketservice = {0}", No_TicketService)));
            return Ts;
        }

        /// <summary>
        /// Les tickets de service actifs, par mode critique, lus une fois pour la vente.
        /// </summary>
        public class GestionVente
        {
            private readonly Dictionary<long, MetierTicketService> _DicCritMod = new Dictionary<long, MetierTicketService>();

            public void Load(ContexteMetier Contexte)
            {
                List<long[]> Liste = new List<long[]>();
                Contexte.SQLReader("SELECT no_ticketservice, no_critmod FROM ticketservice WHERE COALESCE(quarantaine, 0) = 0 AND no_critmod IS NOT NULL ORDER BY no_ticketservice",
                    (RepGestionSQL.SQLReaderResult d) => Liste.Add(new long[] { d.DataReader.GetInt64(0), d.DataReader.GetInt64(1) }));
                lock (_DicCritMod)
                {
                    _DicCritMod.Clear();
                    foreach (long[] L in Liste)
                        if (!_DicCritMod.ContainsKey(L[1])) _DicCritMod.Add(L[1], LoadFromTicketService(Contexte, L[0]));
                }
            }

            public bool IsService(long No_CritMod)
            {
                lock (_DicCritMod) return _DicCritMod.ContainsKey(No_CritMod);
            }

            /// <summary>
            /// Le ticket de service du mode critique, null s'il n'en a pas.
            /// </summary>
            public MetierTicketService GetMetierTicketService(long No_CritMod)
            {
                MetierTicketService Ts;
                lock (_DicCritMod) return _DicCritMod.TryGetValue(No_CritMod, out Ts) ? Ts : null;
            }
        }
    }
}
