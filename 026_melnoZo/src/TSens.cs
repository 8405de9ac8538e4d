namespace melnoZo
{
    /// <summary>
    /// Sens compté par un capteur : entrées, sorties, ou les deux (le passage compte alors double).
    /// </summary>
    public enum TSens
    {
        Bidirectionnel = 0,
        Enter = 1,
        Sortie = 2
    }
}
