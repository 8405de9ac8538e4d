/*
 * Carries plain public option fields for one task and names itself as its generic base's type
 * argument; with no methods, any behaviour comes from that base or from code reading the fields.
 */
using System;
using System.Collections.Generic;

using norroZo;
using GestionBase;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using TemplateObjet.API;

namespace obraVel
{
    /// <summary>
    /// Settings for a sale-related task; the store mapping reuses the Pririfen mapping type.
    /// </summary>
    public class CronArgsVte : SerializableXml<CronArgsVte>
    {
        public bool ModifVte;

        public bool SansModifStock;

        public bool ForceMAJ;

        public bool Suppression;

        public bool Archive;

        public VNWURL URL = new VNWURL();
        /// <summary>
        /// Strings and the list start empty, not null.
        /// </summary>
        public String EmailAddress = "";
        public List<CronArgsPririfen.MapMagasin> MappingMagasin = new List<CronArgsPririfen.MapMagasin>();
        public String No_Vendeur = "";
        public String No_Sous_Famille = "";

        public String CheminArchive = "";
    }
}
