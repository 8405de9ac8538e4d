/*
 * Enumerates parameter kinds as integer values. Members without an explicit value are numbered
 * consecutively from zero in declaration order, so inserting or moving one changes the value of
 * every member after it.
 */
namespace TemplateObjet.ParamsControl
{
    public enum ParamType
    {
        Bool,
        Text,
        Password,
        Integer,
        Decimal,
        Date,
        Time,
        Color,
        Font,
        Enum,
        Pays,
        Magasin,
        Monnaie,
        TarificationObselect,
        Collection,
        Societe,
        Depot,
        Repertoire,
        SelectJour,
        Arrondi,
        Memo,
        Caissier,
        MultiList,
        Taxe,
        TypeCarte,
        TypePort,
        TypeClaviers,
        ClaviersTactile,
        Point,
        AutoParametre,
        SortedMultiList,
        EtiquetteClient,
        PlanAchat,
        Afficheur,
        SiteInternet,
        Etiquette,
        GrilleTaille,
        Saison,
        TypePortEltron,
        CustomReport,
        TypePortTiroir,
        Decimal6,
        CString,
        ttStringComboText,
        Custom,
        StringML,
        // Autres noms donnés par les appelants
        Int = Integer,
        ttInteger = Integer,
        String = Text
    }
}
