using System.Windows.Forms;
using DesignProgress;
using RepGestionBase.Replication;

namespace PlugIns.Addons
{
    /// <summary>
    /// Extension d'une fiche qui prend part à ses lectures et suppressions : elle lit ses propres
    /// données au chargement et complète le lot d'instructions d'une suppression.
    /// </summary>
    public interface IRecordInstructionsPlugin
    {
        /// <summary>Suppression des références Reference : l'extension ajoute ses instructions au lot.</summary>
        void OnInstructionsDelete(Form Fiche, Traitment DeleteTraitment, object[] Reference, Instructions Instructions);

        /// <summary>Chargement de la fiche Reference : l'extension lit ses données dans une case libre de Datas.</summary>
        void OnInstructionsDataLoading(Form Fiche, Traitment LoadingTraitment, object Reference, object[] Datas);
    }
}
