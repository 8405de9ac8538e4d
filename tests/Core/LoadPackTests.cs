/*
 * Checks LoadPack's translation, formatting and image helpers against a temporary language folder,
 * and checks that ParamsValues turns string values set by key into typed properties.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using LoadResources;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Core
{
    public class LoadPackTests
    {
        [Fact]
        public void TraductionEtImages()
        {
            // With no language file, the text comes back unchanged and is formatted as
            // string.Format would format it.
            Assert.Equal("Traitement terminé", LoadPack.Translate("Traitement terminé"));
            Assert.Equal("Magasin 3 inconnu", LoadPack.StringFormat("Magasin {0} inconnu", 3));

            // The de.txt line is the source text, a tab, then its translation. Repertoire is
            // static, so it is restored in finally for the other tests.
            string dir = Path.Combine(Path.GetTempPath(), "lp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Lang"));
            File.WriteAllText(Path.Combine(dir, "Lang", "de.txt"), "Magasin {0} inconnu\tLaden {0} unbekannt\n");
            string ancien = LoadPack.Repertoire;
            LoadPack.Repertoire = dir;
            try
            {
                CultureInfo de = new CultureInfo("de-DE");
                Assert.Equal("Laden 3 unbekannt", LoadPack.StringLangFormat(de, "Magasin {0} inconnu", 3));
                // Text missing from the language file falls back to itself.
                Assert.Equal("Autre", LoadPack.Translate(de, "Autre"));
                // An unknown image name still yields an image, 16 pixels wide.
                Image img = LoadPack.Images("absente");
                Assert.Equal(16, img.Width);
                Assert.Equal(20, LoadPack.RetailImg(new Bitmap(100, 50), 20).Width);
            }
            finally { LoadPack.Repertoire = ancien; Directory.Delete(dir, true); }
        }

        [Fact]
        public void ValeursTypeesParCle()
        {
            // Only ParamsVerifeCle is declared, with the default true; the other two keys are set
            // below without being declared.
            ParamsSet set = new ParamsSet();
            set.AddParam(new Param("System", "ParamsVerifeCle", "", ParamType.Bool, true, ParamLocation.Poste));
            ParamsValues v = new ParamsValues(set);
            Assert.True(v.LocalComportement.ParamCodeBarres.VerifeCle);
            v.SetValue("ParamsVerifeCle", "0");
            v.SetValue("ParamsTailleDecimal", "3");
            v.SetValue("ParamsCouleurfond1", "#102030");
            Assert.False(v.LocalComportement.ParamCodeBarres.VerifeCle);
            Assert.Equal(3, v.Comportement.TailleDecimal);
            // The colour text "#102030" is read as red 0x10, green 0x20 and blue 0x30.
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30).ToArgb(), v.Theme.ParamsCouleurfond1.ToArgb());
            // A new ParamsValues on the same set gives the default 2, so SetValue changed only v
            // and not the shared ParamsSet.
            Assert.Equal(2, new ParamsValues(set).Comportement.TailleDecimal);
        }
    }
}
