using System;

namespace evroBex
{
    partial class MetierDebit
    {
        /// <summary>Type de la vente (ligvte.typevente ; 0 sans valeur).</summary>
        public int GetTypeVte()
        {
            return _LigVte["typevente"] == null ? 0 : Convert.ToInt32(_LigVte["typevente"]);
        }
    }
}
