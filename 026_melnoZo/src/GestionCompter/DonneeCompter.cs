using System;

namespace melnoZo.GestionCompter
{
    /// <summary>
    /// Passages comptés par un capteur d'un compteur sur une période (une ligne de compterpassage).
    /// </summary>
    public class DonneeCompter
    {
        public int IdMachine;
        public int IdCapteur;
        /// <summary>Magasin du compteur (no_magasin)</summary>
        public string Mo_Magasin = "";
        public DateTime Date;
        public DateTime Heure;
        /// <summary>Passages : négatifs pour un capteur de sortie</summary>
        public int Passage;
        public TSens Sens;
    }
}
