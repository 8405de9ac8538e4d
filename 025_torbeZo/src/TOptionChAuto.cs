using System;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;

namespace torbeZo
{
    /// <summary>
    /// Options du chèque (bon) automatique de fin de ticket (paramchauto.paramobject) : paliers
    /// {Seuil, Remise}, base de calcul, articles retenus.
    /// </summary>
    [Serializable]
    public class TOptionChAuto : SerializableXml<TOptionChAuto>
    {
        [Serializable]
        public class Palier
        {
            public decimal Seuil;
            public decimal Remise;
        }

        public TypeChAuto TypeChAuto = TypeChAuto.Aucun;
        public CalculChAuto CalculChAuto = CalculChAuto.SansSolde;
        public bool Repeat;
        public int NbPalier;
        public List<Palier> Paliers = new List<Palier>();
        public bool SansRemise;
        public bool SansFidelite;
        public bool Filtre;
        public string DonneeFiltre = "";
        public bool ArtErr;
        public Arrondi Arrondi = new Arrondi();
    }
}
