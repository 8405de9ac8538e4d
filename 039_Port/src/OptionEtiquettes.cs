namespace Port
{
    /// <summary>
    /// Demande d'étiquettes de bons, passée telle quelle au module nommé EtiquetteBons.
    /// </summary>
    public class OptionBons
    {
    }

    /// <summary>
    /// Demande d'étiquettes clients, passée telle quelle au module nommé EtiquetteClient.
    /// </summary>
    public class OptionClients
    {
    }
}
