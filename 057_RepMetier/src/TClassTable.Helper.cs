using System.Collections.Generic;

namespace RepMetier
{
    public partial class TClassTable
    {
        /// <summary>
        /// La colonne calculée n° Index de la ligne reprend, à l'insertion, la valeur calculée pour la colonne de même
        /// rang de Source (écrite avant elle dans le même lot) au lieu de la calculer : ex. la réception d'un transfert
        /// prend le code de son émission. Option : le repère du lien (64 chez MetierMvt), sans effet sur la valeur.
        /// </summary>
        public void SetPointeurMemoireAutoCalcul(TClassTable Source, int Index, string Option)
        {
            List<long> Liens = Source._AutoCalculs[Index].Liens;
            if (!Liens.Contains(_AutoCalculs[Index].IdAuto)) Liens.Add(_AutoCalculs[Index].IdAuto);
        }
    }
}
