/*
 * Text encodings for exports, numbered implicitly in declaration order; ANSI is the one described
 * as Défaut.
 */
using System.ComponentModel;

namespace EditionsSpec.Cron
{
    public enum ExportEncodage
    {
        [Description("Unicode UTF8")]
        UTF8,
        [Description("Défaut")]
        ANSI,
        [Description("ASCII")]
        ASCII,
        [Description("UTF7")]
        UTF7,
        [Description("UTF32")]
        UTF32,
        [Description("UTF16")]
        UTF16,
    }
}
