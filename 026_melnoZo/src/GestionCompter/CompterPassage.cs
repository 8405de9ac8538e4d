using System.Collections.Generic;
using RepGestionBase.Replication;

namespace melnoZo.GestionCompter
{
    /// <summary>
    /// Lot de passages à écrire dans compterpassage.
    /// </summary>
    public class CompterPassage : List<DonneeCompter>
    {
        /// <summary>
        /// Une instruction par passage : la ligne du même magasin, compteur, capteur et heure est mise à jour,
        /// sinon elle est créée.
        /// </summary>
        public Instructions InstructionWrite()
        {
            Instructions Is = new Instructions();
            foreach (DonneeCompter d in this)
                Is.Add(new InstInsToUpdate("compterpassage", new string[] { "no_magasin", "idmachine", "idcapteur", "heure" },
                    new Field("no_magasin", d.Mo_Magasin), new Field("idmachine", d.IdMachine.ToString()), new Field("idcapteur", d.IdCapteur),
                    new Field("heure", d.Heure), new Field("date", d.Date), new Field("passage", d.Passage)));
            return Is;
        }
    }
}
