using System;
using System.Collections.Generic;
using NetworkLayer.Utilitaires;
using Port;

namespace melnoZo
{
    /// <summary>
    /// Option du compteur
    /// </summary>
    public class OptionCompter
    {
        /// <summary>
        /// Le Nom du compteur
        /// </summary>
        public String Nom = "";

        /// <summary>
        /// L'Id de la machine dans la base de données
        /// </summary>
        public int IdMachine;

        /// <summary>
        /// La liste des options de capteurs
        /// </summary>
        public List<OptionCapteur> OptionsCapteurs = new List<OptionCapteur>();

        /// <summary>
        /// Per-sensor settings; CCX indexes this list by sensor position, so it needs at least
        /// NbCapteur entries in order.
        /// </summary>
        public class OptionCapteur
        {
            public int IdCapteur;
            public TSens Sens;
        }

        /// <summary>
        /// Nombre de capteur sur le compteur
        /// </summary>
        public int NbCapteur;

        /// <summary>
        /// Les options de Serialisation si le compteur est sur une voie série
        /// </summary>
        public SerialiseurOption SerialiseurOption = SerialiseurOption.Default;
        /// <summary>
        /// L'URL de fichier si le compteur se branche le fichier
        /// </summary>
        public VNWURL URL;
        /// <summary>
        /// Le numéro de magasin
        /// </summary>
        public String No_Magasin = "";
        /// <summary>
        /// Les masques des fichiers à récupérer, séparés par des points-virgules
        /// </summary>
        public string NameFiles = "";
        /// <summary>
        /// Chemin du dossier d'archivage des fichiers
        /// </summary>
        public string CheminArchive = "";
        /// <summary>
        /// Le Chemin du dossier ou sont situer les fichier pour les récupérer par la suite 
        /// </summary>
        public string Chemin = "";
        /// <summary>
        /// La définition de fichier pour effectué un filtrage
        /// </summary>
        public string TypeFichier = "*.*";
        
        /// <summary>
        /// Permet la suppresion des fichiers du serveur
        /// </summary>
        public bool DeleteServeur;
        /// <summary>
        /// Permet le l'archivage des fichiers du serveur <br/>soit dans le dossier indiqué, soit dans le dossier appData local
        /// </summary>
        public bool Archive;
    }
}
