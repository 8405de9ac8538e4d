/*
 * Groupings offered for history editions. Each member carries a display description and a
 * ChoixHistoriquePar attribute holding a SQL column and two GUID strings.
 */
using System.ComponentModel;
using RepGestionSQL;
using LoadResources;

namespace EditionsSpec.Historiques
{
    /// <summary>
    /// Explicit values 0 to 9 fix each member's number independently of declaration order.
    /// </summary>
    public enum HistoriqueParChoix
    {
        [Description("Magasins")]
        [ChoixHistoriquePar("h.no_magasin", "{9f4a9d72-5a32-42d0-bd90-dbb8f54545a6}", "{680b5b33-bb22-4c44-9f3b-6bf139e753cd}")]
        Magasin = 0,
        /// <summary>
        /// Rayon and Famille read columns through alias f, while every other member uses alias h,
        /// so the consuming query must define both aliases.
        /// </summary>
        [Description("Rayons")]
        [ChoixHistoriquePar("f.no_rayon", "{600698b1-b099-4b82-9c03-c14aa638ecdb}", "{9c818c2e-6bca-4396-9b27-56b5bde11f1f}")]
        Rayon = 1,
        [Description("Familles")]
        [ChoixHistoriquePar("f.no_famille", "{204db0d9-616e-4f13-88ef-bad35e74c5d1}", "{a2c1a547-6194-497b-815b-81aa113520c2}")]
        Famille = 2,
        /// <summary>
        /// The member named RFS is described as Sous-familles and reads h.no_sous_famille.
        /// </summary>
        [Description("Sous-familles")]
        [ChoixHistoriquePar("h.no_sous_famille", "{c89dca8f-b44e-46be-ac46-c83b59352965}", "{6a587953-0832-40a8-bf1f-cd2d1f952d24}")]
        RFS = 3,
        [Description("Marques")]
        [ChoixHistoriquePar("h.no_marque", "{d5ec042c-e1fe-4d17-aa07-f356643aed6d}", "{d0285783-41e2-48af-b597-f87634facd44}")]
        Marque = 4,
        [Description("Catégories type 1")]
        [ChoixHistoriquePar("h.no_categorie1", "{c0c10f6e-1cfb-4841-943b-f1aee1d58d55}", "{9e798faf-48c1-4c51-aa79-facd63a094b7}")]
        Categorie1 = 5,
        [Description("Catégories type 2")]
        [ChoixHistoriquePar("h.no_categorie2", "{5c7af48a-3dde-4d10-8252-51a26c4c062a}", "{d8db105a-9127-4644-b9f1-95cb375a98c4}")]
        Categorie2 = 6,
        [Description("Catégories type 3")]
        [ChoixHistoriquePar("h.no_categorie3", "{fce0c47e-1cfb-4f11-a7d8-d7d0c4240a74}", "{56e1caae-d2b7-4565-8b41-92b6e85d85c6}")]
        Categorie3 = 7,
        [Description("Catégories type 4")]
        [ChoixHistoriquePar("h.no_categorie4", "{73495368-4b9f-4765-85ef-7f14b39b47e9}", "{c8e55bb2-9de4-4597-bafa-61c377887193}")]
        Categorie4 = 8,
        [Description("Modèles permanents")]
        [ChoixHistoriquePar("h.no_modele", "{2d3e92f7-a98b-43f0-ba2a-88ceb3d1d0ef}", "{c7162ee9-5e6e-43fd-ad7c-4af411137e0d}")]
        Modele = 9
    }
}
