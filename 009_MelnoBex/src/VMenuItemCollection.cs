/*
 * Owner-draws the items of a WinForms Menu and stands in for its item list. Add(VMenuItem), which
 * the other Add overloads and AddRange go through, puts the item in the owning menu's MenuItems,
 * hooks MeasureItem and DrawItem, and sets OwnerDraw. The indexer, Count, Remove and the other
 * hiding members also work on that same MenuItems list. On each measure, IUpdateIU copies the
 * theme colours into the fields that DrawItem then paints with. Text starting with "-" marks a
 * special item: exactly "-" is a separator line, and any other such text is parsed by
 * DrawSpecialItem, which both measures and paints it; all other items get an image or a
 * check/radio glyph, then their text and a right-hand text or shortcut.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

using utilitaires;
using LoadResources;

using Parametre;

namespace MelnoBex
{
    /// <summary>
    ///     Contient l'ensemble des MenuItem(s) affectés à un menu.
    /// </summary>
    public class VMenuItemCollection : Menu.MenuItemCollection
    {
        #region Painter
        /// <summary>
        /// Measures a special item and, when given DrawItemEventArgs, also paints it, returning the
        /// size. After the leading '-', each '^' mark adds 4 px of indent. The rest splits on '|'
        /// into lines, and each line splits on '¨' into segments that alternate between bold and
        /// regular fonts. Example: "-^Total¨12|`Net¨9" gives an indent of 4 and two lines: "Total"
        /// in the bold title font then "12" in regular, and "Net" in the smaller bold font (the '`'
        /// is dropped) then "9" in regular.
        /// </summary>
        private SizeF DrawSpecialItem(MenuItem sender, object param)
        {
            bool Render = false;
            SizeF Calcul = new SizeF(0, 0);
            RectangleF Rect = new RectangleF();
            StringFormat strf = new StringFormat();
            strf.Trimming = StringTrimming.EllipsisCharacter;
            strf.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap;
            strf.LineAlignment = StringAlignment.Center;

            // Special items draw their text in _ColorFond2 over a _ColorBar fill, unlike normal
            // items.
            Brush _BrushText = new SolidBrush(_ColorFond2);
            Graphics g;
            Font Used;
            Font FontReg = CurrentUser.Params.Theme.ParamsFontMenu;
            // FontBold is the menu font at 95 % size, used for title segments marked with '`';
            // FontBoldTitre is the menu font at full size.
            Font FontBold = new Font(FontReg.FontFamily, (float)FontReg.Size * 0.95f, FontStyle.Bold);
            Font FontBoldTitre = new Font(FontReg, FontStyle.Bold);

            // DrawItemEventArgs paints, MeasureItemEventArgs only measures, and any other argument
            // yields an empty size.
            if (param is DrawItemEventArgs)
            {
                DrawItemEventArgs e = (DrawItemEventArgs)param;
                g = e.Graphics;
                Render = true;
                // Painting fills the whole item bounds, then works inside a rectangle inset by 2
                // px on each side.
                Rect = (RectangleF)e.Bounds;
                g.FillRectangle(new SolidBrush(_ColorBar), Rect);
                Rect.X += 2;
                Rect.Y += 2;
                Rect.Width -= 4;
                Rect.Height -= 4;
            }
            else if (param is MeasureItemEventArgs)
            {
                MeasureItemEventArgs e = (MeasureItemEventArgs)param;
                g = e.Graphics;
            }
            else
                return Calcul;

            // Total height is 2 px of top padding, plus each line's height plus 2, plus 4 px at
            // the end.
            Calcul.Height += 2;

            int i = 0;
            // Callers pass only text starting with "-", so that first character is dropped unread.
            string using_self = sender.Text.Substring(1);
            while (using_self.Length > 0)
            {
                if (using_self[0] == '^')
                {
                    i += 4;
                }
                else
                {
                    break;
                }

                using_self = using_self.Substring(1);
            }

            foreach (string a in using_self.Split('|'))
            {
                // Each line's height comes from measuring the whole raw line in the bold title
                // font; its width is then rebuilt segment by segment.
                SizeF ssize = g.MeasureString(a, FontBoldTitre);
                ssize.Width = 0;

                bool any = true;
                foreach (string b in a.Split('¨'))
                {
                    string c = b;
                    // Segments at even positions (0, 2, ...) are titles and odd ones are values;
                    // the flag flips after every segment, empty or not.
                    if (any)
                    {
                        Used = FontBoldTitre;
                        if (c.Length > 0 && c[0] == '`')
                        {
                            c = c.Substring(1);
                            Used = FontBold;
                        }
                    }
                    else
                    {
                        Used = FontReg;
                    }

                    // Empty segments draw nothing and add no width, but they still take their turn
                    // in the alternation.
                    if (c != "")
                    {
                        if (Render)
                        {
                            // Each segment is drawn after the width already used, plus the indent
                            // once more. Example with indent 4 and a first segment 30 px wide: it
                            // is drawn at x 4, the width becomes 34, and the next segment starts
                            // at x 38.
                            g.DrawString(c, Used, _BrushText, new RectangleF(Rect.Left + ssize.Width + i, Rect.Top + Calcul.Height, Rect.Width - ssize.Width - i, ssize.Height), strf);
                        }

                        ssize.Width += Drawsplus.MeasureDisplayStringWidth(g, c, Used) + i;
                    }

                    any = !any;
                }

                // The widest line sets the item width.
                if (ssize.Width > Calcul.Width)
                    Calcul.Width = ssize.Width;

                Calcul.Height += ssize.Height + 2;
            }

            Calcul.Height += 4;

            return Calcul;
        }

        /// <summary>
        /// Paints one item in layers: menu background, the 22 px icon bar, the selection frame, and
        /// then either the separator or special-item path, or the image or check glyph followed by
        /// the text.
        /// </summary>
        private void menuItem1_DrawItem(object sender, DrawItemEventArgs e)
        {
            #region Style XP

            // The eight renderers are static, built the first time a themed paint happens, and
            // then shared by every collection.
            if (ThemeRoutines.IsThemeActive() == 1)
            {
                if (_RendererRCheckedNormal == null)
                    _RendererRCheckedNormal = new VisualStyleRenderer(VisualStyleElement.Button.RadioButton.CheckedNormal);

                if (_RendererRUncheckedNormal == null)
                    _RendererRUncheckedNormal = new VisualStyleRenderer(VisualStyleElement.Button.RadioButton.UncheckedNormal);

                if (_RendererRCheckedDisabled == null)
                    _RendererRCheckedDisabled = new VisualStyleRenderer(VisualStyleElement.Button.RadioButton.CheckedDisabled);

                if (_RendererRUncheckedDisabled == null)
                    _RendererRUncheckedDisabled = new VisualStyleRenderer(VisualStyleElement.Button.RadioButton.UncheckedDisabled);

                if (_RendererCheckedNormal == null)
                    _RendererCheckedNormal = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.CheckedNormal);

                if (_RendererUncheckedNormal == null)
                    _RendererUncheckedNormal = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.UncheckedNormal);

                if (_RendererCheckedDisabled == null)
                    _RendererCheckedDisabled = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.CheckedDisabled);

                if (_RendererUncheckedDisabled == null)
                    _RendererUncheckedDisabled = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.UncheckedDisabled);
            }

            #endregion

            #region Initialisation
            bool normal = true;
            // An item counts as special when its text starts with "-"; only normal items get the
            // selection frame, image and text below.
            if (((MenuItem)sender).Text.Length > 0 && ((MenuItem)sender).Text.Substring(0, 1) == "-")
                normal = false;

            SolidBrush _BrushFond;
            SolidBrush _BrushTextMenu = new SolidBrush(_ColorText);
            e.DrawBackground();

            _BrushFond = new SolidBrush(_ColorFond);
            e.Graphics.FillRectangle(_BrushFond, e.Bounds);

            SolidBrush BrushIconBar;
            // _PetiteBar comes from the theme through IUpdateIU. The bar is 22 px wide, and normal
            // text starts at 25 px to clear it.
            if (_PetiteBar)
            {
                BrushIconBar = new SolidBrush(_ColorBar);
                e.Graphics.FillRectangle(BrushIconBar, e.Bounds.Left, e.Bounds.Top, 22, e.Bounds.Height);
            }

            #endregion

            #region ColorCalcul
            //On calcul les couleurs des cotés de l'item sélectionné
            System.Drawing.Color CouleurBord, CouleurFond;
            // Only a selected normal item gets the highlight; Drawsplus derives the edge and fill
            // colours from _ColorSelect.
            if ((e.State & DrawItemState.Selected) != 0 & normal)
            {
                Drawsplus.ColorCalcul(_ColorSelect, out CouleurBord, out CouleurFond, false);
                Drawsplus.DrawMenu(e.Graphics, _ColorSelect, CouleurBord, CouleurFond, e.Bounds);
            }

            #endregion

            #region Item Normaux
            if (normal)
            {
                // An image from the context menu's IconMenu is used when IndexIcon is at least 0
                // and within its Images count. An index that is out of range leaves Image as it
                // was and skips the icon-pack lookup.
                if (((VMenuItem)sender).GetContextMenu().IconMenu != null && ((VMenuItem)sender).IndexIcon >= 0)
                {
                    if (((VMenuItem)sender).IndexIcon < ((VMenuItem)sender).GetContextMenu().IconMenu.Images.Count)
                    {
                        ((VMenuItem)sender).Image = (Bitmap)((VMenuItem)sender).GetContextMenu().IconMenu.Images[((VMenuItem)sender).IndexIcon];
                    }
                }
                else
                {
                    if (((VMenuItem)sender).Image != null)
                    {
                        ((VMenuItem)sender).Image = (Bitmap)((VMenuItem)sender).Image;
                    }
                    else if (((VMenuItem)sender).ImageFromIconPack != null)
                    {
                        // Blank icon-pack names are skipped.
                        if (((VMenuItem)sender).ImageFromIconPack.Trim() != "")
                        {
                            ((VMenuItem)sender).Image = (Bitmap)LoadPack.Images(((VMenuItem)sender).ImageFromIconPack);
                            // A name that loads no image is cleared to "", so later paints skip
                            // the lookup instead of trying it again.
                            if (((VMenuItem)sender).Image == null)
                            {
                                ((VMenuItem)sender).ImageFromIconPack = "";
                            }
                        }
                    }
                }
                // The text area starts 25 px from the left, past the icon bar, and begins 2 px
                // below the item's top.
                RectangleF RCorpText = new RectangleF(e.Bounds.Left + 25, e.Bounds.Top + 2, e.Bounds.Width - 1 - 25, e.Bounds.Height - 2);
                StringFormat FormatDroite = new StringFormat();
                FormatDroite.Trimming = StringTrimming.EllipsisCharacter;
                FormatDroite.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap;
                FormatDroite.LineAlignment = StringAlignment.Center;
                // With HotkeyPrefix.Show, an '&' in the text underlines the next character instead
                // of being printed.
                FormatDroite.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;

                #region ImageOuCocher
                if (((VMenuItem)sender).Image != null)
                {
                    //Il y a une image, donc son affichage
                    Image i = ((VMenuItem)sender).Image;
                    Rectangle r = new Rectangle();
                    Rectangle r1 = new Rectangle();
                    ImageAttributes _ImgAttr = new ImageAttributes();
                    Point[] destRect = new Point[3];

                    // Unselected or disabled items get one plain draw; selected, enabled items get
                    // the two-pass draw below.
                    if ((e.State & DrawItemState.Selected) == 0 || !((MenuItem)sender).Enabled)
                    {
                        #region simple
                        r.X = e.Bounds.Left + 3;
                        r.Y = e.Bounds.Top + 3;
                        // The image box is a square as tall as the item minus 3 px on each side.
                        r.Width = e.Bounds.Height - 6;
                        r.Height = e.Bounds.Height - 6;
                        // The source rectangle is a square of the same side, centred in the image,
                        // so the image is cropped rather than scaled. Example: a 32x32 image in a
                        // 22 px item gives a 16 px box and a source rectangle of (8, 8, 16, 16).
                        r1 = new Rectangle((i.Width - r.Height) / 2, (i.Height - r.Height) / 2, r.Height, r.Height);
                        // The three points are the upper-left, upper-right and lower-left corners
                        // of the destination, as DrawImage with a point array expects.
                        destRect[0].X = r.X;
                        destRect[0].Y = r.Y;
                        destRect[1].X = r.X + r.Width;
                        destRect[1].Y = r.Y;
                        destRect[2].X = r.X;
                        destRect[2].Y = r.Y + r.Height;
                        if (!((MenuItem)sender).Enabled)
                        {
                            // Disabled items are drawn through attributes that
                            // Drawsplus.CalculDisable prepares from GrayText.
                            Drawsplus.CalculDisable(ref _ImgAttr, SystemColors.GrayText);
                        }
                        e.Graphics.DrawImage(i, destRect, r1, GraphicsUnit.Pixel, _ImgAttr);
                        #endregion
                    }
                    else
                    {
                        #region dégrader
                        r.X = e.Bounds.Left + 3;
                        r.Y = e.Bounds.Top + 3;
                        r.Width = e.Bounds.Height - 6;
                        r.Height = e.Bounds.Height - 6;
                        r1 = new Rectangle((i.Width - r.Height) / 2, (i.Height - r.Height) / 2, r.Height, r.Height);
                        // The first pass goes through attributes that CalculDisable prepares from
                        // black.
                        Drawsplus.CalculDisable(ref _ImgAttr, Color.Black);
                        destRect[0].X = r.X;
                        destRect[0].Y = r.Y;
                        destRect[1].X = r.X + r.Width;
                        destRect[1].Y = r.Y;
                        destRect[2].X = r.X;
                        destRect[2].Y = r.Y + r.Height;
                        e.Graphics.DrawImage(i, destRect, r1, GraphicsUnit.Pixel, _ImgAttr);
                        // Once ClearColorMatrix removes the colour matrix, the second pass draws
                        // at 2 px instead of 3, so it lands one pixel up and left of the first, on
                        // top of it.
                        _ImgAttr.ClearColorMatrix();
                        r.X = e.Bounds.Left + 2;
                        r.Y = e.Bounds.Top + 2;
                        r1 = new Rectangle((i.Width - r.Height) / 2, (i.Height - r.Height) / 2, r.Height, r.Height);
                        destRect[0].X = r.X;
                        destRect[0].Y = r.Y;
                        destRect[1].X = r.X + r.Width;
                        destRect[1].Y = r.Y;
                        destRect[2].X = r.X;
                        destRect[2].Y = r.Y + r.Height;
                        e.Graphics.DrawImage(i, destRect, r1, GraphicsUnit.Pixel, _ImgAttr);
                        #endregion
                    }
                }
                else
                {//Pas d'image à afficher
                    // With no image, a check or radio glyph is drawn only when ActiveChecked is
                    // set; otherwise the bar stays empty.
                    if (((VMenuItem)sender).ActiveChecked)
                    {
                        Rectangle r = new Rectangle();
                        r.X = e.Bounds.Left + 1;
                        r.Y = e.Bounds.Top + 3;
                        r.Width = e.Bounds.Height - 6;
                        r.Height = e.Bounds.Height - 6;

                        // With visual styles on, one of the eight cached renderers is chosen by
                        // RadioCheck, Enabled and Checked; otherwise ControlPaint draws a flat
                        // glyph.
                        if (ThemeRoutines.IsThemeActive() == 1)
                        {
                            VisualStyleRenderer Choix = null;
                            if (((MenuItem)sender).RadioCheck)
                            {
                                if (((MenuItem)sender).Enabled)
                                {
                                    try
                                    {
                                        if (((MenuItem)sender).Checked)
                                        {
                                            Choix = _RendererRCheckedNormal;
                                        }
                                        else
                                        {
                                            Choix = _RendererRUncheckedNormal;
                                        }
                                    }
                                    catch { }
                                }
                                else
                                {
                                    try
                                    {
                                        if (((MenuItem)sender).Checked)
                                        {
                                            Choix = _RendererRCheckedDisabled;
                                        }
                                        else
                                        {
                                            Choix = _RendererRUncheckedDisabled;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                if (((MenuItem)sender).Enabled)
                                {
                                    try
                                    {
                                        if (((MenuItem)sender).Checked)
                                        {
                                            Choix = _RendererCheckedNormal;
                                        }
                                        else
                                        {
                                            Choix = _RendererUncheckedNormal;
                                        }
                                    }
                                    catch { }
                                }
                                else
                                {
                                    try
                                    {
                                        if (((MenuItem)sender).Checked)
                                        {
                                            Choix = _RendererCheckedDisabled;
                                        }
                                        else
                                        {
                                            Choix = _RendererUncheckedDisabled;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            if (Choix != null)
                                Choix.DrawBackground((IDeviceContext)e.Graphics, r);
                        }
                        else
                        {
                            // Inactive greys out the flat glyph for disabled items.
                            ButtonState UneEtat;
                            if (((MenuItem)sender).Enabled)
                                UneEtat = ButtonState.Normal;
                            else
                                UneEtat = ButtonState.Inactive;
                            if (((MenuItem)sender).Checked)
                            {
                                if (!((MenuItem)sender).RadioCheck)
                                    ControlPaint.DrawCheckBox(e.Graphics, r, ButtonState.Checked | ButtonState.Flat | UneEtat);
                                else
                                    ControlPaint.DrawRadioButton(e.Graphics, r, ButtonState.Checked | ButtonState.Flat | UneEtat);
                            }
                            else
                            {
                                if (!((MenuItem)sender).RadioCheck)
                                    ControlPaint.DrawCheckBox(e.Graphics, r, ButtonState.Flat | UneEtat);
                                else
                                    ControlPaint.DrawRadioButton(e.Graphics, r, ButtonState.Flat | UneEtat);
                            }
                        }
                    }
                }
                #endregion ImageOuCocher

                #region Texte
                //Il y a du texte à afficher, donc son affichage

                if (((MenuItem)sender).Enabled)
                {
                    // The item text is drawn left-aligned first; FormatDroite is then switched to
                    // far alignment so the right-hand text lands in the same rectangle.
                    e.Graphics.DrawString(((MenuItem)sender).Text, CurrentUser.Params.Theme.ParamsFontMenu, _BrushTextMenu, RCorpText, FormatDroite);
                    // RightText takes precedence. The shortcut is shown only when there is no
                    // RightText, ShowShortcut is set and a shortcut is assigned.
                    if (((VMenuItem)sender).RightText != string.Empty)
                    {
                        FormatDroite.Alignment = StringAlignment.Far;
                        e.Graphics.DrawString(((VMenuItem)sender).RightText, CurrentUser.Params.Theme.ParamsFontMenu, _BrushTextMenu, RCorpText, FormatDroite);
                    }
                    else
                        if (((MenuItem)sender).ShowShortcut && (Shortcut)((MenuItem)sender).Shortcut > (Shortcut)Shortcut.None)
                        {
                            FormatDroite.Alignment = StringAlignment.Far;
                            // Shortcut.ToString() gives the enum member name, such as CtrlS.
                            e.Graphics.DrawString(((MenuItem)sender).Shortcut.ToString(), CurrentUser.Params.Theme.ParamsFontMenu, _BrushTextMenu, RCorpText, FormatDroite);
                        }
                }
                else
                {
                    // Disabled items use ControlPaint.DrawStringDisabled in GrayText; here the
                    // right-hand text and the shortcut use e.Font rather than the theme's menu
                    // font.
                    ControlPaint.DrawStringDisabled(e.Graphics, ((MenuItem)sender).Text, CurrentUser.Params.Theme.ParamsFontMenu, SystemColors.GrayText, RCorpText, FormatDroite);
                    if (((VMenuItem)sender).RightText != string.Empty)
                    {
                        FormatDroite.Alignment = StringAlignment.Far;
                        ControlPaint.DrawStringDisabled(e.Graphics, ((VMenuItem)sender).RightText, e.Font, SystemColors.GrayText, RCorpText, FormatDroite);
                    }
                    else
                        if (((MenuItem)sender).ShowShortcut && (Shortcut)((MenuItem)sender).Shortcut > (Shortcut)Shortcut.None)
                        {
                            FormatDroite.Alignment = StringAlignment.Far;
                            ControlPaint.DrawStringDisabled(e.Graphics, ((MenuItem)sender).Shortcut.ToString(), e.Font, SystemColors.GrayText, RCorpText, FormatDroite);
                        }
                }
                #endregion
            }
            #endregion Item Normaux

            #region Cas special
            else
            {
                // Exactly "-" is a separator. Any longer text starting with "-" goes to
                // DrawSpecialItem, and the size it returns is ignored here.
                if (((MenuItem)sender).Text == "-")
                {
                    //c'est une barre de séparation:
                    LinearGradientBrush g = new LinearGradientBrush(e.Bounds, _ColorBar, _ColorFond, LinearGradientMode.Horizontal);
                    // A 2 px line, 3 px above the item's bottom, running from 25 px in to the
                    // right edge, and shading horizontally from _ColorBar to _ColorFond across the
                    // item bounds.
                    Pen p = new Pen(g, 2);
                    e.Graphics.DrawLine(p, e.Bounds.Left + 25, e.Bounds.Bottom - 3, e.Bounds.Right, e.Bounds.Bottom - 3);
                }
                else
                    DrawSpecialItem(((MenuItem)sender), e);
            }
            #endregion
        }

        private void menuItem1_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // Theme colours are refreshed here, before sizing, so the fields DrawItem reads follow
            // the current theme.
            IUpdateIU();

            VMenuItem miTmp = (VMenuItem)sender;
            System.Drawing.Font _Font = CurrentUser.Params.Theme.ParamsFontMenu;

            if (miTmp.Text != "-")
            {
                bool normal = true;
                if (miTmp.Text.Length > 0 && miTmp.Text.Substring(0, 1) == "-")
                    normal = false;

                SizeF TailleUtil;
                if (normal)
                {
                    // Two spaces separate the text from the right-hand text or shortcut in the
                    // measured width, with the same precedence as in DrawItem.
                    if (miTmp.RightText != string.Empty)
                        TailleUtil = e.Graphics.MeasureString(miTmp.Text + "  " + miTmp.RightText, _Font);
                    else
                        if (miTmp.ShowShortcut && (Shortcut)miTmp.Shortcut > (Shortcut)Shortcut.None)
                            TailleUtil = e.Graphics.MeasureString(miTmp.Text + "  " + miTmp.Shortcut.ToString(), _Font);
                        else
                            TailleUtil = e.Graphics.MeasureString(miTmp.Text, _Font);

                    // Padding is 8 px of height and 15 px of width. Example: a measured 60 x 15
                    // string gives an item 75 wide and 23 high.
                    e.ItemHeight = (int)TailleUtil.Height + 8;
                    e.ItemWidth = (int)TailleUtil.Width + 15;
                }
                else
                {
                    // Special items take their size straight from DrawSpecialItem in measure mode.
                    TailleUtil = DrawSpecialItem(miTmp, e);
                    e.ItemHeight = (int)TailleUtil.Height;
                    e.ItemWidth = (int)TailleUtil.Width;
                }
            }
            else
            {
                //Item de séparation
                e.ItemHeight = 6;
                // Separators are 6 px high; a width of 0 leaves the menu's width to the other
                // items.
                e.ItemWidth = 0;
            }
        }
        #endregion

        #region Local member
        /// <summary>
        /// These hold SystemColors defaults until IUpdateIU first copies the theme; in design mode
        /// the defaults are kept.
        /// </summary>
        private Color _ColorBar = SystemColors.Highlight;
        private Color _ColorText = SystemColors.MenuText;
        private Color _ColorSelect = SystemColors.Highlight;
        private Color _ColorFond1 = SystemColors.Control;
        private Color _ColorFond2 = SystemColors.ControlLightLight;
        private Color _ColorFond = SystemColors.Menu;
        private bool _PetiteBar = true;

        /// <summary>
        /// Static, so one set of renderers serves every collection; menuItem1_DrawItem fills them
        /// lazily when visual styles are active.
        /// </summary>
        internal static VisualStyleRenderer _RendererRCheckedNormal = null;
        internal static VisualStyleRenderer _RendererRUncheckedNormal = null;
        internal static VisualStyleRenderer _RendererRCheckedDisabled = null;
        internal static VisualStyleRenderer _RendererRUncheckedDisabled = null;
        internal static VisualStyleRenderer _RendererCheckedNormal = null;
        internal static VisualStyleRenderer _RendererUncheckedNormal = null;
        internal static VisualStyleRenderer _RendererCheckedDisabled = null;
        internal static VisualStyleRenderer _RendererUncheckedDisabled = null;

        /// <summary>
        /// The owning menu; every member declared here adds, reads and removes through its
        /// MenuItems rather than through the base collection.
        /// </summary>
        Menu menu = null;
        #endregion

        System.ComponentModel.Container components = null;

        public VMenuItemCollection(Menu pmenu) : base(pmenu) 
        { 
            menu = pmenu;
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        ///     Obtient le <see cref="VMainMenu"/> qui contient ce menu. Si ce menu n'est pas un MainMenu, ce getter retourne null.
        /// </summary>
        /// <returns><see cref="VMainMenu"/></returns>
        public virtual VMainMenu GetMainMenu()
        {
            return menu as VMainMenu;
        }
        /// <summary>
        /// Every overload ends here: this one wires the painter and sets OwnerDraw.
        /// </summary>
        public virtual int Add(VMenuItem menuItem)
        {
            // The item goes into the owning menu's collection, and the returned index is its
            // position there.
            int i = menu.MenuItems.Add(menuItem);
            menuItem.DrawItem += new DrawItemEventHandler(menuItem1_DrawItem);
            menuItem.MeasureItem += new MeasureItemEventHandler(menuItem1_MeasureItem);
            // OwnerDraw makes the menu raise MeasureItem and DrawItem, which reach the two
            // handlers hooked just above.
            menuItem.OwnerDraw = true;
            return i;
        }

        /// <summary>
        ///     Ajoute un élément menu réduit (<see cref="VMenuItem"/>) à l'emplacement spécifié dans le menu. 
        /// </summary>
        /// <param name="index">
        ///     L'emplacement auquel ajouter l'élément.
        /// </param>
        /// <param name="item">
        ///     L'élément <see cref="VMenuItem"/> à ajouter au menu.
        /// </param>
        /// <returns>
        ///     La position à laquelle l'élément a été ajouté.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="ArgumentNullException"/>
        public virtual int Add(int index, VMenuItem item)
        {
            // The item is appended and then moved by setting Index, so the return value is the
            // appended position, not index. Example: with three items, Add(0, m) returns 3 while m
            // ends up first.
            int i = this.Add(item);
            item.Index = index;
            return i;
        }

        /// <summary>
        ///     Ajoute un élément menu réduit (<see cref="VMenuItem"/>) au menu contenant le texte spécifié.
        /// </summary>
        /// <param name="caption">
        ///     Le <see cref="String"/> à afficher pour cet élément du menu.
        /// </param>
        /// <returns>
        ///     Nouveau <see cref="VMenuItem"/> créé.
        /// </returns>
        public virtual VMenuItem Add(string caption)
        {
            VMenuItem m = new VMenuItem(caption); Add(m); return m;
        }

        /// <summary>
        ///     Ajoute un élément menu réduit (<see cref="VMenuItem"/>) au menu contenant le texte spécifié, la <see cref="EventHandler"/> spécifiée et le gestionnaire d'événements.
        /// </summary>
        /// <param name="caption">
        ///     Le <see cref="String"/> à afficher pour cet élément du menu.
        /// </param>
        /// <param name="onClick">
        ///     Le <see cref="EventHandler"/> qui affecte l'événement Click à l'élément du menu.
        /// </param>
        /// <returns>
        ///     Nouveau <see cref="VMenuItem"/> créé.
        /// </returns>
        public virtual VMenuItem Add(string caption, EventHandler onClick)
        {
            VMenuItem m = new VMenuItem(caption, onClick); Add(m); return m;
        }

        public virtual VMenuItem Add(string caption, VMenuItem[] Item)
        {
            // The sub-items are handed to the VMenuItem constructor, not passed through this
            // collection's Add.
            VMenuItem m = new VMenuItem(caption, Item); Add(m); return m;
        }

        /// <summary>
        /// These members use new rather than override, so code holding a plain
        /// Menu.MenuItemCollection reference calls the base members instead.
        /// </summary>
        public new VMenuItem this[int index]
        {
            get
            {
                // Items that are not VMenuItem come back as null. Under Mono this collection keeps
                // its own (empty) list: reads go to the menu's own items, as Add does.
                return menu.MenuItems[index] as VMenuItem;
            }
        }

        public new int Count { get { return menu.MenuItems.Count; } }
        public new void Remove(MenuItem item) { menu.MenuItems.Remove(item); }
        public new void RemoveAt(int index) { menu.MenuItems.RemoveAt(index); }
        public new void Clear() { menu.MenuItems.Clear(); }
        public new bool Contains(MenuItem value) { return menu.MenuItems.Contains(value); }
        public new System.Collections.IEnumerator GetEnumerator() { return menu.MenuItems.GetEnumerator(); }

        public virtual void AddRange(VMenuItem[] menuItem)
        {
            // Each item goes through Add, so each gets the painter and OwnerDraw; a null array
            // throws in the foreach.
            foreach (VMenuItem m in menuItem)
            {
                this.Add(m);
            }
        }

        public virtual int IndexOf(VMenuItem value)
        {
            // Returns -1 when the item is not in the menu.
            return menu.MenuItems.IndexOf(value);
        }

        void IUpdateIU()
        {
            // In design mode the SystemColors defaults stay in place.
            if (Params.DesignMode) return;
            // Every colour and the bar flag are reread from the current user's theme on each call.
            _ColorText = CurrentUser.Params.Theme.ParamsCouleurTextMenu;
            _ColorSelect = CurrentUser.Params.Theme.ParamsCouleurSelecteMenu;
            _ColorFond = CurrentUser.Params.Theme.ParamsCouleurFondMenu;
            _ColorFond1 = CurrentUser.Params.Theme.ParamsCouleurfond1;
            _ColorFond2 = CurrentUser.Params.Theme.ParamsCouleurfond2;
            _ColorBar = CurrentUser.Params.Theme.ParamsCouleurBarMenu;
            _PetiteBar = CurrentUser.Params.Theme.ParamsBar;
        }
    }
}
