using System;

namespace torbeZo
{
    /// <summary>
    /// Options d'une carte prépayée (cp_param.paramobject, par OptionCPXml) : validité, plafond,
    /// bonus de chargement, codification et saisie en caisse.
    /// </summary>
    [Serializable]
    public class OptionCP
    {
        public string TextCarte = "";

        // Validité : TypeValidite, date scriptée ou nombre de jours.
        public Validite TypeValidite = Validite.Aucune;
        public string ScriptDate = "";
        public int NombreDeJour;
        public bool RecalculValidite;
        public bool ResetMontantSiRechercheDatePerime;

        // Plafond de la carte.
        public bool ValeurMax;
        public decimal MaxValue;

        // Bonus de P100 % sur le chargement, entre DateDebut et DateFin si demandé ; au-delà du
        // plafond sauf si DebordementPlaton est faux.
        public bool ActiverBonus;
        public decimal P100;
        public bool ADateDebut;
        public DateTime DateDebut = DateTime.Today;
        public bool ADateFin;
        public DateTime DateFin = DateTime.Today;
        public bool DebordementPlaton;

        // Codification et saisie.
        public bool EncodageDefaut = true;
        public string FormatCode = "";
        public bool ImprimeLeCode;
        public bool ForceBarre;
        public bool CodePre;
        public string CodeDeReconnaissance = "";
        public bool Rechargeable;
        public bool LierAvecAcheteur;
        public bool DemanderLePW;
        public bool DemanderDateDeb;
    }
}
