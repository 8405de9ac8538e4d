using System.Collections.Generic;
using System.Xml.Serialization;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;

namespace torbeZo
{
    /// <summary>
    /// Paramétrage d'un type de carte (colonne typecarte.paramobject), rangé en XML avec son genre : options
    /// communes (TOptionCarte), remise (TRemise), fidélité (TFidelite) ou points (TPoint).
    /// </summary>
    [XmlInclude(typeof(TRemise)), XmlInclude(typeof(TDeclancheur)), XmlInclude(typeof(TFidelite)), XmlInclude(typeof(TPoint))]
    public class SerialiseurOption : SerializableXml<SerialiseurOption>
    {
        public TOptionCarte OptionCarte = new TOptionCarte();
    }

    /// <summary>Options communes à tous les types de carte</summary>
    public class TOptionCarte
    {
        public TypeCarte ActionCarte = TypeCarte.Aucune;
        /// <summary>Vrai : les codes des cartes suivent l'encodage par défaut ; sinon FormatCode</summary>
        public bool EncodageDefaut = true;
        public string FormatCode = "";
        public bool AutoEditeEtiq;
        public Validite Validite = Validite.Aucune;
        /// <summary>Jours de validité (validité relative)</summary>
        public int NbJour;
        /// <summary>Date de fin de validité (validité fixe), en script de date</summary>
        public string ScriptDate = "";
        public string MessageFin = "";
        /// <summary>Vrai : la carte ne vaut que pour les articles retenus par DonneeFiltre</summary>
        public bool Filtre;
        public string DonneeFiltre = "";
        public bool SansSolde;
        public bool SansRemise;
        public bool GenerationBon;
        public bool ArtErr;
        public bool AutoModifValidite;
        public Arrondi Arrondi = new Arrondi();
    }

    /// <summary>Carte de remise : pourcentage appliqué en caisse</summary>
    public class TRemise : TOptionCarte
    {
        public decimal PourcentageDefaut;
        public bool ForcerPourcentageDefaut;
    }

    /// <summary>Carte à déclencheur : un avantage est acquis par paliers (passages, montants, articles)</summary>
    public class TDeclancheur : TOptionCarte
    {
        public Declancheur Declancheur = Declancheur.Aucun;
        /// <summary>Vrai : les paliers recommencent une fois le dernier atteint</summary>
        public bool Repeat;
        public int NbPalier;
        /// <summary>Vrai : le compteur repart de zéro quand l'avantage est donné</summary>
        public bool Reset;
        /// <summary>Vrai : le débit en cours ne compte pas pour atteindre un palier</summary>
        public bool NoDebitEncours;
        /// <summary>Vrai : des cadeaux (sélecteurs ArticleAchat) peuvent être obtenus</summary>
        public bool Cadeau;
    }

    /// <summary>Carte de fidélité : paliers et avantage obtenu à chacun</summary>
    public class TFidelite : TDeclancheur
    {
        public bool CompteurStrict;
        public List<decimal> Paliers = new List<decimal>();
        public Avantage Avantage = Avantage.Aucun;
        public List<decimal> PointCadeaux = new List<decimal>();
        public List<decimal> ListPourcentage = new List<decimal>();
        public List<decimal> ListMontant = new List<decimal>();
        public string MessageTicket = "";
        /// <summary>Vrai : l'avantage est rendu en chèque (bon)</summary>
        public bool Cheque;
    }

    /// <summary>
    /// Carte à points : points donnés à la création et selon les ventes ; les avantages sont des paliers
    /// [montant ou pourcentage, points nécessaires].
    /// </summary>
    public class TPoint : TDeclancheur
    {
        public int PointDefaut;
        public bool ResetPoint;
        /// <summary>Vrai : les points ne valent que NMoisPointFlottant mois</summary>
        public bool PointFlottant;
        public int NMoisPointFlottant;
        public bool VenteEnPoint;
        public bool VenteUniquePoint;
        /// <summary>Montant de vente donnant un point</summary>
        public decimal APoint;
        public int PointMin;
        public int CptMin;
        public bool Montant;
        public bool Pourcentage;
        public List<List<decimal>> ListMontant = new List<List<decimal>>();
        public List<List<decimal>> ListPourcentage = new List<List<decimal>>();
    }
}
