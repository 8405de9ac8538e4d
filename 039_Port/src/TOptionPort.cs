/*
 * Base class for serializable port settings that send each printable document to a handler class
 * found at run time. Each public print method returns at once unless IsParametrage is true. It
 * then reads a type name from the ParamPort.OptionPort.Assembly entry selected by TypePortParam,
 * creates that type by reflection as an IEditPort, gives it a new port from CreatePort and calls
 * the matching Print overload. A subclass that turns IsParametrage on must also override
 * CreatePort and TypePortParam, because the base versions return null and throw. Param and
 * ParamToString provide the settings editor and its summary, and ApresParentReactive lets
 * subclasses pass a notification from that editor to listeners on this option.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Windows.Forms;
using GestionBase.ClassWrite;
using evroBex;
using TemplateObjet.ParamsControl.TypeParametre;
using Port.Params;
using VReport;
using LoadResources;
using logger;


namespace Port
{
    [Serializable]
    public class TOptionPort : AutoObject
    {
        /// <summary>
        /// Kind of port this option describes; subclasses set it in their constructor, as
        /// TOptionUSB does with TypeDePort.USB.
        /// </summary>
        public TypeDePort TypeDePort;
        /// <summary>
        /// Defaults to 1000 and is serialized with the other public fields; nothing in this class
        /// reads it.
        /// </summary>
        public int TimeOut = 1000;

        /// <summary>
        /// Raised only through OnApresParentReactive; TOptionUSB forwards its settings form's event
        /// of the same name here.
        /// </summary>
        public event EventHandler ApresParentReactive;

        /// <summary>
        /// Supplies the port assigned to each handler's Port property before Print. The base
        /// returns null, so a subclass that enables IsParametrage must override this, or every
        /// handler would receive a null port.
        /// </summary>
        public virtual IPort CreatePort()
        {
            return null;
        }

        /// <summary>
        /// Switch for every public print method below. While it is false, as here, they all return
        /// without creating a handler, loading sale data or calling any counter.
        /// </summary>
        public virtual bool IsParametrage
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Summary of the port's settings; the base has none, so it returns the translated fixed
        /// message.
        /// </summary>
        public virtual string ParamToString()
        {
            return LoadResources.LoadPack.Translate("Aucun paramètre spécifique");
        }
        /// <summary>
        /// Opens the settings editor owned by Parent; the base has nothing to edit and does
        /// nothing.
        /// </summary>
        public virtual void Param(Form Parent)
        {
        }

        /// <summary>
        /// Derived classes cannot invoke a field-like event directly, so they raise
        /// ApresParentReactive through this method; the null check skips the call when no handler
        /// is attached.
        /// </summary>
        protected void OnApresParentReactive()
        {
            if (ApresParentReactive != null)
            {
                ApresParentReactive(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Legacy path from a TLigVte line: unlike the two overloads below, it calls no
        /// CompteTicket before printing.
        /// </summary>
        [Obsolete]
        public void PrintTicket(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            PrintTicketCode(Source, LigVte, OptionVente);
        }

        /// <summary>
        /// A null line number stops before anything runs. CompteTicket runs before the print, so if
        /// the handler throws, that call has already taken effect.
        /// </summary>
        public void PrintTicket(RepGestionBase.ContexteMetier Source, long? no_ligvte, bool SansPrix)
        {
            if (!IsParametrage)
                return;
            if (no_ligvte == null)
                return;
            MetierDebit.CompteTicket(Source, no_ligvte.Value);
            PrintTicketCode(Source, no_ligvte, SansPrix);
        }

        /// <summary>
        /// Same flow as the line-number overload, but it starts from a MetierDebit that is already
        /// loaded, so nothing is reloaded. The static-style CompteTicket with the line number and
        /// the instance CompteTicket() both run before printing.
        /// </summary>
        public void PrintTicket(RepGestionBase.ContexteMetier Source, MetierDebit MetierDebit, bool SansPrix)
        {
            if (!IsParametrage)
                return;
            // The number is read again below with .Value, so a null from the second call would
            // throw InvalidOperationException.
            if (MetierDebit.GetLigVteNoLigVte() == null)
                return;
            MetierDebit.CompteTicket(Source, MetierDebit.GetLigVteNoLigVte().Value);
            MetierDebit.CompteTicket();
            PrintTicketCode(Source, MetierDebit, SansPrix);
        }

        [Obsolete]
        protected virtual void PrintTicketCode(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            // Pattern shared by all print methods. The entry must name a type Type.GetType can
            // resolve (assembly-qualified if it lives outside the calling assembly and mscorlib),
            // with a public parameterless constructor, implementing IEditPort. An unresolved name
            // returns null and CreateInstance throws ArgumentNullException; a type of the wrong
            // kind throws InvalidCastException.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Ticket));
            // A new handler and a new port are created on every call and nothing is cached between
            // prints; Port has to be set before Print can use it.
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, LigVte, OptionVente);
        }
        /// <summary>
        /// Turns a line number into its debit: it loads the sale line, then that line's debit, and
        /// passes it to the MetierDebit overload. A subclass that overrides that overload therefore
        /// changes this path as well.
        /// </summary>
        protected virtual void PrintTicketCode(RepGestionBase.ContexteMetier Source, long? no_ligvte, bool SansPrix)
        {
            if (no_ligvte == null)
                return;
            MetierDebit m = MetierJourneeVente.LoadLigVte(Source, no_ligvte.Value).LoadDebit(Source, no_ligvte.Value);
            PrintTicketCode(Source, m, SansPrix);
        }

        /// <summary>
        /// Last step of both current PrintTicket paths; SansPrix is passed to the handler
        /// unchanged.
        /// </summary>
        protected virtual void PrintTicketCode(RepGestionBase.ContexteMetier Source, MetierDebit MetierDebit, bool SansPrix)
        {
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Ticket));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, MetierDebit, SansPrix);
        }

        [Obsolete]
        public virtual void TicketCartePrePayer(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TCP_Carte CP_Carte, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            // The obsolete overload uses the TicketCartePrePayer entry, while the current one
            // below uses TicketCartePrePayerNF525, so each overload needs its own entry to
            // resolve.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TicketCartePrePayer));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, CP_Carte, LigVte, OptionVente);
        }
        

        /// <summary>
        /// Ticket carte prépayer
        /// </summary>
        /// <param name="MetierCPCarte">le metier carte cp acheté</param>
        public virtual void TicketCartePrePayer(RepGestionBase.ContexteMetier Source, MetierCPCarte MetierCPCarte, MetierDebit MetierDebit, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TicketCartePrePayerNF525));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, MetierCPCarte, MetierDebit, OptionVente);
        }

        [Obsolete]
        public virtual void TicketService(RepGestionBase.ContexteMetier Source, norteRo.Metier.Vente.MetierTicketService MetierTicketService, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente, string[] Message, DateTime? Dateprevisionnel)
        {
            if (!IsParametrage)
                return;
            // Both TicketService overloads use the same entry; the handler tells them apart only
            // by which Print overload is called.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TicketService));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, MetierTicketService, LigVte, OptionVente, Message, Dateprevisionnel);
        }

        public virtual void TicketService(RepGestionBase.ContexteMetier Source, norteRo.Metier.Vente.MetierTicketService MetierTicketService , MetierDebit MetierDebit, string[] Message, DateTime? Dateprevisionnel)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TicketService));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, MetierTicketService, MetierDebit, Message, Dateprevisionnel);
        }

        [Obsolete]
        public virtual void PrintBandeCaisse(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            // Both PrintBandeCaisse overloads also share one entry, BandCaisse.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].BandCaisse));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, LigVte, OptionVente);
        }

        public virtual void PrintBandeCaisse(RepGestionBase.ContexteMetier Source, MetierDebit MetierDebit)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].BandCaisse));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, MetierDebit);
        }

        public virtual void PrintCheque(RepGestionBase.ContexteMetier Source, OptionCheque OptionCheque)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Cheque));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, OptionCheque);
        }

        public virtual void PrintFacturette(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Facturette));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, LigVte, OptionVente);
        }

        public virtual void PrintZ(RepGestionBase.ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<string> ListMags, bool TouteCaisse, int CaisseDeb, int CaisseFin, bool RemiseBanque, bool Bons, bool RemiseEs)
        {
            if (!IsParametrage)
                return;
            // Every filter argument goes to the Z handler unchanged and in the same order; this
            // method does not inspect the dates, store list or register range.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Z));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, DateDeb, DateFin, ListMags, TouteCaisse, CaisseDeb, CaisseFin, RemiseBanque, Bons, RemiseEs);
        }

        /// <summary>
        /// Public drawer entry: CptOpenTiroir runs first, then the virtual OpenTiroirCode. A
        /// subclass that overrides only OpenTiroirCode still keeps the CptOpenTiroir call.
        /// </summary>
        public void OpenTiroir(RepGestionBase.ContexteMetier Source)
        {
            if (!IsParametrage)
                return;
            MetierJourneeVente.CptOpenTiroir(Source);
            OpenTiroirCode(Source);
        }

        protected virtual void OpenTiroirCode(RepGestionBase.ContexteMetier Source)
        {
            // The check is repeated because this protected virtual method can be called from
            // subclasses without passing through OpenTiroir.
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Tiroir));
            TicketClassePort.Port = CreatePort();
            // Only the context carries data here; the handler gets null as its payload.
            TicketClassePort.Print(Source, null);
        }

        public virtual void PrintMessageTiroir(RepGestionBase.ContexteMetier Source)
        {
            if (!IsParametrage)
                return;
            // Same null-payload call as the drawer, but it uses the MessageTiroir entry and does
            // not call CptOpenTiroir.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].MessageTiroir));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, null);
        }

        public virtual void PrintFondCaisse(RepGestionBase.ContexteMetier Source, MetierJourneeVente.UMsgLogFondCaisse UMsgLogFondCaisse)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].FondCaisse));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, UMsgLogFondCaisse);
        }

        public virtual void PrintRemiseBanque(RepGestionBase.ContexteMetier Source, decimal Montant, decimal Ancien, string Monnaies, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].RemiseBanque));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, Montant, Ancien, Monnaies, OptionVente);
        }

        public virtual void DebutTicket(RepGestionBase.ContexteMetier Source)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].DebutTicket));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source);
        }

        /// <summary>
        /// Blind deposit notice: the Aveugle module entry, which takes the extra reglement argument.
        /// </summary>
        public virtual void PrintAveugle(RepGestionBase.ContexteMetier Source, decimal Montant, decimal Ancien, string reglement, string Monnaies, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Aveugle));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, Montant, Ancien, reglement, Monnaies, OptionVente);
        }

        public virtual void PrintBon(RepGestionBase.ContexteMetier Source, GestionBase.ClassWrite.TBon Bon, GestionBase.ClassWrite.TMembre Membre , OptionsBon OptionsBon, OptionVente OptionVente)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].Bon));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, Bon, Membre, OptionsBon, OptionVente);
        }
        [Obsolete]
        public virtual void PrintBonCD(RepGestionBase.ContexteMetier Source, TModReg ModReg, OptionVente OptionVente, LCarte Carte)
        {
            if (!IsParametrage)
                return;
            // The obsolete TModReg/LCarte overload and the MetierDebit.ModReg overload below share
            // the BonCD entry.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].BonCD));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, ModReg, OptionVente, Carte);
        }
        public virtual void PrintBonCD(RepGestionBase.ContexteMetier Source, MetierDebit.ModReg ModReg)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].BonCD));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source,  ModReg);
        }

        public virtual void PrintSaisieBarre(RepGestionBase.ContexteMetier Source, OptionSaisieBarre Params)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].EditSaisieBarre));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, Params);
        }

        public virtual void PrintEtiquetteBon(RepGestionBase.ContexteMetier Source, OptionBons OptionsBons)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].EtiquetteBons));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, OptionsBons);
        }

        public virtual void PrintEtiquetteClient(RepGestionBase.ContexteMetier Source, OptionClients OptionClients)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].EtiquetteClient));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, OptionClients);
        }

        public virtual void PrintEtiquetteCarteInterne(RepGestionBase.ContexteMetier Source, string No_CP_Carte)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].EtiquetteCarteInterne));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, No_CP_Carte);
        }

        public virtual void EditionDesVente(RepGestionBase.ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<string> ListMags, bool TouteCaisse, int CaisseDeb, int CaisseFin, bool EditLibelle, bool FiltreH, DateTime HeureDeb, DateTime HeureFin, bool FiltreD, long CodeDeb, long CodeFin)
        {
            if (!IsParametrage)
                return;
            // The thirteen arguments after Source are forwarded in this exact order, so the
            // handler's matching Print overload receives them position by position.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].EditionDesVente));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, DateDeb, DateFin, ListMags, TouteCaisse, CaisseDeb, CaisseFin, EditLibelle,FiltreH,HeureDeb,HeureFin, FiltreD, CodeDeb, CodeFin);
        }

        public virtual void MessageDefectueur(RepGestionBase.ContexteMetier Source, string Message, string Code)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].MessageDefectueux));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, Message, Code);
        }

        public virtual void TestImpressionTicket(RepGestionBase.ContexteMetier Source)
        {
            if (!IsParametrage)
                return;
            // Both test prints pass only the context; each uses its own entry,
            // TestImpressionTicket or TestImpressionEltron.
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TestImpressionTicket));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source);
        }

        public virtual void TestImpressionEltron(RepGestionBase.ContexteMetier Source)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].TestImpressionEltron));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source);
        }

        public virtual void ImpressionTransfert(RepGestionBase.ContexteMetier Source, OptionSaisieBarre OptionSaisieBarre)
        {
            if (!IsParametrage)
                return;
            IEditPort TicketClassePort = (IEditPort)Activator.CreateInstance(Type.GetType(ParamPort.OptionPort.Assembly[(int)TypePortParam].ImpressionTransfert));
            TicketClassePort.Port = CreatePort();
            TicketClassePort.Print(Source, OptionSaisieBarre);
        }

        #region Parametre

        /// <summary>
        /// Index into ParamPort.OptionPort.Assembly used by every handler lookup; the (int) cast
        /// makes the enum value the array position, so a value beyond the array throws
        /// IndexOutOfRangeException. The base throws with a translated message, so any subclass
        /// with IsParametrage true must override it, as TOptionUSB does with TypePortParam.Usb.
        /// </summary>
        public virtual TypePortParam TypePortParam
        {
            get
            {
                throw new Exception(LoadPack.Translate("Vous devez implémenter TypePortParam"));
            }
        }
        #endregion
    }

}
