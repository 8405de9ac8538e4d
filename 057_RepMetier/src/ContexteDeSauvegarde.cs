using System;
using System.Collections.Generic;

namespace RepMetier
{
    /// <summary>
    /// Réglages de l'envoi d'un objet métier au réplicateur : son contexte, les magasins à qui il est destiné (aucun : la
    /// base seule).
    /// </summary>
    public class ContexteDeSauvegarde
    {
        public readonly RepGestionBase.ContexteMetier ContexteMetier;
        private readonly List<string> _Magasins = new List<string>();

        public ContexteDeSauvegarde(RepGestionBase.ContexteMetier ContexteMetier)
        {
            this.ContexteMetier = ContexteMetier;
        }

        public void SetMagasin(object No_Magasin)
        {
            string No = Convert.ToString(No_Magasin);
            if (No != "" && !_Magasins.Contains(No)) _Magasins.Add(No);
        }

        public string[] No_Magasins
        {
            get { return _Magasins.Count > 0 ? _Magasins.ToArray() : null; }
        }
    }
}
