/*
 * Shows the photos of one picture sequence in a zoomed picture box and cycles through them every 3
 * seconds. Setting NoDiaporama stops the timer, frees the previous images, then loads the
 * sequence's base64 photos from the database in index order before returning. The timer tick and
 * the setter share _Photos and _Index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LienSGBDM;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Photos de l'article sélectionné dans l'écran de vente : NoDiaporama est la séquence de photos
    /// (listesequencephoto, photo.data en base64) ; les photos défilent toutes les 3 secondes. 0 : aucune.
    /// </summary>
    public class Diaporama : PictureBox
    {
        private long _NoDiaporama = 0;
        private readonly List<Image> _Photos = new List<Image>();
        private readonly Timer _Timer = new Timer { Interval = 3000 };
        private int _Index = 0;

        public Diaporama()
        {
            SizeMode = PictureBoxSizeMode.Zoom;
            _Timer.Tick += (sender, e) =>
            {
                if (_Photos.Count == 0) return;
                // Wraps around the list: with 3 photos, index 2 goes back to 0.
                _Index = (_Index + 1) % _Photos.Count;
                Image = _Photos[_Index];
            };
        }

        public long NoDiaporama
        {
            get { return _NoDiaporama; }
            set
            {
                _NoDiaporama = value;
                _Timer.Stop();
                // The image is detached before the old photos are disposed, so the box never
                // paints a disposed image.
                Image = null;
                foreach (Image Photo in _Photos) Photo.Dispose();
                _Photos.Clear();
                _Index = 0;
                if (value == 0) return;
                SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions,
                    "SELECT ph.data FROM listesequencephoto AS lsp JOIN photo AS ph USING(no_photo) WHERE lsp.no_sequencephoto = " + value + " ORDER BY lsp.index");
                Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
                {
                    // Rows whose data is NULL are skipped, so there may be fewer photos than rows.
                    while (Result.DataReader.Read())
                        if (!Result.DataReader.IsDBNull(0))
                            _Photos.Add(Image.FromStream(new MemoryStream(Convert.FromBase64String(Result.DataReader.GetString(0)))));
                };
                Reader.Execute();
                if (_Photos.Count == 0) return;
                Image = _Photos[0];
                // A single photo stays shown without starting the timer.
                if (_Photos.Count > 1) _Timer.Start();
            }
        }
    }
}
