namespace PlugIns
{
    /// <summary>
    /// Redemande le libellé (dernier niveau du chemin de menu) d'un point d'entrée.
    /// </summary>
    public delegate void PluginEntryAskNameDelegate(PluginEntry Source, out string Title);
}
