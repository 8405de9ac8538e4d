using System;
using System.IO;
using System.Xml.Serialization;
using Port;
using TemplateObjet.ParamsControl;

namespace ImpressionDirect
{
    public partial class ParamIDirect
    {
        public partial class Options
        {
            // Ports du poste ; TOptionPort de base : rien n'est imprimé tant qu'un port n'est pas
            // choisi.
            public TOptionPort PortTicket = new TOptionPort();
            public TOptionPort PortBand = new TOptionPort();
            public TOptionPort PortCheque = new TOptionPort();
            public TOptionPort PortTiroir = new TOptionPort();
            public TOptionPort PortAfficheur = new TOptionPort();
        }

        // Réglages des ports du poste (chacun le XML d'un SerialiseurOption) et de son TPE, déclarés par
        // PluginImpressionDirect.
        public const string ClePortTicket = "ParamsPortTicket", ClePortBand = "ParamsPortBand", ClePortCheque = "ParamsPortCheque",
            ClePortTiroir = "ParamsPortTiroir", ClePortAfficheur = "ParamsPortAfficheur",
            CleTpePort = "ParamsTpePort", CleTpeActif = "ParamsTpeActif", CleTpeCodeMonnaie = "ParamsTpeCodeMonnaie";

        /// <summary>
        /// Pose les ports du poste et son TPE depuis ses réglages, puis démarre l'afficheur client sur son port (arrêté
        /// d'abord s'il tournait) ; un afficheur absent est signalé sans arrêter le programme.
        /// </summary>
        public static void ChargePorts(IParamsValues Valeurs)
        {
            Options o = OptionIDirect;
            o.PortTicket = LitPort(Valeurs, ClePortTicket);
            o.PortBand = LitPort(Valeurs, ClePortBand);
            o.PortCheque = LitPort(Valeurs, ClePortCheque);
            o.PortTiroir = LitPort(Valeurs, ClePortTiroir);
            o.PortAfficheur = LitPort(Valeurs, ClePortAfficheur);

            ProtConcert.OptionTPE tpe = ProtConcert.OptionTPE.OptionTpe;
            tpe.TpePort = LitPort(Valeurs, CleTpePort);
            tpe.Actif = Valeurs.GetBool(CleTpeActif);
            tpe.CodeMonnaie = Valeurs.Get(CleTpeCodeMonnaie, tpe.CodeMonnaie);

            Afficheur.GestionAfficheur.AfficheurEnCours.Arrete();
            if (o.PortAfficheur.IsParametrage)
            {
                try
                {
                    Afficheur.GestionAfficheur.AfficheurEnCours.Demarre(o.PortAfficheur.CreatePort());
                }
                catch (Exception ex)
                {
                    LoadResources.LoadPack.AddErrorMessage(ex);
                }
            }
        }

        /// <summary>Le port rangé sous Cle ; sans réglage, aucun port.</summary>
        static TOptionPort LitPort(IParamsValues Valeurs, string Cle)
        {
            string xml = Valeurs.GetString(Cle);
            if (xml.Trim() == "")
                return new TOptionPort();
            return ((SerialiseurOption)new XmlSerializer(typeof(SerialiseurOption)).Deserialize(new StringReader(xml))).OptionPort;
        }
    }
}
