using System;

namespace torbeZo
{
    /// <summary>Carte avec une remise automatique en caisse.</summary>
    [Serializable]
    public class TRemise : TOptionCarte
    {
        public decimal PourcentageDefaut;
        public bool ForcerPourcentageDefaut;
    }
}
