using System;
using System.Linq;

namespace TemplateObjet.API
{
    public static class FormatDate
    {
        /// <summary>Jours d'ouverture d'un magasin (drapeaux).</summary>
        [Flags]
        public enum JourBase
        {
            Aucun = 0,
            Dimanche = 1,
            Lundi = 2,
            Mardi = 4,
            Mercredi = 8,
            Jeudi = 16,
            Vendredi = 32,
            Samedi = 64
        }

        /// <summary>
        /// Date lue « jour mois année » : séparée par / - . ou espace, ou collée (jjmmaa, jjmmaaaa).
        /// L'année est prise telle qu'écrite (« 85 » donne l'an 85).
        /// </summary>
        public static DateTime GetDate(this string Texte)
        {
            string t = (Texte ?? "").Trim();
            string[] p = t.Split(new[] { '/', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 1 && (t.Length == 6 || t.Length == 8) && FormatString.IsDigits(t))
                p = new[] { t.Substring(0, 2), t.Substring(2, 2), t.Substring(4) };
            if (p.Length != 3 || !p.All(FormatString.IsDigits))
                throw new FormatException(LoadResources.LoadPack.StringFormat("Date invalide : {0}", Texte));
            return new DateTime(int.Parse(p[2]), int.Parse(p[1]), int.Parse(p[0]));
        }

        /// <summary>Date d'un script à partir d'aujourd'hui (voir ScriptDate(DateTime, string)).</summary>
        public static DateTime ScriptDate(string Script)
        {
            return ScriptDate(DateTime.Today, Script);
        }

        /// <summary>
        /// Date d'un script « jour/mois/année » où &lt;Day&gt; est le jour de Base, &lt;EndDay&gt; le dernier
        /// jour de son mois, &lt;Month&gt; son mois, &lt;Year&gt; son année et &lt;YearPlus1&gt; l'année suivante.
        /// </summary>
        public static DateTime ScriptDate(DateTime Base, string Script)
        {
            string s = (Script ?? "")
                .Replace("<EndDay>", DateTime.DaysInMonth(Base.Year, Base.Month).ToString())
                .Replace("<Day>", Base.Day.ToString())
                .Replace("<Month>", Base.Month.ToString())
                .Replace("<YearPlus1>", (Base.Year + 1).ToString())
                .Replace("<Year>", Base.Year.ToString());
            return GetDate(s);
        }
    }
}
