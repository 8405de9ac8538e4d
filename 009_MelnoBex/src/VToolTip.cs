using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using LoadResources;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms.VisualStyles;
using utilitaires;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du ToolTip
    /// </summary>
    [ProvideProperty("ToolTip", typeof(System.Windows.Forms.Control))]
    [DefaultProperty("ToolTip")]
    public class VTooltip : Component, IExtenderProvider
    {
        /// <summary>
        /// Titre du tooltip
        /// </summary>
        public string ToolTipTitle
        {
            get {return _RealToolTip.ToolTipTitle;}
            set {_RealToolTip.ToolTipTitle=value;}
        }

        /// <summary>
        /// Dire combien de temps le mesage est affiché
        /// </summary>
        public int AutoPopDelay
        {
            get {return _RealToolTip.AutoPopDelay;}
            set {_RealToolTip.AutoPopDelay=value;}
        }

        /// <summary>
        /// Utilisé une animation lors de l'apparition du tooltip
        /// </summary>
        public bool UseAnimation
        {
            get {return _RealToolTip.UseAnimation;}
            set {_RealToolTip.UseAnimation=value;}
        }

        /// <summary>
        /// Le tootip système réellement utilisé
        /// </summary>
        protected System.Windows.Forms.ToolTip _RealToolTip = new System.Windows.Forms.ToolTip();

        /// <summary>
        /// Texte en gras
        /// </summary>
        public static string Gras=  "?Gras?";

        /// <summary>
        /// Texte en looique
        /// </summary>
        public static string Italique=  "?Italique?";
        
        /// <summary>
        /// Couleur bleu
        /// </summary>
        public static string CoulorBlue=  "?ColorBlue?";
        
        /// <summary>
        /// Couleur rouge
        /// </summary>
        public static string CoulorRed=  "?ColorRed?";
        
        private System.Drawing.Point _Taille= new System.Drawing.Point();

        private static VisualStyleRenderer _RendererNormal;

        private string _TextFinal="";
        
        private List<PIcone> _Listicone = new List<PIcone>();
        
        /// <summary>
        /// This colour matrix halves alpha (1 - 0.5 = 0.5) but is never applied to the drawn icons.
        /// </summary>
        private float[][] _MatrixItems =
            {
                new float[] {1,  0,  0,  0,  0},
                new float[] {0,  1,  0,  0,  0},
                new float[] {0,  0,  1,  0,  0},
                new float[] {0,  0,  0,  (float)(1 - 0.5),  0},
                new float[] {0,  0,  0,  0,  1}
            };

        /// <summary>
        /// The 400-pixel width is the wrap width for every measured line; the large height leaves
        /// vertical size unlimited.
        /// </summary>
        private System.Drawing.Rectangle _RefR= new System.Drawing.Rectangle(0,0,400,10000);

        public event PopupEventHandler EvPopup=null;

        System.Drawing.StringFormat _StrFormat = new StringFormat();

        private static bool _VisualStyleNotSupported = false;

        /// <summary>
        /// Text passed to Show while that call runs (the popup is raised within it), else null.
        /// </summary>
        private string _TextShow = null;

        /// <summary>
        /// Constrcteur
        /// </summary>
        public VTooltip()
        {
            _RealToolTip.Draw+=new DrawToolTipEventHandler(this.RealToolTip_Draw);
            _RealToolTip.Popup+=new PopupEventHandler(this.RealToolTip_Popup);
            // Owner drawing is enabled only when a visual theme is active; otherwise the system
            // tooltip draws the raw text, markers included.
            if(ThemeRoutines.IsThemeActive() == 1)
                  _RealToolTip.OwnerDraw = true;
            
            _StrFormat.Alignment=StringAlignment.Near;
            _StrFormat.LineAlignment=StringAlignment.Near;
            _StrFormat.Trimming= StringTrimming.Word;
        }

        /// <summary>
        /// Each line is measured without its markers and in its own style; the width is the widest
        /// line plus 1 and the height is the sum of line heights.
        /// </summary>
        SizeF EstimateWidth(Graphics g,string txt)
        {
            SizeF Taille = new SizeF();
            string[] Tb =  txt.Split('\n');
            int delta=0;
            foreach(string l in Tb)
            {
                Font f;
                Brush b;
                string ll = StyleLigne(l,out f,out b);
    			Size sizeLine = g.MeasureString(ll,f,_RefR.Width,_StrFormat).ToSize();
				delta += sizeLine.Height;
                if (Taille.Width < sizeLine.Width + 1)
				{Taille.Width = sizeLine.Width + 1;}
				Taille.Height =delta;
            }
            return Taille;
        }

        /// <summary>
        /// événement lance lors du popup du tooltip
        /// </summary>
        /// <param name="sender">objet declenchant l'événement</param>
        /// <param name="e">données relatives a l'événement</param>
        private void RealToolTip_Popup(object sender, PopupEventArgs e)
        {
            if(EvPopup!=null)
                EvPopup(this,e);
            // A failed renderer creation is remembered in a static flag, so later tooltips fall
            // back to plain drawing without retrying.
            if (_RendererNormal == null)
            {
                try
                {
                    if (!_VisualStyleNotSupported)
                        _RendererNormal = new VisualStyleRenderer(VisualStyleElement.ToolTip.Standard.Normal);
                }
                catch
                {
                    _VisualStyleNotSupported = true;
                }
            }
            using (Graphics g = e.AssociatedControl.CreateGraphics())
            {
                // Text given to Show is what is shown; otherwise the control's registered text.
                string Text = _TextShow ?? _RealToolTip.GetToolTip(e.AssociatedControl);

                // The title becomes a bold first line of the text rather than using the native
                // title area.
                if (_RealToolTip.ToolTipTitle.Length > 0)
                    Text = VTooltip.Gras+_RealToolTip.ToolTipTitle+"\n"+Text;
                // A literal backslash-n in the text is treated as a line break.
                Text = Text.Replace("\\n", "\n");

                int index = Text.IndexOf("?IMG<");
                int y=0;
                int x=0;
                _Listicone.Clear();
                if (index >= 0)
                {
                    SizeF Js = EstimateWidth(g," ");
                    // Each icon takes enough spaces to cover 16 pixels; with a 4-pixel space that
                    // is 16/4 + 1 = 5 spaces.
                    int largeur = Convert.ToInt32(Math.Truncate((16 / Js.Width) + 1));
                    string Newtext = "";
                    int reprise = 0;
                    // The loop stops five characters early so the five-character Substring never
                    // runs past the end; that tail is appended after the loop.
                    for (int i = 0; i < Math.Max(Text.Length - 5,0); i++)
                    {
                        char c = Text[i];
                        if (Text.Substring(i, 5) == "?IMG<")
                        {
                            index = Text.IndexOf('>', i + 5);
                            // An image tag without a closing '>' ends the scan, and the text from
                            // there up to the last five characters is dropped.
                            if (index < 0)
                                break;
                            PIcone ic = new PIcone();
                            ic.Image = LoadPack.Images(Text.Substring(i+5, index-i-5));
                            ic.Rectangle = new Rectangle(x + 4, y * (int)Js.Height + 2, (int)(Js.Width * largeur), (int)Js.Height);
                            x += ic.Rectangle.Width;
                            Newtext += "".PadLeft(largeur);
                            // Together with the loop increment this moves i to the character
                            // just after the '>'.
                            i = index;
                            reprise = index + 1;
                            _Listicone.Add(ic);
                        }
                        else if (c == '\n')
                        {
                            y++;
                            Newtext += c.ToString();
                            x = 0;
                        }
                        else
                        {
                            // The x position sums each character's measured width, which includes
                            // the +1 added by EstimateWidth, so an icon can drift right of its
                            // placeholder spaces.
                            x += (int)EstimateWidth(g, c.ToString()).Width;
                            Newtext += c.ToString();
                        }
                    }
                    if (Text.Length - 5 > 0)
                        Newtext += Text.Substring(Math.Max(Text.Length - 5, reprise));
                    Text = Newtext;
                }
                _TextFinal = Text;
                Size Taille = EstimateWidth(g,Text).ToSize();
				// Both branches give the same size: 10 pixels wider and 4 taller than the text,
				// matching the 5,2 text origin set below.
				if(_VisualStyleNotSupported)
					e.ToolTipSize = new Size(Taille.Width+10,Taille.Height+4);
				else
	                e.ToolTipSize = new Size(Taille.Width+10,Taille.Height+4);
                _Taille = new System.Drawing.Point(5,2);
            }
        }

        /// <summary>
        /// Evenement lance lors de la 1er creation du tooltip
        /// </summary>
        /// <param name="sender">Objet declenchant l'evenement</param>
        /// <param name="e">Données relatives a l'evenement</param>
        private void RealToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
			try
			{
	            try
	            {
	                // Any failure while drawing the themed background switches to the plain
	                // background and border for this and all later tooltips.
	                if (!_VisualStyleNotSupported)
					{
	                    if (_RendererNormal == null)
	                    {
	                        _RendererNormal = new VisualStyleRenderer(VisualStyleElement.ToolTip.Standard.Normal);
	                    }
	                    _RendererNormal.DrawBackground(e.Graphics, e.Bounds);
					}
	            }
	            catch
	            {
	                _VisualStyleNotSupported = true;
	            }
	            if (_VisualStyleNotSupported)
	            {
	                e.DrawBackground();
	                e.DrawBorder();
	            }

	            int Y = e.Bounds.Top + _Taille.Y;
	            string[] Txts = _TextFinal.Split('\n');
	            foreach (string s in Txts)
	            {
	                Font f;
	                Brush b;
	                string t = StyleLigne(s, out f, out b);
	                // Height is measured on the raw line, while the styled text is what is drawn.
	                Size size = EstimateWidth(e.Graphics,s).ToSize();
	                Rectangle R = new System.Drawing.Rectangle(e.Bounds.Left + _Taille.X, Y, size.Width, size.Height);
	                e.Graphics.DrawString(t, f, b, R, _StrFormat);
	                Y += size.Height;
	            }
	            foreach (PIcone i in _Listicone)
	            {
	                Rectangle rectsource = new Rectangle();
	                Rectangle rectDesti = new Rectangle();
	                var atts = new ImageAttributes();
	                var points = new Point[3];
	                Rectangle R = i.Rectangle;

	                // The icon is drawn as a square with the text line's height, centred
	                // horizontally in its placeholder.
	                rectDesti = new Rectangle(R.Left + 0 + ((R.Width - R.Height) / 2), R.Top + 0, R.Height - 0, R.Height - 0);
	                // The source is a square the size of the line height taken from the image
	                // centre, so larger images are cropped, not scaled.
	                rectsource = new Rectangle((i.Image.Width - (R.Height - 0)) / 2, ((i.Image.Height) - (R.Height - 0)) / 2, R.Height - 0, R.Height - 0);

	                if (i.Image.Width - (R.Height - 0) < 0)
	                {
	                    rectsource = new Rectangle((i.Image.Width - (R.Height - 0)) / 2, (i.Image.Height - (R.Height - 0)) / 2, R.Height - 0, R.Height - 0);
	                }

	                points[0].X = rectDesti.X;
	                points[0].Y = rectDesti.Y;
	                points[1].X = rectDesti.X + rectDesti.Width;
	                points[1].Y = rectDesti.Y;
	                points[2].X = rectDesti.X;
	                points[2].Y = rectDesti.Y + rectDesti.Height;
	                e.Graphics.DrawImage(i.Image, points, rectsource, GraphicsUnit.Pixel, atts);
	            }
	        
			}
			catch
			{}
        }

        /// <summary>
        /// Style du texte
        /// </summary>
        /// <param name="Text"></param>
        /// <param name="font"></param>
        /// <param name="brush"></param>
        /// <returns></returns>
        private string StyleLigne(string Text, out Font font, out Brush brush)
        {
            string ligne = Text;
            font = Parametre.CurrentUser.Params.Theme.ParamsFontFenetre;
            brush = SystemBrushes.InfoText;
            int trouve;
            // At most five passes strip markers, so a line starting with more stacked markers
            // keeps the rest as visible text.
            for(int i=0;i<=4;i++)
            {
                trouve = 0;
                if (ligne.StartsWith(Gras, StringComparison.OrdinalIgnoreCase))
                {
                    ligne = ligne.Substring(Gras.Length);
                    font = new Font(font, FontStyle.Bold);
                    trouve++;
                }
                if (ligne.StartsWith(Italique, StringComparison.OrdinalIgnoreCase))
                {
                    ligne = ligne.Substring(Italique.Length);
                    font = new Font(font, FontStyle.Italic);
                    trouve++;
                }
                if (ligne.StartsWith(CoulorBlue, StringComparison.OrdinalIgnoreCase))
                {
                    brush = new SolidBrush(Color.Blue);
                    ligne = ligne.Substring(CoulorBlue.Length);
                    trouve++;
                }
                if (ligne.StartsWith(CoulorRed, StringComparison.OrdinalIgnoreCase))
                {
                    brush = new SolidBrush(Color.Red);
                    ligne = ligne.Substring(CoulorRed.Length);
                    trouve++;                    
                }
                if (trouve == 0)
                    break;
            }
            return ligne;
        }

        /// <summary>
        /// verifie si le tooltip peut etendre le controle
        /// </summary>
        /// <param name="target">controle cible</param>
        /// <returns>le controle peut etendre le Controle</returns>
        public bool CanExtend(object target)
        {
            // Any control can carry a tooltip except another VTooltip.
            if (target is Control && !(target is VTooltip))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return the Text Of Tootip
        /// </summary>
        /// <param name="control">the control linked to the tool Tip</param>
        /// <returns>The tooltip Text</returns>
        public string GetToolTip(Control control)
        {

            return _RealToolTip.GetToolTip(control);
        }

        /// <summary>
        /// Set the Text Of Tootip
        /// </summary>
        /// <param name="control">the control linked to the tool Tip</param>
        public void SetToolTip(Control control,string value)
        {
            string ChaineAEcrire = value;
            // A control that supplies its own tooltip text overrides the value passed in.
            if (control is Templates.IMelnoBexTooltipBindable)
                ChaineAEcrire = ((Templates.IMelnoBexTooltipBindable)control).GetToolTip();
            _RealToolTip.SetToolTip(control, ChaineAEcrire);
        }

        /// <summary>
        /// Set the Text Of Tootip
        /// </summary>
        /// <param name="control">the control linked to the tool Tip</param>
        public void SetToolTip(Control control, string value,bool Force)
        {
            string ChaineAEcrire = value;
            // Force keeps the passed value even for a control that supplies its own text.
            if (control is Templates.IMelnoBexTooltipBindable && !Force)
                ChaineAEcrire = ((Templates.IMelnoBexTooltipBindable)control).GetToolTip();
            _RealToolTip.SetToolTip(control, ChaineAEcrire);
        }

        /// <summary>
        /// Remove all tooltips
        /// </summary>
        public void RemoveAll()
        {
            _RealToolTip.RemoveAll();
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        public void Show(string Text, IWin32Window Window)
        {
            _TextShow = Text;
            _RealToolTip.Show(Text,Window);
            _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="Duration">Tootip live duration</param>
        public void Show(string Text, IWin32Window Window, int Duration)
        {
                _TextShow = Text;
                _RealToolTip.Show(Text,Window,Duration);
                _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="Duration">Tootip live duration</param>
        /// <param name="IsBalloon">the tooltip is Balloon</param>
        public void Show(string Text, IWin32Window Window, int Duration, bool IsBalloon)
        {
            // IsBalloon stays set on the shared tooltip and also applies to later Show calls.
            _RealToolTip.IsBalloon=IsBalloon;
            _TextShow = Text;
            _RealToolTip.Show(Text,Window,Duration);
            _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="Point">orgigine of tootip Point</param>
        public void Show(string Text, IWin32Window Window, System.Drawing.Point Point)
        {
            _TextShow = Text;
            _RealToolTip.Show(Text,Window,Point);
            _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="X">x coordinated to origin of Tootip</param>
        /// <param name="Y">y coordinated to origin of Tootip</param>
        public void Show(string Text, IWin32Window Window, int X, int Y)
        {
            _TextShow = Text;
            _RealToolTip.Show(Text,Window,X,Y);
            _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="Point">orgigine of tootip Point</param>
        /// <param name="Duration">Tootip live duration</param>
        public void Show(string Text, IWin32Window Window, System.Drawing.Point Point, int Duration)
        {
            _TextShow = Text;
            _RealToolTip.Show(Text,Window,Point,Duration);
            _TextShow = null;
        }

        /// <summary>
        /// Show custom tootip Text in window
        /// </summary>
        /// <param name="Text">Text to show</param>
        /// <param name="Window">window owning the Tooltip</param>
        /// <param name="X">x coordinated to origin of Tootip</param>
        /// <param name="Y">y coordinated to origin of Tootip</param>
        /// <param name="Duration">Tootip live duration</param>
        public void Show(string Text, IWin32Window Window, int X, int Y, int Duration)
        {
            _TextShow = Text;
            _RealToolTip.Show(Text,Window,X,Y,Duration);
            _TextShow = null;
        }

        /// <summary>
        /// hide this tooltip
        /// </summary>
        /// <param name="Window"></param>
        public void Hide(IWin32Window Window)
        {
            _RealToolTip.Hide(Window);
        }

        private class PIcone
        {
            public Rectangle Rectangle;
            public Image Image;
        }
    }
}
