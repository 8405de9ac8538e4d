using System.Collections.Generic;
using AvForm.VirtualForms;
using melnoZo;
using melnoZo.GestionCompter;

namespace CompteurPassage
{
    /// <summary>
    /// Réglage de la tâche « Compteurs de passages » (CronArgsCompter), nommé par l'entrée du plug-in : le nom du
    /// compteur se choisit parmi les compteurs connus (TypeCompters).
    /// </summary>
    public class ArgsCompter : CronConfControl<CronArgsCompter>
    {
        public ArgsCompter()
        {
            Proposer("Nom", new List<string>(TypeCompters.Compters.DicDonnee.Keys).ToArray());
        }
    }
}
