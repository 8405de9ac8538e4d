/*
 * Controls when exported fields are enclosed: Auto for strings only, Always or Never, as the
 * descriptions state.
 */
using System.ComponentModel;

namespace EditionsSpec.Cron
{
    public enum ExportTypeEncapsulationChamps
    {
        [Description("Uniquement les chaînes")]
        Auto,
        [Description("Toujours")]
        Always,
        [Description("Jamais")]
        Never
    }

}
