using System;
using DesignProgress;
using GestionBase.ClassWrite;
using LienSGBDM;

namespace GestionVte.Lot.GestionPromo
{
    /// <summary>
    /// Promotions de l'écran de vente du poste : celles du magasin à la date de vente, lues sur le
    /// pool du poste avec le filtre de session de l'utilisateur connecté.
    /// </summary>
#pragma warning disable 612
    public class PromFE : Promo
    {
        public PromFE(DateTime DateVte, string No_Magasin, TReglement RemiseAuto)
            : base(DateVte, No_Magasin, RemiseAuto, Parametre.CurrentUser.Params.XmlFilter)
        {
        }

        public void Load(Traitment Source)
        {
            Load(Source, SGBDM.ListeConnexions, Parametre.CurrentUser.Params);
        }
    }
#pragma warning restore 612
}
