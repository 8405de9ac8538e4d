using System;
using System.Xml.Serialization;
using TemplateObjet.ParamsControl.TypeParametre;

namespace torbeZo
{
    /// <summary>
    /// Options d'un type de carte client, rangées en XML dans typecarte.paramobject (par
    /// SerialiseurOption). Les cartes à déclencheur (TFidelite, TPoint) et à remise (TRemise) en dérivent.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(TRemise)), XmlInclude(typeof(TDeclancheur)), XmlInclude(typeof(TFidelite)), XmlInclude(typeof(TPoint))]
    public class TOptionCarte
    {
        public TypeCarte ActionCarte = TypeCarte.Aucune;

        // Codification des cartes : masque par défaut ou FormatCode.
        public bool EncodageDefaut = true;
        public string FormatCode = "";
        public bool AutoEditeEtiq;

        public Validite Validite = Validite.Aucune;
        public int NbJour;
        public string ScriptDate = "";
        public bool AutoModifValidite;
        public string MessageFin = "";

        // Articles retenus : filtre XML, articles soldés, remisés, en erreur.
        public bool Filtre;
        public string DonneeFiltre = "";
        public bool SansSolde;
        public bool SansRemise;
        public bool GenerationBon;
        public bool ArtErr;

        public Arrondi Arrondi = new Arrondi();
    }
}
