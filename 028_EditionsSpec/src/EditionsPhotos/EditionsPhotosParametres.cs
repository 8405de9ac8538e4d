/*
 * Two plain enums without descriptions, for grouping modes and presentation layouts, numbered
 * implicitly from zero.
 */
namespace EditionsSpec.EditionsPhotos
{
    public enum EditionsPhotosRegroupement
    {
        Auto,
        Critere,
        Modele
    }

    public enum EditionsPhotosPresentations
    {
        UneDeFront,
        DeuxDeFront,
        QuatreDeFront,
    }
}
