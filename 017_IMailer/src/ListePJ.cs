/*
 * A Windows Forms control that shows a message's attachments as owner-drawn large icons with a
 * status badge, and lets the user open, save, remove, drag out or request server download of each
 * one. Attachments live in a dictionary keyed by name, mirrored by list items, while per-type
 * icons are loaded into the image list on first use. Activating an item sends PAUSE or COPY to the
 * replication service in a background task. After a COPY, the timer polls a shared status poller,
 * and RefreshStatus updates percentages and statuses and writes completed files to disk. Dragging
 * out builds a data object that hands the shell a file-group descriptor and per-file content
 * streams on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelnoBex;
using LoadResources;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Drawing.Imaging;
using RepGestionBase.Utilitaire.IMessage;
using System.IO;
using DesignProgress;
using System.Diagnostics;
using RepClient;
using RepClient.RepMessaging;
using System.Threading;
using norroZo.IMail;
using RepMetier;

namespace IMailer
{
    /// <summary>
    /// The minimal surface GetIndexForPJ needs: an attachment map and an icon-index cache, so icon
    /// lookup works with any implementer and not only this control.
    /// </summary>
    public interface IListePJ
    {
        Dictionary<string, MetierMsgAttachement> PiecesJointes { get;  }
        Dictionary<string,int> IconIndexes { get;}
        /// <summary>
        /// Returns the image-list index for a type key, adding the image the first time the key is
        /// asked for.
        /// </summary>
        int _LookOrCreateIndexFor(string id);
    }

    public class ListePJ : VUserControl, IListePJ
    {
        /// <summary>
        /// Snapshot of one draggable attachment, read by CustomDataObject to write the file
        /// descriptor (name, time, size) and to open the content stream from Attachment.
        /// </summary>
        public struct SelectedItem
        {
            #region Declarations
            public string FileName;
            public DateTime WriteTime;
            public long FileSize;
            public MetierMsgAttachement Attachment;
            #endregion
        }
        
        private long _MessageTotalSize;
        public long MessageTotalSize
        {
            get { return _MessageTotalSize; }
        }

        private StringFormat _TextFormater;
        /// <summary>
        /// Cell image size, also forced onto the LargeImageList in the constructor and used to
        /// centre the icon and place the badge and caption when drawing; it matches imageList1's
        /// designer size of 48x52.
        /// </summary>
        private Size _ImgSize = new Size(48, 52);
        /// <summary>
        /// Translucent blue (alpha 110 of 255) painted over selected items after everything else,
        /// so the icon and caption still show through.
        /// </summary>
        private Brush _SelectionBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 230));
        /// <summary>
        /// True only when the parent was an IMailCompose at load time; gates removal with the
        /// Delete key.
        /// </summary>
        private bool _IMailCompose;

        /// <summary>
        /// Attachments keyed by Name; AddPieceJointe ignores a name already present, so an
        /// attachment never shows twice under the same name.
        /// </summary>
        private Dictionary<string, MetierMsgAttachement> _PiecesJointes = new Dictionary<string, MetierMsgAttachement>();
        /// <summary>
        /// Maps a type key such as "pdf" to its position in imageList1, filled lazily by
        /// _LookOrCreateIndexFor.
        /// </summary>
        private Dictionary<string, int> _IconIndexes = new Dictionary<string, int>();

        /// <summary>
        /// Badge images loaded once in the constructor and drawn to the right of the file icon
        /// according to the item's status.
        /// </summary>
        private Image _IconDownload;
        private Image _IconError;
        private Image _IconPaused;
        private Image _IconOk;


        /// <summary>
        /// Returns a new list, so callers can change it without touching the control's dictionary;
        /// order follows the dictionary's enumeration.
        /// </summary>
        public List<MetierMsgAttachement> GetAttachments()
        {
            return new List<MetierMsgAttachement>(_PiecesJointes.Values);
        }

        /// <summary>
        /// Replaces the dictionary instead of clearing it, so a dictionary obtained earlier through
        /// PiecesJointes keeps its old entries; the icon cache and timer are left untouched.
        /// </summary>
        public void ClearAttachments()
        {
            _PiecesJointes = new Dictionary<string, MetierMsgAttachement>();
            listView1.Items.Clear();
        }

        /// <summary>
        /// Adds one attachment unless its Name is already present. The caption drops the extension,
        /// the icon comes from the extension via GetIndexForPJ, and CheckInDatabase decides whether
        /// the item starts as OK or keeps the status AttachmentItem gives it.
        /// </summary>
        public void AddPieceJointe(MetierMsgAttachement pj)
        {
            if (!_PiecesJointes.ContainsKey(pj.Name))
            {
                _PiecesJointes.Add(pj.Name, pj);
                AttachmentItem item = new AttachmentItem(System.IO.Path.GetFileNameWithoutExtension(pj.Name), ListePJ.GetIndexForPJ(this, pj.Name), pj);
                if (CheckInDatabase(pj))
                    item.Status = AttachmentStatus.OK;
                listView1.Items.Add(item);
            }
        }
        /// <summary>
        /// Goes through AddPieceJointe in list order, so name duplicates inside the list or with
        /// existing entries are skipped.
        /// </summary>
        public void AddPiecesJointes(List<MetierMsgAttachement> pjs)
        {
            foreach(MetierMsgAttachement ctx in pjs)
                AddPieceJointe(ctx);
        }

        /// <summary>
        /// Tells whether the attachment's data is complete. With an attachment number, it compares
        /// the expected block count with the highest stored block order plus one; e.g. total_block
        /// 4 with orders 0..3 gives 4, so true. Without a number, it is true when an in-memory data
        /// source is set or the source file exists. A number that does not parse as a long yields
        /// false.
        /// </summary>
        private bool CheckInDatabase(MetierMsgAttachement pj)
        {
            bool res = false;
            if (pj.NoAttachment != "")
            {
                long noPieceJointe;
                // Parsing to long and formatting back with the invariant culture means only a
                // plain integer is ever placed in the SQL text.
                if (long.TryParse(pj.NoAttachment, NumberStyles.Integer, CultureInfo.InvariantCulture, out noPieceJointe))
                {
                    StringBuilder sql = new StringBuilder("SELECT pj.total_block, MAX(pjd.ordre) + 1 ");
                    sql.Append("FROM piece_jointe as pj ");
                    // The LEFT JOIN keeps the row when no data blocks exist; MAX is then NULL,
                    // which the IsDBNull test below treats as incomplete.
                    sql.Append("LEFT JOIN piece_jointe_data as pjd ON (pj.no_piece_jointe = pjd.no_piece_jointe) ");
                    sql.AppendFormat("WHERE pj.no_piece_jointe = {0} ", noPieceJointe.ToString(CultureInfo.InvariantCulture));
                    sql.Append("GROUP BY pj.no_piece_jointe, pj.total_block");

                    RepGestionSQL.SQLDirectReader reader = new RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, sql.ToString());
                    // The handler sets the captured res, which is returned right after Execute, so
                    // a true result depends on the handler having run by then.
                    reader.DatasTraitment += (sql_reader, Datas) =>
                    {
                        if (Datas.DataReader.Read())
                        {
                            // Column 0 is the expected block count and column 1 the highest order
                            // plus one; equality is taken as a complete attachment.
                            if (!Datas.DataReader.IsDBNull(1) && Datas.DataReader.GetInt32(0) == Datas.DataReader.GetInt32(1))
                                res = true;
                        }
                    };
                    reader.Execute(this.FindForm());
                }
            }
            else if(pj.AttachmentDataSource != null || File.Exists(pj.AttachmentDataSourceFilename))
            {
                res = true;
            }

            return res;
        }

        public Dictionary<string, MetierMsgAttachement> PiecesJointes
        {
            get { return _PiecesJointes; }
        }

        public Dictionary<string, int> IconIndexes
        {
            get { return _IconIndexes; }
        }

        public ListePJ()
        {
            InitializeComponent();

            // Registered first on an empty image list, so "defaut" gets index 0, the value
            // GetIndexForPJ returns for unknown extensions.
            _LookOrCreateIndexFor("defaut");
            _IconDownload = LoadResources.LoadPack.RetailImg(LoadResources.LoadPack.GetImage("FlecheDown"), 12);
            _IconError = LoadResources.LoadPack.RetailImg(LoadResources.LoadPack.GetImage("IconCritical16"), 12);
            _IconPaused = LoadResources.LoadPack.RetailImg(LoadResources.LoadPack.GetImage("VEnAttente"), 12);
            _IconOk = LoadResources.LoadPack.RetailImg(LoadResources.LoadPack.GetImage("Ok16"), 12);

            _TextFormater = new StringFormat();
            _TextFormater.Alignment = StringAlignment.Center;
            _TextFormater.LineAlignment = StringAlignment.Center;
            _TextFormater.FormatFlags = StringFormatFlags.LineLimit;
            _TextFormater.Trimming = StringTrimming.EllipsisCharacter;

            // Owner draw sends all item painting through listView1_DrawItem; the image list size
            // is set to _ImgSize so cells match the drawn layout.
            this.ContextMenu = vContextMenu1;
            listView1.OwnerDraw = true;
            listView1.DrawItem += new DrawListViewItemEventHandler(listView1_DrawItem);
            listView1.LargeImageList.ImageSize = _ImgSize;
            listView1.ShowItemToolTips = true;
            listView1.MultiSelect = true;
            // The parent check waits for Load because Parent is not yet set while the constructor
            // runs.
            this.Load += new EventHandler(ListePJ_Load);
        }
        #region Callbacks
        void _Timer_Elapsed(object sender, EventArgs e)
        {
            RefreshStatus();
        }
        #endregion
        /// <summary>
        /// Outside a compose window, the Remove menu item is hidden and _IMailCompose stays false,
        /// so Delete does nothing there either.
        /// </summary>
        void ListePJ_Load(object sender, EventArgs e)
        {
            if (!(Parent is IMailCompose))
            {
                vMenuItemRemove.Visible = false;
                return;
            }
            _IMailCompose = true;
        }
        /// <summary>
        /// The icon is centred horizontally 5 px below the cell top, the badge sits at its right
        /// edge 5 px lower, and the caption gets a 16 px band under the icon with 5 px side
        /// margins. E.g. bounds X=0, Width=100: icon at x=26, badge at x=74.
        /// </summary>
        void listView1_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            AttachmentItem item = (AttachmentItem)e.Item;

            Point Loc = new Point(e.Bounds.X + e.Bounds.Width / 2 - _ImgSize.Width / 2, e.Bounds.Y + 5);
            Point LocButton = new Point(Loc.X + _ImgSize.Width, Loc.Y + 5);
            // Square whose sides equal the download icon's width, at the badge position; the
            // progress pie fills it.
            Rectangle buttonCircle = new Rectangle(LocButton, new Size(_IconDownload.Width, _IconDownload.Width));

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The background is only painted while the list is enabled.
            if (listView1.Enabled)
                e.DrawBackground();
            e.Graphics.DrawImageUnscaled(imageList1.Images[item.ImageIndex], Loc);
            e.Graphics.DrawString(item.Txt, item.Font, new SolidBrush(item.ForeColor), new Rectangle(e.Bounds.X + 5, Loc.Y + _ImgSize.Height, e.Bounds.Width - 10, 16), _TextFormater);

            switch (item.Status)
            {
                case AttachmentStatus.Download:
                    // Progress is a pie starting at the top (270°) and sweeping clockwise; e.g.
                    // 25% sweeps 90°. At 0% the download arrow is shown instead.
                    if (item.Pourcentage > 0)
                    {
                        Brush brDown = new System.Drawing.Drawing2D.LinearGradientBrush(buttonCircle, Color.LightGreen, Color.Green, System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
                        float sweepAngle = (item.Pourcentage / 100.0f) * 360.0f;
                        e.Graphics.FillPie(brDown, buttonCircle, 270.0f, sweepAngle);
                    }
                    else
                        e.Graphics.DrawImageUnscaled(_IconDownload, LocButton);
                    break;
                case AttachmentStatus.Error:
                    e.Graphics.DrawImageUnscaled(_IconError, LocButton);
                    break;
                case AttachmentStatus.Paused:
                    e.Graphics.DrawImageUnscaled(_IconPaused, LocButton);
                    break;
                case AttachmentStatus.OK:
                    e.Graphics.DrawImageUnscaled(_IconOk, LocButton);
                    break;
                case AttachmentStatus.New:
                    break;
                default:
                    // Any status not listed throws while painting.
                    throw new NotImplementedException("Status de pièce jointe inconnu !");
            }

            // The selection overlay is drawn last so it covers the icon, caption and badge.
            if (e.Item.Selected)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, Color.White, Color.Black);
                e.Graphics.FillRectangle(_SelectionBrush, e.Bounds);
            }
        }

        #region Sauvegarde des pièces jointes
        /// <summary>
        /// Maps the lower-cased extension to a type key and asks source for that key's image index;
        /// related extensions share a key, e.g. .htm, .php and .asx all use "html". An unknown or
        /// missing extension returns 0, which in this control is the "defaut" image.
        /// </summary>
        public static int GetIndexForPJ(IListePJ source, string filename)
        {
            switch (System.IO.Path.GetExtension(filename).ToLower())
            {
                case ".html":
                case ".htm":
                case ".php":
                case ".asx": return source._LookOrCreateIndexFor("html");
                case ".jpg":
                case ".jpeg": return source._LookOrCreateIndexFor("jpg");
                case ".mid": return source._LookOrCreateIndexFor("mid");
                case ".mov": return source._LookOrCreateIndexFor("mov");
                case ".mp3":
                case ".mpeg3":
                case ".aac": return source._LookOrCreateIndexFor("mp3");
                case ".mpg":
                case ".mpeg": return source._LookOrCreateIndexFor("mpg");
                case ".ogg": return source._LookOrCreateIndexFor("ogg");
                case ".pdf": return source._LookOrCreateIndexFor("pdf");
                case ".png": return source._LookOrCreateIndexFor("png");
                case ".ppt": return source._LookOrCreateIndexFor("ppt");
                case ".psd": return source._LookOrCreateIndexFor("psd");
                case ".ps": return source._LookOrCreateIndexFor("ps");
                case ".qt": return source._LookOrCreateIndexFor("qt");
                case ".rm":
                case ".ra": return source._LookOrCreateIndexFor("rm");
                case ".rtf": return source._LookOrCreateIndexFor("rtf");
                case ".sdd": return source._LookOrCreateIndexFor("sdd");
                case ".sdw": return source._LookOrCreateIndexFor("sdw");
                case ".sit": return source._LookOrCreateIndexFor("sit");
                case ".sxc": return source._LookOrCreateIndexFor("sxc");
                case ".sxi": return source._LookOrCreateIndexFor("sxi");
                case ".sxw": return source._LookOrCreateIndexFor("sxw");
                case ".tex": return source._LookOrCreateIndexFor("tex");
                case ".tgz":
                case ".gz":
                case ".zip":
                case ".tar": return source._LookOrCreateIndexFor("tgz");
                case ".tif":
                case ".tiff": return source._LookOrCreateIndexFor("tif");
                case ".txt":
                case ".sql":
                case ".text": return source._LookOrCreateIndexFor("txt");
                case ".wav":
                case ".wave": return source._LookOrCreateIndexFor("wav");
                case ".xls": return source._LookOrCreateIndexFor("xls");
                case ".xml":
                case ".xsd": return source._LookOrCreateIndexFor("xml");
                default: return 0;
            }
        }
        /// <summary>
        /// Loads the image named key + "_dist" into imageList1 and records its index; later calls
        /// for the same key reuse it. The index is the count before adding, so it is exactly the
        /// new image's position.
        /// </summary>
        public int _LookOrCreateIndexFor(string id)
        {
            if (!_IconIndexes.ContainsKey(id))
            {
                int index = imageList1.Images.Count;
                imageList1.Images.Add(LoadResources.LoadPack.GetImage(id + "_dist"));
                _IconIndexes.Add(id, index);
                return index;
            }
            else
                return _IconIndexes[id];
        }

        /// <summary>
        /// Downloads PJ to Filename in a background progress task, then opens the file with the
        /// shell. When ShowProgressWindow is false, QuietTime is set to -1. The file is opened only
        /// when the task ends without an error.
        /// </summary>
        public static void SaveToFile(Form Parent, MetierMsgAttachement PJ, string Filename, bool ShowProgressWindow)
        {
            Traitment PJSaveToDisk = new DesignProgress.Traitment(LoadResources.LoadPack.StringFormat("Enregistrement de la pièce jointe «{0}»", PJ.Name));
            if (!ShowProgressWindow)
                PJSaveToDisk.QuietTime = -1;

            PJSaveToDisk.TraitmentProc += delegate(Traitment Source, TemplateObjet.ProgressStats Stats)
            {
                MetierMsg.DownloadAttachment(new LienSGBDM.ContexteFrontEnd(Source), PJ, Filename);
            };
            PJSaveToDisk.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                    ListePJ.StartFile(Filename);
            };
            PJSaveToDisk.BeginExecute(Parent);
        }

        /// <summary>
        /// Same flow as SaveToFile, but the target is the user's Personal folder with a free name
        /// from GetValidWritePath, e.g. report(1).pdf when report.pdf already exists. The name is
        /// chosen before the download starts.
        /// </summary>
        public static void SaveToMyDocument(Form Parent, MetierMsgAttachement PJ, bool ShowProgressWindow)
        {
            // The trailing separator is trimmed so exactly one is inserted before the file name.
            String destFilename = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal).TrimEnd(Path.DirectorySeparatorChar);
            destFilename = ListePJ.GetValidWritePath(destFilename + Path.DirectorySeparatorChar + Path.GetFileName(PJ.Name));

            Traitment PJSaveToDisk = new DesignProgress.Traitment(LoadResources.LoadPack.StringFormat("Enregistrement de la pièce jointe «{0}»", PJ.Name));
            if (!ShowProgressWindow)
                PJSaveToDisk.QuietTime = -1;

            PJSaveToDisk.TraitmentProc += delegate(Traitment Source, TemplateObjet.ProgressStats Stats)
            {
                MetierMsg.DownloadAttachment(new LienSGBDM.ContexteFrontEnd(Source), PJ, destFilename);
            };
            PJSaveToDisk.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                    ListePJ.StartFile(destFilename);
            };
            PJSaveToDisk.BeginExecute(Parent);
        }
        #endregion
        #region Envoie des requêtes serveurs
        /// <summary>
        /// Acts on the first selected item as a small state machine. Download becomes Paused and
        /// sends PAUSE; Paused becomes Download and sends COPY; Error does nothing. OK opens the
        /// local source or saves a stored attachment to the Personal folder. New opens the local
        /// source or starts a COPY. The item is redrawn before the command is sent, so the new
        /// badge shows at once.
        /// </summary>
        void listView1_ItemActivate(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count > 0)
            {
                AttachmentItem item = (AttachmentItem)listView1.SelectedItems[0];
                string cmd = "";

                switch (item.Status)
                {
                    case AttachmentStatus.Download:
                        item.Status = AttachmentStatus.Paused;
                        cmd = "PAUSE";
                        break;
                    case AttachmentStatus.Error:
                        return;
                    case AttachmentStatus.Paused:
                        item.Status = AttachmentStatus.Download;
                        cmd = "COPY";
                        break;
                    case AttachmentStatus.OK:
                        // An empty NoAttachment marks an attachment with no database number; it is
                        // opened from its source file if one is named.
                        if (item.Attachment.NoAttachment == "")
                        {
                            if (item.Attachment.AttachmentDataSourceFilename != "")
                                StartFile(item.Attachment.AttachmentDataSourceFilename);
                        }
                        else
                        {
                            SaveToMyDocument(this.FindForm(), item.Attachment, true);
                        }
                        break;
                    case AttachmentStatus.New:
                        if (item.Attachment.NoAttachment == "")
                        {
                            if (item.Attachment.AttachmentDataSourceFilename != "")
                                StartFile(item.Attachment.AttachmentDataSourceFilename);
                        }
                        else
                        {
                            item.Status = AttachmentStatus.Download;
                            cmd = "COPY";
                        }
                        break;
                    default:
                        throw new NotImplementedException("Status de pièce jointe inconnu !");
                }
                listView1.RedrawItems(item.Index, item.Index, false);
                // Only changes that need the server produce a command; opening or saving sends
                // none.
                if (cmd != "")
                    SendCommand(cmd, item.Attachment);
            }
        }
        /// <summary>
        /// Sends CTRLCOPY with "PJ &lt;CMD&gt; &lt;profile number&gt; &lt;attachment number&gt;" to
        /// the replication service in a background task. Any send failure becomes a translated
        /// communication error, and a reply whose code is not 250 raises a retrieval error. A null
        /// reply passes without error. After COPY it flushes the shared status poller and starts
        /// the polling timer.
        /// </summary>
        private void SendCommand(string CMD, MetierMsgAttachement Attachment)
        {
            //Envoie au serveur de réplication le lancement de DL ou la demande pour mettre en pause
            Traitment Command = new Traitment(LoadResources.LoadPack.StringFormat("Récupération de la pièce jointe {0}.", Attachment.Name));
            Command.QuietTime = -1;
            Command.DeactiveLesSaisie = false;
            
            Command.TraitmentProc += delegate(Traitment Source, TemplateObjet.ProgressStats Stats)
            {
                RepMessage Answer = null;
                try
                {
                    Answer = LienSGBDM.SGBDM.Replicateur.Send(Source, NetworkLayer.Comm.VNWPacket.BuildQuery("CTRLCOPY", string.Format("PJ {0} {1} {2}", CMD, LienSGBDM.SGBDM.Replicateur.CurrentUser.No_Profil, Attachment.NoAttachment)));
                }
                catch
                {
                    throw new Exception(LoadResources.LoadPack.Translate("Erreur de communication avec le service de réplication !"));
                }
                if (Answer != null && (int)Answer.AnswerCode != 250)
                    throw new Exception(LoadResources.LoadPack.StringFormat("Impossible de récupérer la piece jointe {0} depuis le service de réplication superviseur", Attachment.Name));

                if (CMD == "COPY")
                {
                    // Waits 1 s, flushes the shared poller, then waits 0.5 s, so the timer only
                    // starts polling after the flush.
                    Thread.Sleep(1000);
                    MsgReceiptBox.AttachmentStatusPoller.Flush();
                    Thread.Sleep(500);
                    
                    // The timer start is marshalled to the control's thread with Invoke, which
                    // waits until it has run.
                    this.Invoke(new ThreadStart(delegate()
                    {
                        vTimer1.Start();
                    }));
                }
            };
            Command.BeginExecute(this.FindForm());
        }
        #endregion

        /// <summary>
        /// Selected items are copied to a list first, because removing from Items while looping
        /// over SelectedItems would change the collection being enumerated. Each one is also
        /// removed from the dictionary by name. The control hides itself once the list is empty.
        /// </summary>
        void vMenuItemRemove_Click(object sender, EventArgs e)
        {
            List<AttachmentItem> itemsToRemove = new List<AttachmentItem>();
            foreach (AttachmentItem item in listView1.SelectedItems)
            {
                itemsToRemove.Add(item);
                _PiecesJointes.Remove(item.Attachment.Name);
            }
            foreach (AttachmentItem item in itemsToRemove)
                listView1.Items.Remove(item);

            if (listView1.Items.Count == 0)
                Visible = false;
        }

        void listView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (_IMailCompose && e.KeyCode == Keys.Delete)
            {
                // Reuses the menu handler; it ignores its arguments, so nulls are fine.
                vMenuItemRemove_Click(null, null);
            }
        }

        /// <summary>
        /// Fires every 1500 ms while the timer runs.
        /// </summary>
        void vTimer1_Tick(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        /// <summary>
        /// Reads the poller's latest snapshot; null leaves everything, including the timer,
        /// unchanged. Each entry matched to an item by attachment number is applied: an error text
        /// gives Error with a red caption and tooltip. All blocks done moves the item to OK and
        /// saves it. Otherwise the item gets a percentage, Paused or Download, and a "name NN%"
        /// caption. Polling stops once the snapshot is empty or no matched entry is still in
        /// progress.
        /// </summary>
        private void RefreshStatus()
        {
            PJProgression Answer = MsgReceiptBox.AttachmentStatusPoller.Progression;

            if (Answer == null)
                return;

            bool TermineDL = true;
            if (Answer.Progressions.Length > 0)
            {
                foreach (PJProfil info in Answer.Progressions)
                {
                    AttachmentItem Item = GetItemForNo(info.PieceJointe.No_PieceJointe);
                    if (Item != null)
                    {
                        string ItemTxt = Path.GetFileNameWithoutExtension(Item.Attachment.Name);
                        if (info.PieceJointe.Erreur == "")
                        {
                            if (info.PieceJointe.NbBlockDone == info.PieceJointe.NbBlockTotal)
                            {
                                // Only an item not already OK or New is switched and saved, so
                                // repeated reports of the same finished attachment save it once.
                                // It goes to ChosenPath if Save As set one, otherwise to the
                                // Personal folder, with no progress window.
                                if ((Item.Status != AttachmentStatus.OK && Item.Status != AttachmentStatus.New))
                                {
                                    Item.Status = AttachmentStatus.OK;
                                    Item.Text = ItemTxt;

                                    if (Item.ChosenPath != "")
                                        SaveToFile(this.FindForm(), Item.Attachment, Item.ChosenPath, false);
                                    else
                                        SaveToMyDocument(this.FindForm(), Item.Attachment, false);
                                }
                            }
                            else
                            {
                                TermineDL = false;
                                // Percent is done / (total / 100) in decimal, then rounded half to
                                // even; e.g. 3 of 8 blocks gives 37.5, rounded to 38, and 1 of 8
                                // gives 12.5, rounded to 12.
                                int Percentage = (int)Math.Round((decimal)info.PieceJointe.NbBlockDone / ((decimal)info.PieceJointe.NbBlockTotal / (decimal)100));
                                Item.Pourcentage = Percentage;
                                if (info.Pause)
                                    Item.Status = AttachmentStatus.Paused;
                                else
                                    Item.Status = AttachmentStatus.Download;
                                Item.Text = ItemTxt + " " + Percentage.ToString() + "%";
                            }
                        }
                        else
                        {
                            Item.Status = AttachmentStatus.Error;
                            Item.Text = ItemTxt;
                            Item.ForeColor = Color.Red;
                            Item.ToolTipText = info.PieceJointe.Erreur;
                        }
                    }
                }
                // Redraws every row so all badges and pies show the new state.
                if (listView1.Items.Count > 0)
                    listView1.RedrawItems(0, listView1.Items.Count - 1, false);
            }
            // Stops the timer when the snapshot is empty or nothing matched is still downloading;
            // otherwise makes sure it is running.
            if (Answer.Progressions.Length == 0 | TermineDL)
                vTimer1.Stop();
            else if (!vTimer1.Enabled)
                vTimer1.Start();
        }

        /// <summary>
        /// Linear search of the list items by NoAttachment; returns the first match, or null when
        /// none matches.
        /// </summary>
        private AttachmentItem GetItemForNo(string No)
        {
            AttachmentItem wrk = null;

            foreach (AttachmentItem cur in listView1.Items)
            {
                if (cur.Attachment.NoAttachment == No)
                    return cur;
            }

            return wrk;
        }

        /// <summary>
        /// Hands the path to the shell through Process.Start, which opens it with the associated
        /// application.
        /// </summary>
        public static void StartFile(string FilePath)
        {
            Process.Start(new ProcessStartInfo(FilePath));
        }

        /// <summary>
        /// Adds (1), (2) and so on before the extension until the name does not exist. Each try is
        /// rebuilt from the original ChosenPath, so suffixes do not pile up; e.g. C:\d\a.txt with
        /// a.txt and a(1).txt present returns C:\d\a(2).txt.
        /// </summary>
        public static string GetValidWritePath(string ChosenPath)
        {
            int curIndex = 1;
            string wrkpath = ChosenPath;
            while (System.IO.File.Exists(wrkpath))
            {
                wrkpath = Path.GetDirectoryName(ChosenPath) + '\\' + Path.GetFileNameWithoutExtension(ChosenPath) + "(" + (curIndex++).ToString() + ")" + Path.GetExtension(ChosenPath);
            }

            return wrkpath;
        }

        #region Manipulation des pièces jointes en "Save As..."
        /// <summary>
        /// One selected item opens a save dialog seeded with its name; several open a folder
        /// dialog, and each item goes to folder\name. The paths are stored on the items, so
        /// RefreshStatus can later save downloads there. A cancelled dialog leaves the list empty,
        /// and the task then has no steps.
        /// </summary>
        private void menuItemSaveAs_Click(object sender, System.EventArgs e)
        {
            List<AttachmentItem> itemsToSave = new List<AttachmentItem>();
            if (listView1.SelectedItems.Count > 0)
            {
                if (listView1.SelectedItems.Count == 1)
                {
                    AttachmentItem curItem = (AttachmentItem)listView1.SelectedItems[0];
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.RestoreDirectory = true;
                    dlg.CheckPathExists = true;
                    dlg.OverwritePrompt = true;
                    dlg.Title = LoadResources.LoadPack.Translate("Enregistrer sous...");
                    dlg.FileName = curItem.Attachment.Name;
                    if (dlg.ShowDialog(this.FindForm()) == DialogResult.OK)
                    {
                        ((AttachmentItem)listView1.SelectedItems[0]).ChosenPath = dlg.FileName;
                        itemsToSave.Add((AttachmentItem)listView1.SelectedItems[0]);
                    }
                }
                else
                {
                    FolderBrowserDialog dlg = new FolderBrowserDialog();
                    dlg.RootFolder = Environment.SpecialFolder.Desktop;
                    if (dlg.ShowDialog(this.FindForm()) == DialogResult.OK)
                    {
                        foreach (AttachmentItem curItem in listView1.SelectedItems)
                        {
                            // Trimming avoids a doubled separator at a drive root: "C:\" becomes
                            // "C:" and then "C:\name".
                            curItem.ChosenPath = dlg.SelectedPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + Path.GetFileName(curItem.Attachment.Name);
                            itemsToSave.Add(curItem);
                        }
                    }
                }
            }
            Traitment pjSave = new Traitment(LoadResources.LoadPack.Translate("Enregistrement des pièces jointes."));
            // One progress step per file, in the same order the loop below advances with
            // ChangeToStep(i, 1).
            foreach (AttachmentItem curItem in itemsToSave)
                pjSave.Stats.AddStep(new TemplateObjet.ProgressStep(curItem.Attachment.Name, "", false));

            pjSave.TraitmentProc += delegate(Traitment Source, TemplateObjet.ProgressStats Stats)
            {
                int i = 0;
                foreach (AttachmentItem curItem in itemsToSave)
                {
                    Source.Stats.ChangeToStep(i, 1);
                    // Files neither available nor already downloading are requested with COPY and
                    // are not counted as done here; RefreshStatus writes them once complete. Files
                    // already downloading are only counted.
                    if (curItem.Status != AttachmentStatus.OK && curItem.Status != AttachmentStatus.Download)
                    {
                        SendCommand("COPY", curItem.Attachment);
                        curItem.Status = AttachmentStatus.Download;
                        if (!vTimer1.Enabled)
                            vTimer1.Start();
                        i++;
                        continue;
                    }
                    // Available files are written straight to the path chosen in the dialog.
                    if (curItem.Status == AttachmentStatus.OK)
                        MetierMsg.DownloadAttachment(new LienSGBDM.ContexteFrontEnd(Source), curItem.Attachment, curItem.ChosenPath);
                    i++;
                    Source.Stats.CurrentNbMade++;
                }
            };
            pjSave.BeginExecute(this.FindForm());
        }
        #endregion

        #region Drag and Drop
        /// <summary>
        /// Starting a drag from the list packages the current selection.
        /// </summary>
        void listView1_ItemDrag(object sender, ItemDragEventArgs e)
        {
            PrepareDrag();
        }

        private void listView1_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
        }

        /// <summary>
        /// A drag entering the list is offered as Copy, and PrepareDrag is called as for ItemDrag.
        /// </summary>
        private void listView1_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Copy;
            PrepareDrag();
        }

        /// <summary>
        /// Only selected items with status OK are packaged. The array is sized for the whole
        /// selection, filled compactly, then shrunk to the count kept. WriteTime is the current
        /// time. The three formats are set with null data so they are listed as available;
        /// CustomDataObject.GetData fills them when asked. DoDragDrop returns only when the drag
        /// ends.
        /// </summary>
        private void PrepareDrag()
        {
            SelectedItem[] SelectedItems = new SelectedItem[listView1.SelectedItems.Count];
            int i = 0;
            foreach (AttachmentItem curItem in listView1.SelectedItems)
            {
                if (curItem.Status == AttachmentStatus.OK)
                {
                    SelectedItem curRecord = new SelectedItem();
                    curRecord.FileName = curItem.Attachment.Name;
                    curRecord.WriteTime = DateTime.Now;
                    curRecord.FileSize = curItem.Attachment.Size;
                    curRecord.Attachment = curItem.Attachment;
                    SelectedItems[i++] = curRecord;
                }
            }
            Array.Resize(ref SelectedItems, i);

            CustomDataObject dataObject = new CustomDataObject(SelectedItems);
            dataObject.SetData(NativeMethods.CFSTR_FILEDESCRIPTORW, null);
            dataObject.SetData(NativeMethods.CFSTR_FILECONTENTS, null);
            dataObject.SetData(NativeMethods.CFSTR_PERFORMEDDROPEFFECT, null);

            this.DoDragDrop(dataObject, DragDropEffects.All);
        }
        #region Compatibility
        /// <summary>
        /// Provides a virtual-file drag to the shell: a FileGroupDescriptorW block describing every
        /// file, and one FileContents stream per file, chosen by the lindex the shell passes to the
        /// COM GetData.
        /// </summary>
        private class CustomDataObject : DataObject, System.Runtime.InteropServices.ComTypes.IDataObject
        {
            ListePJ.SelectedItem[] m_SelectedItems;
            /// <summary>
            /// Index of the file the shell last asked for in a FileContents request; GetData passes
            /// it to GetFileContents.
            /// </summary>
            int m_lindex;
            /// <summary>
            /// Storage media accepted by GetTymedUseable; a request sharing no bit with these fails
            /// with DV_E_TYMED.
            /// </summary>
            static readonly TYMED[] ALLOWED_TYMEDS = new TYMED[] { 
                TYMED.TYMED_ENHMF, 
                TYMED.TYMED_GDI, 
                TYMED.TYMED_HGLOBAL, 
                TYMED.TYMED_ISTREAM, 
                TYMED.TYMED_MFPICT };

            public CustomDataObject(ListePJ.SelectedItem[] selectedItems)
            {
                m_SelectedItems = selectedItems;
            }

            /// <summary>
            /// Descriptor and contents data are built only when requested, stored through SetData,
            /// and then returned by the base call. The contents stream depends on m_lindex, and the
            /// Performed DropEffect branch adds nothing.
            /// </summary>
            public override object GetData(string format, bool autoConvert)
            {
                if (String.Compare(format, NativeMethods.CFSTR_FILEDESCRIPTORW, StringComparison.OrdinalIgnoreCase) == 0
                        && m_SelectedItems != null)
                    SetData(NativeMethods.CFSTR_FILEDESCRIPTORW, GetFileDescriptor(m_SelectedItems));
                else if (String.Compare(format, NativeMethods.CFSTR_FILECONTENTS, StringComparison.OrdinalIgnoreCase) == 0)
                    SetData(NativeMethods.CFSTR_FILECONTENTS, GetFileContents(new Traitment(), m_SelectedItems, m_lindex));
                else if (String.Compare(format, NativeMethods.CFSTR_PERFORMEDDROPEFFECT, StringComparison.OrdinalIgnoreCase) == 0)
                {
                }

                return base.GetData(format, autoConvert);
            }

            /// <summary>
            /// Builds a FILEGROUPDESCRIPTORW in memory: a 4-byte count followed by one marshalled
            /// FILEDESCRIPTOR per item. One struct is reused, and each field it sets is overwritten
            /// on every pass. The flags mark write time and size as valid and ask for the shell's
            /// progress UI.
            /// </summary>
            private MemoryStream GetFileDescriptor(ListePJ.SelectedItem[] SelectedItems)
            {
                MemoryStream stream = new MemoryStream();
                stream.Write(BitConverter.GetBytes(SelectedItems.Length), 0, 4);

                FILEDESCRIPTOR fileDescriptor = new FILEDESCRIPTOR();
                foreach (SelectedItem curItem in SelectedItems)
                {
                    fileDescriptor.cFileName = curItem.FileName;
                    long lWriteTime = curItem.WriteTime.ToFileTimeUtc();
                    // The 64-bit FILETIME is split into 32-bit halves; e.g. 0x01D0000012345678
                    // gives high 0x01D00000 and low 0x12345678.
                    fileDescriptor.ftLastWriteTime.dwHighDateTime = (int)(lWriteTime >> 32);
                    fileDescriptor.ftLastWriteTime.dwLowDateTime = (int)(lWriteTime & 0x00000000FFFFFFFF);
                    // The size is split the same way; e.g. 5 GiB (0x140000000) gives high 1 and
                    // low 0x40000000.
                    fileDescriptor.nFileSizeHigh = (uint)(curItem.FileSize >> 32);
                    fileDescriptor.nFileSizeLow = (uint)(curItem.FileSize & 0x00000000FFFFFFFF);

                    fileDescriptor.dwFlags = (NativeMethods.FD_WRITESTIME | NativeMethods.FD_PROGRESSUI | NativeMethods.FD_FILESIZE);

                    // The struct goes through unmanaged memory to get its native byte layout, with
                    // the name as a fixed 260-character buffer. It is copied back into a byte
                    // array and the memory freed before writing. CharSet.Auto gives Unicode on
                    // NT-based Windows, matching the W descriptor.
                    int iBufferSize = Marshal.SizeOf(fileDescriptor);
                    IntPtr buffer = Marshal.AllocHGlobal(iBufferSize);
                    Marshal.StructureToPtr(fileDescriptor, buffer, true);
                    byte[] abBuffer = new byte[iBufferSize];
                    Marshal.Copy(buffer, abBuffer, 0, iBufferSize);
                    Marshal.FreeHGlobal(buffer);
                    stream.Write(abBuffer, 0, abBuffer.Length);
                }

                return stream;
            }

            /// <summary>
            /// For FileContents requests, lindex is recorded first. HGLOBAL requests get a 1-byte
            /// movable, zeroed block filled by GetDataHere; if that throws, the block is freed and
            /// the error rethrown, so the handle does not leak. Other accepted media go to
            /// GetDataHere with the requested tymed; anything outside the allowed list raises
            /// DV_E_TYMED.
            /// </summary>
            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            void System.Runtime.InteropServices.ComTypes.IDataObject.GetData(ref FORMATETC formatetc, out STGMEDIUM medium)
            {
                if (formatetc.cfFormat == (short)DataFormats.GetFormat(NativeMethods.CFSTR_FILECONTENTS).Id)
                    m_lindex = formatetc.lindex;

                medium = new STGMEDIUM();
                if (GetTymedUseable(formatetc.tymed))
                {
                    if ((formatetc.tymed & TYMED.TYMED_HGLOBAL) != 0)
                    {
                        medium.tymed = TYMED.TYMED_HGLOBAL;
                        medium.unionmember = ListePJ.NativeMethods.GlobalAlloc(
                            (NativeMethods.GMEM_MOVEABLE | NativeMethods.GMEM_ZEROINIT | NativeMethods.GMEM_DDESHARE)
                            , 1);
                        if (medium.unionmember == IntPtr.Zero)
                            throw new OutOfMemoryException();
                        try
                        {
                            ((System.Runtime.InteropServices.ComTypes.IDataObject)this).GetDataHere(ref formatetc, ref medium);
                        }
                        catch
                        {
                            ListePJ.NativeMethods.GlobalFree(
                                new HandleRef(medium, medium.unionmember));
                            medium.unionmember = IntPtr.Zero;
                            throw;
                        }
                    }
                    else
                    {
                        medium.tymed = formatetc.tymed;
                        ((System.Runtime.InteropServices.ComTypes.IDataObject)this).GetDataHere(ref formatetc, ref medium);
                    }
                }
                else
                    Marshal.ThrowExceptionForHR(NativeMethods.DV_E_TYMED);
            }

            /// <summary>
            /// True when any allowed medium bit is set in the requested mask; e.g.
            /// TYMED_HGLOBAL|TYMED_FILE passes because of the HGLOBAL bit.
            /// </summary>
            static bool GetTymedUseable(TYMED tymed)
            {
                for (int i = 0; i < ALLOWED_TYMEDS.Length; i++)
                {
                    if ((tymed & ALLOWED_TYMEDS[i]) != 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Wraps the requested attachment in an AttachmentDownloadStream tied to the given
            /// Traitment; an index at or past the end of the array gives null.
            /// </summary>
            private System.IO.Stream GetFileContents(TemplateObjet.ProgressTraitment Traitment, ListePJ.SelectedItem[] SelectedItems, int FileNumber)
            {
                // get the contents of the file given by file number       
                if (SelectedItems != null && FileNumber < SelectedItems.Length)
                {
                    return new norroZo.IMail.AttachmentDownloadStream(Traitment, m_SelectedItems[FileNumber].Attachment);

                }
                return null;
            }

            /// <summary>
            /// Managed mirror of the Win32 FILEDESCRIPTOR. Field order and the 260-character name
            /// must stay as they are, because the marshalled bytes are copied as-is into the
            /// descriptor stream.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private struct FILEDESCRIPTOR
            {
                public uint dwFlags;
                public Guid clsid;
                public Size sizel;
                public Point pointl;
                public uint dwFileAttributes;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
                public uint nFileSizeHigh;
                public uint nFileSizeLow;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
                public string cFileName;
            }
        }

        #region DragAndDropHelper Nested Type
        /// <summary>
        /// Helper class with all the imported methods.
        /// </summary>
        public class NativeMethods
        {
            #region Constants
            /// <summary>
            /// Shell clipboard format names for virtual file transfer; the strings must match
            /// exactly to be recognised.
            /// </summary>
            public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
            public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
            public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
            public const string CFSTR_FILECONTENTS = "FileContents";

            /// <summary>
            /// FD_* bits tell the shell which FILEDESCRIPTOR fields are valid; only WRITESTIME,
            /// FILESIZE and PROGRESSUI are set here.
            /// </summary>
            public const int FD_CLSID = 0x0001;
            public const int FD_SIZEPOINT = 0x0002;
            public const int FD_ATTRIBUTES = 0x0004;
            public const int FD_CREATETIME = 0x0008;
            public const int FD_ACCESSTIME = 0x0010;
            public const int FD_WRITESTIME = 0x0020;
            public const int FD_FILESIZE = 0x0040;
            public const int FD_PROGRESSUI = 0x4000;
            public const int FD_LINKUI = 0x8000;
            /// <summary>
            /// GlobalAlloc flags, combined for the HGLOBAL medium: movable, zero-filled and
            /// DDE-shareable.
            /// </summary>
            public const int GMEM_MOVEABLE = 0x0002;
            public const int GMEM_ZEROINIT = 0x0040;
            public const int GHND = (GMEM_MOVEABLE | GMEM_ZEROINIT);
            public const int GMEM_DDESHARE = 0x2000;
            /// <summary>
            /// HRESULT for an unsupported storage medium; unchecked lets the high-bit value fit in
            /// an int.
            /// </summary>
            public const int DV_E_TYMED = unchecked((int)0x80040069);
            #endregion

            /// <summary>
            /// Allocate a global block of memory from the heap
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc", ExactSpelling = true, CharSet = CharSet.Auto)]
            public static extern IntPtr GlobalAlloc(int uFlags, int dwBytes);

            /// <summary>
            /// Free the global memory
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GlobalFree", ExactSpelling = true, CharSet = CharSet.Auto)]
            public static extern IntPtr GlobalFree(HandleRef handle);
        }
        #endregion
        #endregion
        #endregion

        #region Component Designer generated code
        private System.ComponentModel.IContainer components;
        private ListView listView1;
        private ImageList imageList1;
        private VContextMenu vContextMenu1;
        private VMenuItem menuItemSaveAs;
        private VMenuItem vMenuItemRemove;
        private VTimer vTimer1;

        /// <summary>
        /// components holds imageList1, which was created in its container; listView1 is disposed
        /// by the base as a child control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the list fills the control, accepts drops and has the handlers above
        /// wired, and the timer ticks every 1500 ms. QueryContinueDrag is hooked on the control
        /// itself, not on the list; the constructor then adjusts the list further.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listView1 = new System.Windows.Forms.ListView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.vContextMenu1 = new MelnoBex.VContextMenu();
            this.menuItemSaveAs = new MelnoBex.VMenuItem();
            this.vMenuItemRemove = new MelnoBex.VMenuItem();
            this.vTimer1 = new MelnoBex.VTimer();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.AllowDrop = true;
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.LargeImageList = this.imageList1;
            this.listView1.Location = new System.Drawing.Point(0, 0);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(557, 63);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.ItemActivate += new System.EventHandler(this.listView1_ItemActivate);
            this.listView1.DragEnter += new System.Windows.Forms.DragEventHandler(this.listView1_DragEnter);
            this.listView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listView1_KeyDown);
            this.listView1.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.listView1_ItemDrag);
            this.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.listView1_QueryContinueDrag);
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(48, 52);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // vContextMenu1
            // 
            this.vContextMenu1.ColorBar = System.Drawing.SystemColors.Highlight;
            this.vContextMenu1.IconMenu = null;
            this.vContextMenu1.MenuItems.AddRange(new MelnoBex.VMenuItem[] {
            this.menuItemSaveAs,
            this.vMenuItemRemove});
            // 
            // menuItemSaveAs
            // 
            this.menuItemSaveAs.Image = null;
            this.menuItemSaveAs.ImageFromIconPack = null;
            this.menuItemSaveAs.Index = 0;
            this.menuItemSaveAs.OwnerDraw = true;
            this.menuItemSaveAs.Text = "Enregistrer sous...";
            this.menuItemSaveAs.Click += new System.EventHandler(this.menuItemSaveAs_Click);
            // 
            // vMenuItemRemove
            // 
            this.vMenuItemRemove.Image = null;
            this.vMenuItemRemove.ImageFromIconPack = null;
            this.vMenuItemRemove.Index = 1;
            this.vMenuItemRemove.OwnerDraw = true;
            this.vMenuItemRemove.Text = "Supprimer";
            this.vMenuItemRemove.Click += new System.EventHandler(this.vMenuItemRemove_Click);
            // 
            // vTimer1
            // 
            this.vTimer1.Interval = 1500;
            this.vTimer1.Tick += new System.EventHandler(this.vTimer1_Tick);
            // 
            // ListePJ
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listView1);
            this.Name = "ListePJ";
            this.Size = new System.Drawing.Size(557, 63);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
