using System;

namespace mellaNia.Common
{
    /// <summary>
    /// Types d'importation (combinaison de TImp) où paraît le champ ou le réglage marqué.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TagTImpAttribute : Attribute
    {
        public readonly TImp TImp;

        public TagTImpAttribute(TImp TImp)
        {
            this.TImp = TImp;
        }
    }

    /// <summary>
    /// Genre de saisie d'un réglage d'importation (case, texte, bouton de choix...).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TagTParamAttribute : Attribute
    {
        public readonly TypeParam TypeParam;

        public TagTParamAttribute(TypeParam TypeParam)
        {
            this.TypeParam = TypeParam;
        }
    }

    /// <summary>
    /// Messages EDI d'un type d'importation, ou code EDI d'un champ ("" : aucun).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TagEdiAttribute : Attribute
    {
        public readonly TypeEDIImport[] TypesEDI = new TypeEDIImport[0];
        public readonly string Code = "";

        public TagEdiAttribute(TypeEDIImport[] TypesEDI)
        {
            this.TypesEDI = TypesEDI;
        }

        public TagEdiAttribute(string Code)
        {
            this.Code = Code;
        }
    }

    /// <summary>
    /// Table de référence que le bouton d'un réglage ouvre pour choisir sa valeur.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TagBoutonAttribute : Attribute
    {
        public readonly TBouton TBouton;

        public TagBoutonAttribute(TBouton TBouton)
        {
            this.TBouton = TBouton;
        }
    }
}
