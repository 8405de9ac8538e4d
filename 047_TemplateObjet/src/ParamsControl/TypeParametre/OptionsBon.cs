using System;

namespace TemplateObjet.ParamsControl.TypeParametre
{
    /// <summary>Réglages d'impression des bons : support (ticket de caisse ou bon pré-imprimé), titre et textes.</summary>
    [Serializable]
    public class OptionsBon : SerializableXml<OptionsBon>
    {
        public enum TSupport
        {
            Ticket,
            Bon
        }

        public TSupport Support = TSupport.Ticket;
        public string Titre = "";
        public string TextDebutTicket = "";
        public string TextFinTicket = "";
        /// <summary>Durée de validité du bon émis, en jours (0 : sans date de validité).</summary>
        public int NombreJours = 0;
    }
}
