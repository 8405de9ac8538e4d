using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using LoadResources;
using norroZo.IMail;
using norroZo.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;

namespace norteRo.Metier.Client
{
    /// <summary>
    /// Mailing (table mailing) : son libellé et ses paramètres (XML de MailingParams) : les filtres qui
    /// choisissent les clients, les méthodes d'envoi permises, les textes du SMS et du message mobile.
    /// </summary>
    public class MetierMailing : CMetier
    {
        public enum TypeEnvoi
        {
            [Description("Fichier")] Fichier = 0,
            [Description("SMS")] SMS = 1,
            [Description("Application mobile")] AppMobile = 2,
        }

        /// <summary>Balises d'un texte (#Nom#...), remplacées par la donnée de chaque client.</summary>
        public enum ChampSMS
        {
            [Description("Nom")] Nom,
            [Description("Prénom")] Prenom,
            [Description("Code postal")] CodePostal,
            [Description("Ville")] Ville,
        }

        /// <summary>Filtre des clients : les filtres d'un même type s'ajoutent (ou), les types se cumulent (et).</summary>
        public class MailingFilter
        {
            public enum TypeFiltre
            {
                [Description("Magasin")] Magasin,
                [Description("Code postal")] CodePostal,
                [Description("Ville")] Ville,
            }

            public TypeFiltre Type;
            public string Valeur = "";

            public override string ToString()
            {
                return EnumDescription.ReturnDescription(Type) + " : " + Valeur;
            }
        }

        public class MailingParams : SerializableXml<MailingParams>
        {
            public List<TypeEnvoi> Methods = new List<TypeEnvoi>();
            public List<MailingFilter> Filtres = new List<MailingFilter>();
            public string SMSMessage = "";
            public string MobileMessage = "";
        }

        /// <summary>Un client du mailing ; Cle est sa clé Fidelisa ("" s'il n'en a pas).</summary>
        public class InfoMailing
        {
            public long No_Membre;
            public string Nom, Prenom, Mail, Telephone, CodePostal, Ville, Cle;
        }

        private TClassTable _Mailing;
        private MailingParams _Params;

        public MetierMailing()
            : base()
        {
            // Les paramètres sont relus à chaque chargement et réécrits avant chaque sauvegarde.
            this.EvApresLoad += delegate (object sender, ContexteMetierForLoadEventArgs e) { _Params = null; };
            this.EvAvantSauvegarde += delegate (object sender, ContexteMetierEventArgs e)
            {
                _Mailing["params"] = GetMailingParams().ToXml();
            };
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Mailing = new TClassTable(Parent, new TRefTable("mailing"), ContexteCMetier);
            return new TClassTable[] { _Mailing };
        }

        public static MetierMailing LoadFromNoMailing(ContexteMetier Contexte, string No_Mailing)
        {
            MetierMailing Mailing = new MetierMailing();
            Mailing.Load(Contexte, new ChampWhere("mailing", "mailing.no_mailing = " + System.Convert.ToInt64(No_Mailing)));
            return Mailing;
        }

        public MailingParams GetMailingParams()
        {
            if (_Params == null)
                _Params = MailingParams.LoadFromXML((string)_Mailing["params"] ?? "") ?? new MailingParams();
            return _Params;
        }

        public string GetMailingLibelle()
        {
            return (string)_Mailing["libelle"] ?? "";
        }

        public void SetMailingLibelle(string Libelle)
        {
            _Mailing["libelle"] = Libelle;
        }

