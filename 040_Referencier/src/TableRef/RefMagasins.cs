using mellaNia.TacheCron;

namespace Referencier.TableRef
{
    /// <summary>
    /// Un magasin et ses codes EDI (réglage gardé d'une exportation EDI), une ligne de la liste BMagasin.
    /// </summary>
    public class RefMagasins
    {
        public string Code_Magasin = "";
        public string Nom = "";
        public string Ville = "";
        public string Societe = "";
        public CronArgsExportEDI.DonneParMagasin Magasin = new CronArgsExportEDI.DonneParMagasin();
    }
}
