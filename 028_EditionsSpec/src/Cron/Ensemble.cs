/*
 * Set operators whose descriptions match the SQL keywords UNION, INTERSECT and EXCEPT.
 */
using System.ComponentModel;

namespace EditionsSpec.Cron
{
    public enum Ensemble
    {
        [Description("UNION")] UNION,
        [Description("INTERSECT")] INTERSECT,
        [Description("EXCEPT")] EXCEPT
    }
}
