using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RepGestionBase;
using TemplateObjet.ParamsControl;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Client du service de fidélité mobile Fidelisa (API REST en JSON, adresse et clé dans les paramètres
    /// utilisateur "FidelisaUrl" et "FidelisaCle").
    /// PARTIE MINIMALE écrite par la branche model2 pour 013 (LCartes, TModReg) et 025 (MetierClient) : lecture des
    /// points d'une carte, des gains d'un membre, envoi d'un membre. Le reste (pages de clients, pays, points...)
    /// revient au propriétaire de norroZo.Utilitaire, dans une autre partie de cette classe.
    /// </summary>
    public partial class FidelisaApi
    {
        [DataContract]
        public class card
        {
            [DataMember] public string uuid;
            [DataMember] public string title;
            [DataMember] public string card_number;
            [DataMember] public string expired_at;
            [DataMember] public string customer_uuid;
            [DataMember] public int? points;
        }

        [DataContract]
        public class Cards
        {
            [DataMember] public card[] cards = new card[0];
        }

        [DataContract]
        public class customer
        {
            [DataMember] public string uuid;
            [DataMember] public string third_id;
            [DataMember] public string first_name;
            [DataMember] public string last_name;
            [DataMember] public string email;
            [DataMember] public string phone;
            [DataMember] public string address1;
            [DataMember] public string zipcode;
            [DataMember] public string city;
            [DataMember] public int? points;
        }

        [DataContract]
        public class Gain
        {
            [DataMember] public string uuid;
            [DataMember] public string code;
            [DataMember] public string customer_id;
            [DataMember] public string discount;
            [DataMember] public string price;
        }

        [DataContract]
        public class Gains
        {
            [DataMember(Name = "gains")] public List<Gain> Gain = new List<Gain>();
        }

        private readonly string _Url;
        private readonly string _Cle;

        public FidelisaApi(ContexteMetier ContexteMetier)
        {
            _Url = ContexteMetier.UserParam.GetString("FidelisaUrl").TrimEnd('/') + "/";
            _Cle = ContexteMetier.UserParam.GetString("FidelisaCle");
        }

        /// <summary>
        /// Vrai si le service est réglé pour l'utilisateur.
        /// </summary>
        public static bool IsFidelisa(IParamsValues UserParam)
        {
            return UserParam != null && !string.IsNullOrEmpty(UserParam.GetString("FidelisaUrl"));
        }

        private T Appel<T>(string Methode, string Chemin, object Corps) where T : class
        {
            HttpWebRequest Requete = (HttpWebRequest)WebRequest.Create(_Url + Chemin);
            Requete.Method = Methode;
            Requete.Accept = "application/json";
            Requete.Headers["Authorization"] = "Bearer " + _Cle;
            if (Corps != null)
            {
                Requete.ContentType = "application/json";
                using (Stream S = Requete.GetRequestStream())
                    new DataContractJsonSerializer(Corps.GetType()).WriteObject(S, Corps);
            }
            using (WebResponse Reponse = Requete.GetResponse())
            using (Stream S = Reponse.GetResponseStream())
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(S);
        }

        private static string Lire(ContexteMetier Contexte, string Sql)
        {
            string Valeur = null;
            Contexte.SQLReader(Sql, delegate(RepGestionSQL.SQLReaderResult R) { if (Valeur == null && !R.DataReader.IsDBNull(0)) Valeur = Convert.ToString(R.DataReader.GetValue(0)); });
            return Valeur;
        }

        /// <summary>
        /// Points de la carte No_Carte (cherchée par son code) ; rend la carte et son client, null si inconnue.
        /// </summary>
        public int? GetPoint(ContexteMetier Contexte, long No_Carte, ref card Card, ref customer Customer)
        {
            string Code = Lire(Contexte, string.Format("SELECT co.code FROM codecarte AS cc JOIN code AS co USING(no_code) WHERE cc.no_carte = {0}", No_Carte));
            if (string.IsNullOrEmpty(Code)) return null;
            Cards Trouvees = Appel<Cards>("GET", "cards?card_number=" + Uri.EscapeDataString(Code.Trim()), null);
            if (Trouvees == null || Trouvees.cards == null || Trouvees.cards.Length == 0) return null;
            Card = Trouvees.cards[0];
            if (!string.IsNullOrEmpty(Card.customer_uuid))
                Customer = Appel<customer>("GET", "customers/" + Uri.EscapeDataString(Card.customer_uuid), null);
            return Card.points;
        }

        /// <summary>
        /// Gains à consommer du membre (relié au service par sa clé cachemembre) ; null s'il n'y est pas relié.
        /// </summary>
        public Gains GetGains(ContexteMetier Contexte, long No_Membre)
        {
            string Uuid = Lire(Contexte, string.Format("SELECT cle FROM cachemembre WHERE no_membre = {0}", No_Membre));
            return string.IsNullOrEmpty(Uuid) ? null : Appel<Gains>("GET", "customers/" + Uri.EscapeDataString(Uuid) + "/gains", null);
        }

        /// <summary>
        /// Envoie le membre au service : création, ou mise à jour s'il y est déjà relié (cachemembre).
        /// </summary>
        public customer PostClient(ContexteMetier Contexte, long No_Membre)
        {
            customer Client = null;
            Contexte.SQLReader(string.Format("SELECT m.nom, m.prenom, m.mail, m.tel1, ad.adresse1, ad.code_postal, ad.ville, (SELECT cle FROM cachemembre AS cm WHERE cm.no_membre = m.no_membre LIMIT 1) FROM membre AS m LEFT JOIN familleclient AS fc USING(no_familleclient) LEFT JOIN adresses AS ad USING(no_adresses) WHERE m.no_membre = {0}", No_Membre),
                delegate(RepGestionSQL.SQLReaderResult R)
                {
                    Func<int, string> T = i => R.DataReader.IsDBNull(i) ? "" : Convert.ToString(R.DataReader.GetValue(i)).Trim();
                    Client = new customer { third_id = No_Membre.ToString(), last_name = T(0), first_name = T(1), email = T(2), phone = T(3), address1 = T(4), zipcode = T(5), city = T(6), uuid = T(7) };
                });
            if (Client == null) return null;
            return string.IsNullOrEmpty(Client.uuid) ? Appel<customer>("POST", "customers", Client) : Appel<customer>("PUT", "customers/" + Uri.EscapeDataString(Client.uuid), Client);
        }
    }
}
