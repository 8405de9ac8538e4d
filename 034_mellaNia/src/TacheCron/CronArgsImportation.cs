/*
 * Holds the settings of a scheduled import task, read and written as XML through SerializableXml.
 * They cover which import types run and from which URL, flags for archiving and for how imported
 * data is applied, and the shop, brand, season and other codes it is filed under.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using NetworkLayer;
using norroZo.Utilitaire;
using RepGestionBase;
using LoadResources;
using NetworkLayer.Utilitaires;

using TemplateObjet;
using RepGestionSQL;
using norteRo.Metier.Mouvement;

namespace mellaNia.TacheCron
{
    public class CronArgsImportation : SerializableXml<CronArgsImportation>
    {
        /// <summary>
        /// One entry of TypeFileImport, pairing an import type with the file type text that goes
        /// with it.
        /// </summary>
        public class ImportFile
        {
            /// <summary>Types d'import que la liste des fichiers nomme : EDI_SIPARG, que TImp ne nomme pas, prend son premier bit libre.</summary>
            public static class TypeImport { public const mellaNia.Common.TImp EDI_SIPARG = (mellaNia.Common.TImp)(1L << 32); }
            public mellaNia.Common.TImp TImp;
            public string TypeFile = "";
        }
        public mellaNia.Common.TImp TypeImportations;
        public VNWURL URL;
        public bool DeleteServeur;
        public bool Archive;
        public RepCommon.TypeCde TypeCde;
        public bool ForceMaj;
        public bool SansModifStock;
        public bool UpdateExistant;
        public bool ForcerMonnaies;
        public bool Promo;
        public bool TypeInternet;
        /// <summary>
        /// Nom de ficheirs
        /// </summary>
        public string NameFiles = "";
        /// <summary>
        /// Starts empty rather than null, so code reading a configuration without this element can
        /// iterate it directly.
        /// </summary>
        public List<ImportFile> TypeFileImport = new List<ImportFile>();
        public string No_Param_Referencier = "";
        public string CheminArchive = "";
        public string No_Marque = "";
        public string No_Saison = "";
        /// <summary>
        /// List of shop codes, kept beside the single No_Magasin, No_MagasinE and No_MagasinR
        /// codes.
        /// </summary>
        public List<string> ListMagasin = new List<string>();
        public string No_Magasin = "";
        public string No_MagasinE = "";
        public string No_MagasinR = "";
        public decimal Coef_Pa = 1;
        /// <summary>
        /// Defaults to the Stock movement type when the XML does not set one.
        /// </summary>
        public MetierMvt.TypeUniversalMvt TypeUniversalMvt = MetierMvt.TypeUniversalMvt.Stock;
        public string No_Sous_Famille = "";
        public string No_Vendeur = "";
        public string No_Monnaies = "";

        public bool TypeMagasin = true;
        public bool NonReTelechargement = true;
        public string No_Site = "";

        public CronArgsImportation()
        {
        }
    }
}
