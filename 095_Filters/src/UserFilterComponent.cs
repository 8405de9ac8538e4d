using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace Filters
{
    /// <summary>
    /// Filtre d'un utilisateur : XMLSession est son filtre de profil (imposé), Query la requête à
    /// filtrer (facultative, voir FilterQuery).
    /// </summary>
    public class UserFilterComponent : FilterComponent
    {
        public UserFilterComponent(ISqlConnectionsPool Pool, IParamsValues Params, string XMLSession, string Query = null)
            : base(Pool, Params, XMLSession)
        {
            if (Query != null) FilterQuery(Query);
        }

        public UserFilterComponent(ContexteMetier Contexte, string XMLSession, string Query = null)
            : this(Contexte.Pool, Contexte.UserParam, XMLSession, Query)
        {
        }

        /// <summary>
        /// Vrai : la condition est recalculée à chaque lecture de SQLFilter, les périodes relatives suivant la date du jour.
        /// </summary>
        public bool ActifDynamique;

        public new string SQLFilter
        {
            get
            {
                if (ActifDynamique) Invalidate();
                return base.SQLFilter;
            }
        }
    }
}
