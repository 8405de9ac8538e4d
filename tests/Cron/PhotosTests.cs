/*
 * Checks the photo resize task on three blank PNGs stored as base64. Photos 1 and 2 are in a
 * sequence linked to a model criterion, and photo 3 is in a sequence with no criterion. With a 200
 * pixel limit, only the oversized linked photo may shrink. It must keep its aspect ratio and gain
 * an md5, while the other two keep their pixels.
 */
using System;
using System.Drawing;
using System.IO;
using mellaNia.TacheCron;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class PhotosTests
    {
        [Fact]
        public void ReTaille_PhotoDeModeleTropGrande_Reduite_LesAutresLaissees()
        {
            // Builds a blank PNG of the given width and height and returns it as base64, the form
            // the seeded photo data column holds.
            Func<int, int, string> png = (l, h) =>
            {
                using (var b = new Bitmap(l, h))
                using (var m = new MemoryStream())
                {
                    b.Save(m, System.Drawing.Imaging.ImageFormat.Png);
                    return Convert.ToBase64String(m.ToArray());
                }
            };
            ExportComptaTests.AvecContexte(
                "INSERT INTO photo (no_photo, data) VALUES (1, '" + png(400, 100) + "'), (2, '" + png(100, 50) + "'), (3, '" + png(400, 400) + "');" +
                "INSERT INTO listesequencephoto (no_sequencephoto, no_photo) VALUES (5, 1), (5, 2), (6, 3);" +
                "INSERT INTO critmod (no_critmod, no_sequencephoto, quarantaine) VALUES (11, 5, 0);", (ctx, b) =>
            {
                var res = new TacheCronPhotoReTaille().Execute(ctx, new CronArgsPhotoReTaille { ReTailleModele = true, TailleMax = 200 }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Decodes a stored photo back to an image, so each assert checks the real pixel
                // size rather than a stored figure.
                Func<int, Size> taille = no =>
                {
                    using (var m = new MemoryStream(Convert.FromBase64String((string)b.Scalaire("SELECT data FROM photo WHERE no_photo = " + no))))
                    using (var i = Image.FromStream(m)) return i.Size;
                };
                // La photo du modèle de 400 x 100 passe à 200 x 50 ; la petite et celle sans modèle restent.
                Assert.Equal(new Size(200, 50), taille(1));
                Assert.Equal(new Size(100, 50), taille(2));
                Assert.Equal(new Size(400, 400), taille(3));
                // 400 x 100 scaled by 200 / 400 = 0.5 gives the 200 x 50 checked above.
                Assert.NotNull(b.Scalaire("SELECT md5 FROM photo WHERE no_photo = 1"));
            });
        }
    }
}
