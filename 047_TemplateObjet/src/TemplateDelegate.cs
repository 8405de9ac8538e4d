namespace TemplateObjet
{
    /// <summary>
    /// Délégué de rappel recevant ses paramètres en tableau.
    /// </summary>
    public delegate void TemplateDelegateP<T>(params T[] Parametres);
}
