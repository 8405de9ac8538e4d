/*
 * Holds printing configuration for each value of the TypePortParam enumeration. Each value gets an
 * AssemblyPort record whose fields are strings of the form "Namespace.TypeName,AssemblyName", one
 * per kind of printed document. The ParamPort constructor sizes the array from the enum, allocates
 * every record, then fills them all with the same default type names through _DefautPlug. A single
 * static instance, created when the class is initialized, is shared by all callers, so a change to
 * one record's fields is seen everywhere. AssemblyPort only stores strings and loads nothing
 * itself.
 */
namespace Port
{
    public partial class ParamPort
    {
        /// <summary>
        /// There is one slot per enum member, and _DefautPlug indexes it by the enum's (int) value,
        /// which stays in range only if the values run from 0 to count minus 1; for example, five
        /// members need the values 0 to 4.
        /// </summary>
        public AssemblyPort[] Assembly = new AssemblyPort[System.Enum.GetValues(typeof(TypePortParam)).Length];

        /// <summary>
        /// Allocation has to come before the defaults loop, because _DefautPlug writes into
        /// Assembly[i] and a null slot would throw NullReferenceException.
        /// </summary>
        public ParamPort()
        {
            for (int k = 0; k < Assembly.Length; k++)
                Assembly[k] = new AssemblyPort();


            //initialistion des parametres par défaut
            foreach (TypePortParam Port in System.Enum.GetValues(typeof(TypePortParam)))
                _DefautPlug(Port);
        }
		
        /// <summary>
        /// Overwrites every listed field of the given port's record with fixed type names, so all
        /// ports start identical and any earlier values in that record are lost.
        /// </summary>
        void _DefautPlug(TypePortParam TypePort)
        {
            Assembly[(int)TypePort].Ticket = "ImpressionDirect.Ticket.TicketEpson,ImpressionDirect";
            Assembly[(int)TypePort].BandCaisse = "ImpressionDirect.BandeCaisse.BandeCaisseEpson,ImpressionDirect";
            Assembly[(int)TypePort].Tiroir = "ImpressionDirect.Tiroir.TiroirEpson,ImpressionDirect";
            Assembly[(int)TypePort].Cheque = "ImpressionDirect.Cheque.ChequeEpson,ImpressionDirect";
            Assembly[(int)TypePort].Facturette = "ImpressionDirect.Facturette.FacturetteEpson,ImpressionDirect";
            Assembly[(int)TypePort].Z = "ImpressionDirect.Z.ZEpson,ImpressionDirect";
            Assembly[(int)TypePort].MessageTiroir = "ImpressionDirect.BandeCaisse.MessageTiroirEpson,ImpressionDirect";
            Assembly[(int)TypePort].FondCaisse = "ImpressionDirect.BandeCaisse.MessageFondCaisseEpson,ImpressionDirect";
            Assembly[(int)TypePort].RemiseBanque = "ImpressionDirect.BandeCaisse.MessageRemiseBanqueEpson,ImpressionDirect";
            Assembly[(int)TypePort].Aveugle = "ImpressionDirect.BandeCaisse.MessageRBAveugle,ImpressionDirect";
            Assembly[(int)TypePort].DebutTicket = "ImpressionDirect.Ticket.DebutTicket,ImpressionDirect";
            Assembly[(int)TypePort].Bon = "ImpressionDirect.Ticket.PBon,ImpressionDirect";
            Assembly[(int)TypePort].BonCD = "ImpressionDirect.Ticket.PBonCD,ImpressionDirect";
            Assembly[(int)TypePort].EditSaisieBarre = "ImpressionDirect.SaisieBar.EditSaisieBarre,ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteBons = "ImpressionDirect.Eltron.EltronBon, ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteClient = "ImpressionDirect.Eltron.EltronCli, ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteCarteInterne = "ImpressionDirect.Eltron.EltronCarteInterne, ImpressionDirect";
            Assembly[(int)TypePort].EditionDesVente = "ImpressionDirect.Edition.EditionDesVente, ImpressionDirect";
            Assembly[(int)TypePort].MessageDefectueux = "ImpressionDirect.Edition.EMessageDefectueux, ImpressionDirect";
            Assembly[(int)TypePort].TestImpressionTicket = "ImpressionDirect.Ticket.TestImpressionTicket, ImpressionDirect";
            Assembly[(int)TypePort].TestImpressionEltron = "ImpressionDirect.Eltron.TestImpressionEltron, ImpressionDirect";
            // This field is still assigned even though it is marked Obsolete, so each record
            // carries a value for it alongside the NF525 entry set at the end.
            Assembly[(int)TypePort].TicketCartePrePayer = "ImpressionDirect.Ticket.TicketCartePrePayer, ImpressionDirect";
            Assembly[(int)TypePort].TicketService = "ImpressionDirect.Ticket.TicketService, ImpressionDirect";
            Assembly[(int)TypePort].ImpressionTransfert = "ImpressionDirect.SaisieBar.ImpressionTransfert, ImpressionDirect";
            Assembly[(int)TypePort].TicketCartePrePayerNF525 = "ImpressionDirect.Ticket.TicketCartePrePayerNF525, ImpressionDirect";
        }
        //une seul option commune puisque paramétrage par poste
        public static ParamPort OptionPort = new ParamPort();
    }
    /// <summary>
    /// Stores one type-name string per document kind for a single port. Every field starts as an
    /// empty string, which remains only in instances that never pass through _DefautPlug, since
    /// that method assigns all of them.
    /// </summary>
    public class AssemblyPort
    {
        public string Ticket = "";
        public string BandCaisse = "";
        public string Tiroir = "";
        public string Cheque = "";
        public string Facturette = "";
        public string Z = "";
        public string MessageTiroir = "";
        public string FondCaisse = "";
        public string RemiseBanque = "";
        public string Aveugle = "";
        public string DebutTicket = "";
        public string Bon = "";
        public string BonCD = "";
        public string EditSaisieBarre = "";
        public string EtiquetteBons = "";
        public string EtiquetteClient = "";
        public string EtiquetteCarteInterne = "";
        public string EditionDesVente = "";
        public string MessageDefectueux = "";
        public string TestImpressionTicket = "";
        public string TestImpressionEltron = "";
        /// <summary>
        ///elements de page de garde de cartes prépayées non conforme NF 525
        ///elles ne sont plus imprimées
        ///</summary>
        [System.Obsolete]
        public string TicketCartePrePayer = "";
        public string TicketService = "";
        public string ImpressionTransfert = "";
        ///<summary>
        ///element de page de garde des cartes prépayées format NF 525
        ///</summary>
        public string TicketCartePrePayerNF525 = "";
    }
}
