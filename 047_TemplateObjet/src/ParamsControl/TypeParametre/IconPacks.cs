/*
 * Lists icon packs, each member carrying a display Description and an IconPackDll attribute value.
 */
namespace TemplateObjet.ParamsControl.TypeParametre
{
    #region Using Directives
    using System.ComponentModel;
    #endregion
    public enum IconPacks
    {
        [Description("Thème par défaut")]
        [IconPackDll("IconPack")]
        Normal
    }
}