        /// <summary>
        /// Les clients choisis par les filtres, hors quarantaine ; sans AvecRefus, ceux qui refusent les
        /// mailings (membre.flag &amp; 1) sont laissés ; AchatDepuis garde ceux qui ont acheté depuis cette date.
        /// </summary>
        public List<InfoMailing> GetInfoMailing(ContexteMetier Contexte, bool AvecRefus, DateTime? AchatDepuis)
        {
            List<InfoMailing> Liste = new List<InfoMailing>();
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                IDbCommand Cmd = Reader.CreateCommand("");
                StringBuilder Sql = new StringBuilder(
                    "SELECT m.no_membre, COALESCE(m.nom, ''), COALESCE(m.prenom, ''), COALESCE(m.mail, ''), COALESCE(m.tel1, ''), " +
                    "COALESCE(a.code_postal, ''), COALESCE(a.ville, ''), COALESCE((SELECT MAX(cm.cle) FROM cachemembre AS cm WHERE cm.no_membre = m.no_membre), '') " +
                    "FROM membre AS m LEFT JOIN familleclient AS f ON f.no_familleclient = m.no_familleclient LEFT JOIN adresses AS a ON a.no_adresses = f.no_adresses " +
                    "WHERE COALESCE(m.quarantaine, 0) = 0");
                if (!AvecRefus)
                    Sql.Append(" AND (COALESCE(m.flag, 0) & 1) = 0");
                if (AchatDepuis != null)
                {
                    Sql.Append(" AND EXISTS (SELECT 1 FROM carte AS c JOIN ligvte AS l ON l.no_carte = c.no_carte JOIN entvte AS e ON e.no_entvte = l.no_entvte WHERE c.no_membre = m.no_membre AND e.date_vte >= @depuis)");
                    Parametre(Cmd, "@depuis", AchatDepuis.Value);
                }
                foreach (MailingFilter.TypeFiltre Type in Enum.GetValues(typeof(MailingFilter.TypeFiltre)))
                {
                    List<string> Conditions = new List<string>();
                    foreach (MailingFilter Filtre in GetMailingParams().Filtres)
                    {
                        if (Filtre.Type != Type)
                            continue;
                        string Nom = "@f" + Cmd.Parameters.Count;
                        switch (Type)
                        {
                            case MailingFilter.TypeFiltre.Magasin:
                                Conditions.Add("f.no_magasin = " + Nom);
                                Parametre(Cmd, Nom, System.Convert.ToInt64(Filtre.Valeur));
                                break;
                            case MailingFilter.TypeFiltre.CodePostal:
                                Conditions.Add("a.code_postal LIKE " + Nom);
                                Parametre(Cmd, Nom, Filtre.Valeur + "%");
                                break;
                            case MailingFilter.TypeFiltre.Ville:
                                Conditions.Add("lower(a.ville) = lower(" + Nom + ")");
                                Parametre(Cmd, Nom, Filtre.Valeur);
                                break;
                        }
                    }
                    if (Conditions.Count > 0)
                        Sql.Append(" AND (" + string.Join(" OR ", Conditions) + ")");
                }
                Sql.Append(" ORDER BY m.nom, m.prenom, m.no_membre");
                Cmd.CommandText = Sql.ToString();
                try
                {
                    using (IDataReader R = Cmd.ExecuteReader())
                        while (R.Read())
                            Liste.Add(new InfoMailing
                            {
                                No_Membre = R.GetInt64(0), Nom = R.GetString(1), Prenom = R.GetString(2), Mail = R.GetString(3),
                                Telephone = R.GetString(4), CodePostal = R.GetString(5), Ville = R.GetString(6), Cle = R.GetString(7)
                            });
                }
                finally
                {
                    Reader.CloseCommand(Cmd);
                }
            });
            return Liste;
        }

        private static void Parametre(IDbCommand Cmd, string Nom, object Valeur)
        {
            IDbDataParameter P = Cmd.CreateParameter();
            P.ParameterName = Nom;
            P.Value = Valeur;
            Cmd.Parameters.Add(P);
        }

        /// <summary>Le texte où chaque balise #Champ# est remplacée par la donnée du client.</summary>
        public static string RemplaceChamps(string Texte, InfoMailing Info)
        {
            return Texte.Replace("#Nom#", Info.Nom).Replace("#Prenom#", Info.Prenom).Replace("#CodePostal#", Info.CodePostal).Replace("#Ville#", Info.Ville);
        }

        /// <summary>
        /// Met en file sur le service un SMS par client du mailing qui a un téléphone (remis par la passerelle
        /// SMS du service) ; rend le nombre de SMS.
        /// </summary>
        public int EnvoiSMS(ContexteMetier Contexte, string Texte)
        {
            int Nombre = 0;
            foreach (InfoMailing Info in GetInfoMailing(Contexte, false, null))
            {
                if (Info.Telephone.Trim() == "")
                    continue;
                UMessage Message = new UMessage { BigBody = RemplaceChamps(Texte, Info), BigBodyIsHTML = false };
                Message.AddRecipient("sms:" + Info.Telephone.Trim());
                Contexte.EnqueueWork(Message);
                Nombre++;
            }
            return Nombre;
        }

        /// <summary>
        /// Écrit les clients du mailing dans un fichier (une ligne de titres puis une ligne par client,
        /// séparées par des points-virgules) ; rend le nombre de clients.
        /// </summary>
        public int ExportFichier(ContexteMetier Contexte, string Fichier)
        {
            List<InfoMailing> Liste = GetInfoMailing(Contexte, false, null);
            using (StreamWriter W = new StreamWriter(Fichier, false, Encoding.UTF8))
            {
                W.WriteLine(string.Join(";", LoadPack.Translate("Nom"), LoadPack.Translate("Prénom"), LoadPack.Translate("Mail"), LoadPack.Translate("Téléphone"), LoadPack.Translate("Code postal"), LoadPack.Translate("Ville")));
                foreach (InfoMailing Info in Liste)
                    W.WriteLine(string.Join(";", new string[] { Info.Nom, Info.Prenom, Info.Mail, Info.Telephone, Info.CodePostal, Info.Ville }.Select(s => s.Replace(";", ","))));
            }
            return Liste.Count;
        }

        /// <summary>
        /// Poste le message sur l'application mobile (service Fidelisa) des clients du mailing qui y sont connus.
        /// </summary>
        public void SetEnvoiPublicPostageFidelisa(ContexteMetier Contexte, string Corps)
        {
            if (!FidelisaApi.IsFidelisa(Contexte.UserParam))
                throw new InvalidOperationException(LoadPack.Translate("Le service Fidelisa n'est pas activé !"));
            List<string> Cles = new List<string>();
            foreach (InfoMailing Info in GetInfoMailing(Contexte, false, null))
                if (Info.Cle != "")
                    Cles.Add(Info.Cle);
            new FidelisaApi(Contexte).PostMessage(Corps, Cles);
        }
    }
}
