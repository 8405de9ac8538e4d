/*
 * Checks Arrondi rounding after an XML round trip, date scripting and parsing in FormatDate,
 * natural string ordering, and the deep copy made by StaticClone.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl.TypeParametre;
using Xunit;

namespace Magasin.Tests.Core
{
    public class ReglesTests
    {
        [Fact]
        public void ArrondiRelu()
        {
            // With a step of 0.05, Inferieur takes 1.499 down to 1.45, Superieur takes 1.451 up to
            // 1.50, and Proche takes 1.47 to 1.45, which is 0.02 away against 0.03.
            Arrondi a = SerializableXml<Arrondi>.LoadFromXML(new Arrondi { Type = Arrondi.TypeArrondi.Inferieur, Pas = 0.05m }.ToXml());
            Assert.Equal(1.45m, a.Round(1.499m, 2));
            a.Type = Arrondi.TypeArrondi.Superieur;
            Assert.Equal(1.50m, a.Round(1.451m, 2));
            a.Type = Arrondi.TypeArrondi.Proche;
            Assert.Equal(1.45m, a.Round(1.47m, 2));
            // Empty rounds only to the given two decimals, and the midpoint 2.345 goes up to 2.35,
            // not to the even 2.34.
            Assert.Equal(2.35m, Arrondi.Empty().Round(2.345m, 2));
        }

        [Fact]
        public void DateScriptee()
        {
            DateTime d = new DateTime(2024, 2, 10);
            // 2024 is a leap year, so <EndDay> in February gives 29.
            Assert.Equal(new DateTime(2024, 2, 29), FormatDate.ScriptDate(d, "<EndDay>/<Month>/<Year>"));
            Assert.Equal(new DateTime(2025, 1, 31), FormatDate.ScriptDate(d, "31/01/<YearPlus1>"));
            // The two-digit year in "010285" stays year 85 and is not moved into a century.
            Assert.Equal(85, FormatDate.GetDate("010285").Year);
            Assert.Throws<FormatException>(() => FormatDate.GetDate("1er mars"));
        }

        [Fact]
        public void OrdreNaturelEtCopie()
        {
            List<string> l = new List<string> { "postgresql-9.6.exe", "postgresql-15.2.exe", "postgresql-10.1.exe" };
            // Digit runs compare as numbers, so 15.2 sorts after 10.1 and 9.6, which plain text
            // order would not do.
            l.Sort(NaturalComparer.Comp);
            Assert.Equal("postgresql-15.2.exe", l[2]);

            List<int[]> source = new List<int[]> { new[] { 1, 2 } };
            // The inner arrays are copied as well, so writing 9 into the copy leaves source at 1.
            List<int[]> copie = AutoObject.StaticClone(source);
            copie[0][0] = 9;
            Assert.Equal(1, source[0][0]);
        }
    }
}
