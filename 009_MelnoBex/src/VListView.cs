/*
 * Replaces the native list view's drawing in Details view with its own owner drawing. It paints
 * alternating row colours, selection fill and outline, check boxes or state images, and optional
 * grid lines into an off-screen bitmap. Subitems are placed using a display-ordered column
 * snapshot that ListViewSettings rebuilds and compares on each paint, raising ColumnOderChange
 * when positions differ. WndProc takes over arrow and page keys, changes the selection itself and
 * paints at once, using testpaint to skip the WM_PAINT that follows. Column order, width and
 * optionally header icon are saved to and restored from a per-form current-user registry key.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using System.Resources;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Win32;
using utilitaires;
using Win32Types;

namespace MelnoBex
{
	/// <summary>
	/// Description résumée de MyListView.
	/// </summary>
	public class VListView : ListView
	{
		/// <summary>
		/// Native list-view message and column-mask values passed with Win32.LVCOLUMN through
		/// SendMessage to read or write a column's order, width, format and image.
		/// </summary>
		private const int LVM_GETCOLUMNW	= 0x105F;
		private const int LVM_SETCOLUMNW	= 0x1060;
		private const int LVCF_FMT			= 0x0001;
		private const int LVCF_WIDTH		= 0x0002;
		private const int LVCF_IMAGE		= 0x0010;

		/// <summary>
		/// Sent to the header control through HDM_SETIMAGELIST when assigned, if the header handle
		/// exists at that time.
		/// </summary>
		private ImageList headerImageList;
		/// <summary>
		/// When true, selected rows keep the focused selection colours even while focus is
		/// elsewhere, and stay visible even if HideSelection is set.
		/// </summary>
		private bool hyperSelection	= false;
		private bool sauveIcone		= false;

		/// <summary>
		/// Baseline column layout indexed by column Index; LoadPosCol only restores when the saved
		/// count equals its length, so SauvOriginalPosCol has to run before LoadPosCol.
		/// </summary>
		public PosCol[]		sauvPosCol = null;
		private RegistryKey PosColKey = null;

		/// <summary>
		/// Rebuilt by ListViewSettings and sorted by display Order, so entry j is the j-th column
		/// from the left and its Index is the underlying column; the painter walks it to position
		/// subitem text.
		/// </summary>
		[System.Xml.Serialization.XmlElement("ListViewColumns", typeof(ListViewColumn))]
		public ArrayList listViewCols = new ArrayList();

		/// <summary>
		/// With UneLigneSur2 on, even item indices use the ligne1 colours and odd ones ligne2.
		/// CSFond is the selection fill and CSContour its outline; while CSC2CSF is true CSFond is
		/// derived from CSContour through Drawsplus.HLSSelect.
		/// </summary>
		private Color	Backligne1	= Color.FromArgb(220, 232, 255);
		private Color	Foreligne1	= SystemColors.WindowText;
		private Color	Backligne2	= SystemColors.Window;
		private Color	Foreligne2	= SystemColors.WindowText;
		private bool	UneLigneSur2	= false;
		private Color	CSFond		= Color.LightSteelBlue;
		private Color	CSContour	= SystemColors.Highlight;
		private Color	CGrille     = Color.LightGray;
		private bool	CSC2CSF		= true;
		private bool	GrillH		= false;
		private bool	GrillV		= false;
		private Color	CDisable    = SystemColors.GrayText;

		/// <summary>
		/// decalge is the pixel count trimmed from the right of row fills, text boxes, grid lines
		/// and the selection outline. testpaint is set to 1 by the key handler after it has
		/// painted, and reset by WM_PAINT or WM_KEYUP.
		/// </summary>
		public int		decalge		= 2;
		public int		testpaint	= 0;
		[Description("Evenement de changement de position de la colonne")]
		[Browsable(true), Category("Action")]
		public event EventHandlerOrder ColumnOderChange = null;

		/// <summary>
		/// Created in the constructor after the first ListViewSettings call, so that call sees a
		/// null Columns and skips the column scan.
		/// </summary>
		private VColumnHeaderCollection iColumns = null;

		[Description("Force l'affichage comme si le control avais tjs le focus")]
		[Category("Comportement"), Browsable(true), DefaultValue(false)]
		public bool HyperSelection
		{
			get{return hyperSelection;}
			set{
				this.hyperSelection = value;
			}
		}

		[Description("Active oui ou non la sauvegarde/restauration des icones de la tête de liste")]
		[Category("Comportement"), Browsable(true), DefaultValue(false)]
		public bool SauveIcone
		{
			get{return sauveIcone;}
			set{
				this.sauveIcone = value;
			}
		}
		[Description("Couleur de text quand le control est déactivé")]
		[Category("Apparence"), Browsable(true), DefaultValue(0)]
		public Color ColorDisable
		{
			get{return CDisable;}
			set{
				CDisable = value;
				this.Invalidate();
			}
		}
		[Description("Couleur de sélection de fond calculé en fonction de la couleur de contour")]
		[Category("Apparence"), Browsable(true), DefaultValue(true)]
		public bool CSContour2CSFond
		{
			get{return CSC2CSF;}
			set{
				CSC2CSF = value;
				// Turning it on recomputes the fill immediately; turning it off keeps whatever
				// fill was last computed.
				if(CSC2CSF)CSFond = Drawsplus.HLSSelect(this.CSContour);
				this.Invalidate();
			}
		}
		[Description("Couleur de sélection de fond")]
		[Category("Apparence"), Browsable(true)]
		public Color ColorSelectFond
		{
			get{return CSFond;}
			set{
				// While CSContour2CSFond is true the assigned value is ignored and the fill is
				// recomputed from the contour; set CSContour2CSFond to false first to choose a
				// fill of your own.
				if(CSC2CSF)CSFond = Drawsplus.HLSSelect(CSContour);
				else CSFond = value;
				this.Invalidate();
			}
		}
		[Description("Couleur de sélection de contour")]
		[Category("Apparence"), Browsable(true)]
		public Color ColorSelectContour
		{
			get {return CSContour;}
			set {
				CSContour = value;
				if(CSC2CSF)CSFond = Drawsplus.HLSSelect(CSContour);
				this.Invalidate();
			}
		}
		[Description("Couleur de sélection de la grille")]
		[Category("Apparence"), Browsable(true)]
		public Color ColorGrille
		{
			get {return CGrille;}
			set {
				CGrille = value;
				this.Invalidate();
			}
		}
		[Description("Grille Horizontal")]
		[Category("Apparence"), Browsable(true), DefaultValue(false)]
		public bool GrillHorizontal
		{
			get{return GrillH;}
			set{
				GrillH = value;
				this.Invalidate();
			}
		}
		[Description("Grille Vertical")]
		[Category("Apparence"), Browsable(true), DefaultValue(false)]
		public bool GrillVertical
		{
			get{return GrillV;}
			set{
				GrillV = value;
				this.Invalidate();
			}
		}
		[Description("Enumeration des entêtes de colonne")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Category("Comportement"), Browsable(true)]
		public VColumnHeaderCollection Columns{
			get{return iColumns;}
		}
		[Description("Couleur de fond de la 1er ligne du browse")]
		[Category("Couleurs lignes"), Browsable(true)]
		public virtual Color BackColor_ligne1
		{
			// The row colour setters don't invalidate, so a change shows at the next repaint.
			get{return Backligne1;}
			set{Backligne1 = value;}
		}
		[Description("Obtient ou Fixe le mode d'affichage de la liste")]
		[Category("Apparence"), Browsable(true)]
		public new View View
		{
			get{return base.View;}
			set
			{
				// Details view turns on UserPaint and double buffering so the custom painting path
				// takes over; other views turn UserPaint and DoubleBuffer off to hand drawing back
				// to the native control.
				base.View = value;
				if(value == View.Details)
					SetStyle(	ControlStyles.UserPaint|
						ControlStyles.DoubleBuffer|
						ControlStyles.AllPaintingInWmPaint|
						ControlStyles.OptimizedDoubleBuffer
						, true);
				else
					SetStyle(	ControlStyles.UserPaint|
						ControlStyles.DoubleBuffer
						, false);
			}
		}
		[Description("Couleur d'écriture de la 1er ligne du browse")]
		[Category("Couleurs lignes"), Browsable(true)]
		public virtual Color ForeColor_ligne1
		{
			get{return Foreligne1;}
			set{Foreligne1 = value;}
		}

		[Description("Couleur de fond de la 2eme ligne du browse")]
		[Category("Couleurs lignes"), Browsable(true)]
		public virtual Color BackColor_ligne2
		{
			get{return Backligne2;}
			set{Backligne2 = value;}
		}

		[Description("Couleur d'écriture de la 2eme ligne du browse")]
		[Category("Couleurs lignes"), Browsable(true)]
		public virtual Color ForeColor_ligne2
		{
			get{return Foreligne2;}
			set{Foreligne2 = value;}
		}

		[Description("Active une ligne de couleur sur 2")]
		[Category("Couleurs lignes"), Browsable(true), DefaultValue(false)]
		public virtual  bool UneLigneSur_2
		{
			get{return UneLigneSur2;}
			set{UneLigneSur2 = value;}
		}

		/// <summary>
		/// Liste des icones pour l'entête de colonne. Doit être complètement initialiste avant l'affectation
		/// </summary>
		[Description("Liste des icones pour l'entête de colonne. Doit être complètement initialiste avant l'affectation")]
		[Category("Comportement"), Browsable(true)]
		public ImageList HeaderImageList
		{
			get{ return this.headerImageList; }
			set
			{
				this.headerImageList = value;

				// If the header handle doesn't exist yet, the list is only stored here.
				if (this.headerImageList != null && Columns.Handle != IntPtr.Zero)
				{
					Win32.SendMessage(Columns.Handle, Win32.HDM_SETIMAGELIST, IntPtr.Zero, this.headerImageList.Handle);
				}
			}
		}

		/// <summary>
		/// Order matters: InitializeComponent wires the event handlers, ListViewSettings takes a
		/// first snapshot, the selection fill is derived, then the column collection is created
		/// around this control.
		/// </summary>
		public VListView() {
			SetStyle(ControlStyles.AllPaintingInWmPaint|
				ControlStyles.OptimizedDoubleBuffer, true);
			InitializeComponent();    
			ListViewSettings();
			if(CSC2CSF)CSFond = Drawsplus.HLSSelect(CSContour);
			iColumns = new VColumnHeaderCollection(this);
			this.UpdateStyles();
		}

		//renvoi le nombre de ligne visible dans la probange visible
		//à reltie car ne compete pas les demis lignes !!
		public virtual int CountItemsVisible()
		{
			// Integer division counts full rows only. For example, a display height of 200, a top
			// row at 25 and a row height of 17 give (200-25)/17 = 10, and the partial eleventh row
			// is ignored. Returns 0 with no top item or zero row height, which the paint loop and
			// PageDown rely on.
			if (this.TopItem == null || this.TopItem.Bounds.Height == 0)
				return 0;
			else
				return (DisplayRectangle.Height - this.TopItem.Bounds.Top)/this.TopItem.Bounds.Height;
		}

		private void InitializeComponent()
		{
			this.ForeColor = System.Drawing.SystemColors.WindowText;
			this.SystemColorsChanged += new System.EventHandler(VListView_SystemColorsChanged);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(VListView_MouseDown);
			this.ParentChanged += new System.EventHandler(VListView_ParentChanged);
		}

		/// <summary>
		/// Declared new and public virtual rather than as overrides; this class's OnPaint is
		/// reached through ipaint from WndProc.
		/// </summary>
		public virtual void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
		}

		public virtual void OnPaint(PaintEventArgs pe) 
		{
			if (View != View.Details)
			{
				base.OnPaint(pe);
				return;
			}

			// An empty list just clears to BackColor without touching the column snapshot.
			if (Items.Count > 0) 
			{
				// Refreshes the column snapshot on every paint so dragged or resized columns are
				// used, which can raise ColumnOderChange from inside painting.
				ListViewSettings();
				// The bitmap is sized to the clip rectangle and later drawn at 0,0; ipaint passes
				// ClientRectangle, so there it covers the whole client area.
				Bitmap b = new Bitmap(pe.ClipRectangle.Width, pe.ClipRectangle.Height);
				Graphics g = Graphics.FromImage(b);
				int ind = -1;

				try 
				{
					SolidBrush br;
					g.Clear(BackColor);
					int i;
					Rectangle r = new Rectangle();
					StringFormat fmt = new StringFormat();
					Font fnt;
					int iofcol;
					// Only rows from TopItem through the full visible rows are drawn; the break
					// stops at the end of the list.
					int count = CountItemsVisible();	
					for (i = TopItem.Index; i < TopItem.Index + count; i++) 
					{
						if(i  >= Items.Count)break;
						fmt.Trimming = StringTrimming.EllipsisCharacter;
						fmt.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap ;
						fmt.LineAlignment = StringAlignment.Center;
						//determine brush
						if (Items[i].Selected && Enabled && ((!ContainsFocus && (!HideSelection ||HyperSelection)) || ContainsFocus))
						{
							ind = i;
							if(ContainsFocus || HyperSelection)br  = new SolidBrush(CSFond);
							else br  = new SolidBrush(Drawsplus.HLS_Transform(CSFond,0,-100));
						}
						else 
						{
							// Parity uses the absolute item index, so colours stay with rows while
							// scrolling: index 4 takes ligne1 and index 5 ligne2.
							if(UneLigneSur_2 == false)br = new SolidBrush(Items[i].BackColor);
							else if((i & 1) == 0) br = new SolidBrush(this.BackColor_ligne1);
							else br = new SolidBrush(this.BackColor_ligne2);
						}
						//draw background color
						r = Items[i].Bounds;
						// Widens the fill to the display width minus decalge; for example, a
						// 250-wide row in a 300-wide display is filled 298 wide.
						if(r.Width < DisplayRectangle.Width)r.Width = DisplayRectangle.Width-decalge;
						else r.Width -= decalge;
						g.FillRectangle(br, r);
						//determine foreground (text color)
						if(Enabled == true)
							if(UneLigneSur_2 == false) br.Color  = Items[i].ForeColor;
							else if((i & 1) == 0) br.Color = this.ForeColor_ligne1;
							else br.Color = this.ForeColor_ligne2;
						else br.Color = CDisable;

						//calcul position début colonne
						iofcol = Items[i].Bounds.Left;

						fnt = Items[i].Font;
						//draw subitems aligned properly with the header bar
						for (int j = 0; j < Columns.Count; j++) 
						{
							if (((ListViewColumn)listViewCols[j]).Index >= Items[i].SubItems.Count)
							{
								iofcol += ((ListViewColumn)listViewCols[j]).Width;
								continue;
							}
							switch (Columns[((ListViewColumn)listViewCols[j]).Index].ColAlign)
							{
								case System.Windows.Forms.HorizontalAlignment.Left :
									fmt.Alignment = StringAlignment.Near;
									break;
								case System.Windows.Forms.HorizontalAlignment.Center :
									fmt.Alignment = StringAlignment.Center;
									break;
								case System.Windows.Forms.HorizontalAlignment.Right :
									fmt.Alignment = StringAlignment.Far;
									break;
							}
							// When the row does not use its item style, each subitem's own font
							// and colour replace the row's for that cell.
							if(!Items[i].UseItemStyleForSubItems)
							{
								fnt = Items[i].SubItems[((ListViewColumn)listViewCols[j]).Index].Font;
								if(Enabled == true)br.Color  = Items[i].SubItems[((ListViewColumn)listViewCols[j]).Index].ForeColor;
								else br.Color = CDisable;
							}
							int decalI = 0;
							// The check box goes in the cell of underlying column 0. It is a
							// square of row height minus 4, placed 4 right and 2 down, and drawn
							// themed when ThemeRoutines.IsThemeActive() returns 1, with renderer
							// errors swallowed. Text then shifts right by row height plus 3: a row
							// height of 17 gives a 13×13 box and text 20 px in.
							if(CheckBoxes && ((ListViewColumn)listViewCols[j]).Index == 0)
							{
								Rectangle bcb = new Rectangle();
								bcb.X = iofcol + 4;
								bcb.Y = Items[i].Bounds.Top + 2;
								bcb.Width = Items[i].Bounds.Height - 4;
								bcb.Height = Items[i].Bounds.Height - 4;
								if(ThemeRoutines.IsThemeActive() == 1)
								{
									try
									{
										System.Windows.Forms.VisualStyles.VisualStyleRenderer VSR = null;
										if(Items[i].Checked == true)
										{
											VSR = new System.Windows.Forms.VisualStyles.VisualStyleRenderer(System.Windows.Forms.VisualStyles.VisualStyleElement.Button.CheckBox.CheckedNormal);
										}
										else
										{
											VSR = new System.Windows.Forms.VisualStyles.VisualStyleRenderer(System.Windows.Forms.VisualStyles.VisualStyleElement.Button.CheckBox.UncheckedNormal);
										}
										VSR.DrawBackground(g, bcb);
									}
									catch{}
								}
								else
								{
									if(Items[i].Checked == true)
									{
										ControlPaint.DrawCheckBox(g, bcb, ButtonState.Checked|ButtonState.Flat);
									}
									else
									{
										ControlPaint.DrawCheckBox(g, bcb, ButtonState.Flat);
									}
								}
								decalI = Items[i].Bounds.Height + 3;
							}
							else if(SmallImageList != null && Items[i].StateImageIndex != -1 && ((ListViewColumn)listViewCols[j]).Index == 0)
							{
								if(Items[i].StateImageIndex < SmallImageList.Images.Count)
								{
									Bitmap IcSl = (Bitmap)SmallImageList.Images[Items[i].StateImageIndex];
									Rectangle IcSlPos = new Rectangle();
									IcSlPos.X = iofcol + 2;
									IcSlPos.Y = Items[i].Bounds.Top;
									IcSlPos.Width = Items[i].Bounds.Height;
									IcSlPos.Height = Items[i].Bounds.Height;
									g.DrawImageUnscaled(IcSl, IcSlPos);
									decalI = Items[i].Bounds.Height + 3;
								}
							}
							// The text box runs from the cell's left plus any icon shift to its
							// right edge minus decalge+2, over the full row height; text is
							// trimmed with an ellipsis, not wrapped, and centred vertically.
							g.DrawString (Items[i].SubItems[((ListViewColumn)listViewCols[j]).Index].Text, 
								fnt, br, Rectangle.FromLTRB(iofcol + decalI, Items[i].Bounds.Top, iofcol + ((ListViewColumn)listViewCols[j]).Width - decalge-2,
								Items[i].Bounds.Top + Items[i].Bounds.Height),  fmt);
							iofcol += ((ListViewColumn)listViewCols[j]).Width;
						}
						br.Dispose();
						//grille vertical
						if (GridLines && GrillV)
						{
							Pen bl = new Pen(CGrille);
							Point[] pp = new Point[2];
							pp[0].X = 0;
							pp[1].X = this.Width;
							pp[0].Y = Items[i].Bounds.Y + Items[i].Bounds.Height - 1;
							pp[1].Y = pp[0].Y;
							g.DrawLines(bl, pp);
							bl.Dispose();
						}
					}
					//grille horizontal
					if (GridLines && GrillH)
					{
						int decalgrillH = Items[0].Bounds.Left;
						Pen bl = new Pen(CGrille);
						Point[] pp = new Point[2];
						pp[0].Y = 0;
						pp[1].Y = this.Height;
						for (i = 0; i < Columns.Count; i++)
						{
							decalgrillH += ((ListViewColumn)listViewCols[i]).Width;
							pp[0].X = decalgrillH - decalge;
							pp[1].X = decalgrillH - decalge;
							g.DrawLines(bl, pp);
						}
					}
					//focus/select
					if (ind != -1 && !MultiSelect && Enabled && ((!ContainsFocus && (!HideSelection || HyperSelection)) || ContainsFocus))
					{

						Pen p;
						if(ContainsFocus || HyperSelection)p  = new Pen(CSContour);
						else p = new Pen(Drawsplus.HLS_Transform(CSContour,0,-100));
						Rectangle rect = new Rectangle();
						rect = Items[ind].Bounds;
						if(ind != TopItem.Index)rect.Y -= 1;
						if(rect.Width < DisplayRectangle.Width)rect.Width = DisplayRectangle.Width-decalge;
						else rect.Width -= decalge;
						g.DrawRectangle(p, rect);
						p.Dispose();
					}

					GraphicsContainer gc = pe.Graphics.BeginContainer();
					pe.Graphics.DrawImage(b,0,0);
					pe.Graphics.EndContainer(gc);
				}
				finally
				{
					g.Dispose();
					b.Dispose();
				}
			}
			else
			{
				pe.Graphics.Clear(BackColor);
			}
		}

		/// <summary>
		/// On Unix a real WM_PAINT goes to the base and any other message only invalidates.
		/// Elsewhere BeginPaint and EndPaint validate the update region while drawing goes through
		/// CreateGraphics over the whole client rectangle. The key handler also calls it with the
		/// key message, using only its HWnd.
		/// </summary>
		private void ipaint(ref Message message)
		{
			// Sous Mono (pas de user32) : WM_PAINT suit le tracé de WinForms, une touche redemande un tracé.
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				if (message.Msg == 0x0f)
					base.WndProc(ref message);
				else
					Invalidate();
				return;
			}
			Win32.PAINTSTRUCT paint = new Win32.PAINTSTRUCT();
			Win32.BeginPaint(message.HWnd, ref paint);
			Graphics g = CreateGraphics();
			OnPaint(new PaintEventArgs(g, ClientRectangle));
			g.Dispose();
			Win32.EndPaint(message.HWnd, ref paint);
		}

		protected override void WndProc(ref Message message)
		{
			switch (message.Msg) 
			{
				case Win32.WM_KEYDOWN:
				{
					// Each Details-view key case sets testpaint, wraps work in
					// BeginUpdate/EndUpdate, changes the selection itself and paints at once.
					// Down, PageUp, PageDown and Up are not passed to the base, so native
					// navigation does not run for them.
					if (View != View.Details)
					{
						base.WndProc(ref message);
					}
					else
					{
						switch ((Keys)message.WParam.ToInt32()) 
						{
							// With no selection the first item is selected, otherwise the next one
							// unless already at the end. MultiSelect is forced off in
							// ParentChanged, so SelectedItems[0] is then the new row. Requires
							// focus.
							case Keys.Down:
								testpaint = 1;
								BeginUpdate();
								try
								{
									if (ContainsFocus && Items.Count > 0) 
									{
										if (SelectedItems.Count == 0)
										{
											Items[0].Selected = true;
										}
										else if (SelectedItems[0].Index < Items.Count - 1) 
										{
											Items[SelectedItems[0].Index + 1].Selected = true;
										}
										Items[SelectedItems[0].Index].EnsureVisible();
										ipaint(ref message);
									}
								}
								finally
								{
									EndUpdate();
								}
								break;
							// Without a focus check: a selection below the top row jumps to the
							// top row, and a selection on the top row moves up a page if that
							// stays at or above 0. Top and selection at 30 with 10 visible select
							// 20; at 5 with 10 visible nothing moves.
							case Keys.Prior:
								testpaint = 1;
								BeginUpdate();
								try
								{
									if (SelectedItems.Count == 0) 
									{
										if (Items.Count > 0) Items[0].Selected = true;
									} 
									else 
									{
										Items[SelectedItems[0].Index].EnsureVisible();
										if (SelectedItems[0].Index == TopItem.Index) 
										{
											if(TopItem.Index == 0)
											{
											}
											else
											{
												if(SelectedItems[0].Index - CountItemsVisible() >= 0)
												{
													Items[SelectedItems[0].Index - CountItemsVisible()].Selected = true;
													Items[SelectedItems[0].Index].EnsureVisible();
												}
											}
										}
										else
										{
											TopItem.Selected = true;
										}
									}
									ipaint(ref message);
								}
								finally
								{
									EndUpdate();
								}
								break;
							// With no selection the last full row of the first page is chosen
							// (index 9 for 10 visible rows). On the bottom visible row it moves a
							// page, clamped to the last item: with top 0, selection 9, 10 visible
							// and 50 items it selects 19. Otherwise it selects the bottom visible
							// row.
							case Keys.Next:
								testpaint = 1;
								BeginUpdate();
								try
								{
									if (ContainsFocus && Items.Count > 0) 
									{
										if (SelectedItems.Count == 0) 
										{
											int val = CountItemsVisible();
											if (val <= Items.Count && val > 0) 
											{
												Items[val - 1].Selected = true;
											}
										} 
										else 
										{
											Items[SelectedItems[0].Index].EnsureVisible();
											if (SelectedItems[0].Index == Items.Count - 1) 
											{
											} 
											else if (SelectedItems[0].Index == TopItem.Index + CountItemsVisible() - 1) 
											{
												if (SelectedItems[0].Index + CountItemsVisible() < Items.Count - 1) 
												{
													Items[SelectedItems[0].Index + CountItemsVisible()].Selected = true;
													Items[SelectedItems[0].Index].EnsureVisible();
												} 
												else 
												{
													Items[Items.Count - 1].Selected = true;
													Items[SelectedItems[0].Index].EnsureVisible();
												}
											} 
											else 
											{
												int val = TopItem.Index + CountItemsVisible() - 1;
												if (val <= Items.Count - 1) Items[val].Selected = true;
												else Items[Items.Count - 1].Selected = true;
											}
										}
										ipaint(ref message);
									}
								}
								finally
								{
									EndUpdate();
								}
								break;
							// Moves up one row unless already first; with no selection it still
							// repaints.
							case Keys.Up: //38
								testpaint = 1;
								BeginUpdate();
								try
								{
									if (SelectedItems.Count == 0) 
									{
									} 
									else if (SelectedItems[0].Index > 0) 
									{
										Items[SelectedItems[0].Index - 1].Selected = true;
									}
									if (SelectedItems.Count > 0) Items[SelectedItems[0].Index].EnsureVisible();
									ipaint(ref message);
								}
								finally
								{
									EndUpdate();
								}
								break;
							// Other keys get native handling inside the update bracket, then the
							// selection is scrolled into view and painted.
							default:
								testpaint = 1;
								BeginUpdate();
								base.WndProc(ref message);
								if (SelectedItems.Count > 0)Items[SelectedItems[0].Index].EnsureVisible();
								ipaint(ref message);
								EndUpdate();
								break;
						}
					}

					break;

				}
				// Clears testpaint so the next WM_PAINT paints normally.
				case Win32.WM_KEYUP:
				{
					base.WndProc(ref message);
					testpaint = 0;
					break;
				}
				// In Details view the erase is dropped, since OnPaint clears its bitmap with
				// BackColor itself.
				case Win32.WM_ERASEBKGND: //20
				{
					if (View != View.Details)
						base.WndProc(ref message);

					break;
				}
				case 0x0f: //WM_PAINT
				{
					if (View == View.Details)
					{
						// The first paint request after key handling is validated without
						// painting; the key handler has already painted. Under Mono (no user32)
						// the key handler only invalidates, so WM_PAINT always paints.
						if(testpaint == 0 || Environment.OSVersion.Platform == PlatformID.Unix)
						{
							ipaint(ref message);
						}
						else
						{
							// An empty BeginPaint/EndPaint pair validates the region so no further
							// WM_PAINT arrives for it.
							Win32.PAINTSTRUCT paint = new Win32.PAINTSTRUCT();
							Win32.BeginPaint(message.HWnd, ref paint);
							Win32.EndPaint(message.HWnd, ref paint);
							testpaint = 0;
						}
					}
					else
						base.WndProc(ref message);
					break;
				}
				default:
				{
					base.WndProc(ref message);
					break;
				}
			}
		}

		/// <summary>
		/// Re-exposes Paint and forwards handlers to the base event.
		/// </summary>
		public new event PaintEventHandler Paint
		{
			add { base.Paint += value; }
			remove { base.Paint -= value; }
		}

		#region méthode

		/// <summary>
		/// Affecter de façon dynamique les proprietes du _CollListView à notre nouvelle contrainte
		/// </summary>
		public void ListViewSettings()
		{
			// Maps each old display slot to its column Index, rebuilds from the native order
			// (LVM_GETCOLUMNW with LVCF_ORDER) sorted by myReverserClass, and raises
			// ColumnOderChange for each slot now holding another column. Dragging column 2 to the
			// front turns [0,1,2] into [2,0,1] and raises events for 2, 0 and 1. Any exception
			// ends the method silently.
			try
			{
				int fullWidth = 0;
				int[] orderind = null;
				if(listViewCols.Count > 0)
				{
					orderind = new int[listViewCols.Count];
					foreach (ListViewColumn result in listViewCols)
					{
						orderind[result.Order] = result.Index;
					}
				}
				listViewCols.Clear();

				if (Columns != null)
				{
					foreach (ColumnHeader col in Columns)
					{
						Win32.LVCOLUMN lvc = new Win32.LVCOLUMN();
						lvc.mask = Win32.LVCF_ORDER;
						Win32.SendMessage(this.Handle, LVM_GETCOLUMNW, col.Index, ref lvc);
						listViewCols.Add(new ListViewColumn(col.Text, col.Width, lvc.iOrder, col.Index));
						fullWidth += col.Width;
					}

					IComparer cp = new myReverserClass();
					listViewCols.Sort(cp);
					if(orderind != null)
					{
						foreach (ListViewColumn result in listViewCols)
						{
							if(orderind[result.Order] != result.Index)
							{
								if(ColumnOderChange != null)
								{
									ColumnOderChange(this,new EventOrderArgs(result.Index));
								}
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Takes focus on click and, when the click is no lower than the first item's bottom edge,
		/// invalidates the whole control.
		/// </summary>
		private void VListView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(Items.Count > 0)
			{
				if(!this.Focused) this.Focus();
				if(e.Y <= Items[0].Bounds.Y + Items[0].Bounds.Height) this.Invalidate();
			}
		}

		private void VListView_SystemColorsChanged(object sender, System.EventArgs e)
		{
			// Recomputes the derived fill, since CSContour defaults to a system colour.
			if(CSC2CSF)CSFond = Drawsplus.HLSSelect(CSContour);
		}

		#region position des colonnes

		/// <summary>
		/// Sauvegarde la configuration de base
		/// </summary>
		public void SauvOriginalPosCol()
		{
			// Stores the current layout indexed by column Index as the baseline that LoadPosCol
			// checks saved data against.
			ListViewSettings();
			sauvPosCol = new PosCol[listViewCols.Count];
			foreach (ListViewColumn col in listViewCols)
			{
				sauvPosCol[col.Index].Order = col.Order;
				sauvPosCol[col.Index].Width = col.Width;
				sauvPosCol[col.Index].StateImageIndex = Columns[col.Index].StateImageIndex;
			}
		}

		/// <summary>
		/// Charge la configuration sauvegardé dans par le programme
		/// </summary>
		public void LoadPosCol(string name)
		{
			if (this.FindForm() != null)
			{
				// The key path combines the form's type name, its caption and name, so a different
				// caption reads a different key; CreateSubKey creates it when absent.
				PosColKey = Registry.CurrentUser.CreateSubKey("Software\\ZALVAREN Informatique\\Browse\\" + this.FindForm().GetType().ToString() + this.FindForm().Text + name + "\\Position");

				// Missing values default to count 0, order i, width 20 and image -1. Restoration
				// happens only when the saved count equals the baseline length.
				PosCol[] resPosCol = new PosCol[(int)PosColKey.GetValue("SauvPosCol.Length",0)];
				PosColKey.GetValue("SauvPosCol.Length",0);
				for (int i = 0; i < resPosCol.Length;i++)
				{
					resPosCol[i].Order = (int)PosColKey.GetValue("SauvPosCol."+i.ToString()+".Order", i);
					resPosCol[i].Width = (int)PosColKey.GetValue("SauvPosCol."+i.ToString()+".Width", 20);
					if(sauveIcone)
						resPosCol[i].StateImageIndex = (int)PosColKey.GetValue("SauvPosCol."+i.ToString()+".StateImageIndex", -1);
					else
						resPosCol[i].StateImageIndex = -1;

				}
				if(resPosCol != null)
					if(resPosCol.Length == sauvPosCol.Length)
					{
						RestorePosCol(resPosCol);
					}

				PosColKey.Close();
			}
		}

		/// <summary>
		/// Sauvegarde la position de la colonne dans le registre
		/// </summary>
		/// <param name="name">le nom du grid</param>
		public void SauvPosCol(string name)
		{
			// Writes the count plus each column's Order and Width, and StateImageIndex only when
			// sauveIcone is on, under the same key layout LoadPosCol reads. Nothing is written
			// without a parent form or with zero columns.
			ListViewSettings();
			PosCol[] tempPosCol = new PosCol[listViewCols.Count];
			foreach (ListViewColumn col in listViewCols)
			{
				tempPosCol[col.Index].Order = col.Order;
				tempPosCol[col.Index].Width = col.Width;
				tempPosCol[col.Index].StateImageIndex = Columns[col.Index].StateImageIndex;
			}
			if (this.FindForm() != null && tempPosCol.Length != 0)
			{
				PosColKey = Registry.CurrentUser.CreateSubKey("Software\\ZALVAREN Informatique\\Browse\\" + this.FindForm().GetType().ToString() + this.FindForm().Text + name + "\\Position");
				PosColKey.SetValue("SauvPosCol.Length", tempPosCol.Length);
				for (int i = 0; i < tempPosCol.Length;i++)
				{
					PosColKey.SetValue("SauvPosCol."+i.ToString()+".Order", tempPosCol[i].Order);
					PosColKey.SetValue("SauvPosCol."+i.ToString()+".Width", tempPosCol[i].Width);
					if(sauveIcone)PosColKey.SetValue("SauvPosCol."+i.ToString()+".StateImageIndex", tempPosCol[i].StateImageIndex);
				}
				PosColKey.Close();
			}
		}

		/// <summary>
		/// Restaure les positions des colonnes
		/// </summary>
		/// <param name="resPosCol">Tableau des posgitions de colonnes à restaurer</param>
		public void RestorePosCol(PosCol[] resPosCol)
		{
			for (int i = 0; i < resPosCol.Length; i++)
			{
				// Reads the column's current format, width, image and order first, so only order
				// and width change when the structure is written back.
				Win32.LVCOLUMN lvc = new Win32.LVCOLUMN();
				lvc.mask = LVCF_FMT | LVCF_WIDTH | LVCF_IMAGE | Win32.LVCF_ORDER;
				Win32.SendMessage(this.Handle, LVM_GETCOLUMNW, i, ref lvc);
				lvc.iOrder = resPosCol[i].Order;
				lvc.cx = resPosCol[i].Width;
				Win32.SendMessage(this.Handle, LVM_SETCOLUMNW, i, ref lvc);
				if(sauveIcone)
				{
					this.Columns[i].StateImageIndex = resPosCol[i].StateImageIndex;
				}
			}
			// Repaints; listViewCols picks up the new layout at the next paint through
			// ListViewSettings.
			this.Invalidate();
		}

		#endregion

		#endregion

		private void VListView_ParentChanged(object sender, System.EventArgs e)
		{
			// Every parent change forces full-row select, visible selection and single selection,
			// which the key handling and outline drawing depend on.
			this.FullRowSelect = true;
			this.HideSelection = false;
			this.MultiSelect = false;
			iColumns.ActiveIcon();
		}
	}

	/// <summary>
	/// argument d'enenement du changement de position d'une colonne
	/// </summary>
	public class EventOrderArgs: EventArgs
	{
		/// <summary>
		/// Underlying column Index whose display position differs from the previous snapshot.
		/// </summary>
		public int Index;

		public EventOrderArgs(int index):base()
		{
			this.Index = index;
		}
	}

	/// <summary>
	/// Classe de données qui sert à la gestion de la position des colonnes
	/// </summary>
	[Serializable]
	public class ListViewColumn
	{
		/// <summary>Libellé</summary>
		public string Header;
		/// <summary>Largeur de la colonne</summary>
		public int Width;
		/// <summary>Position de la colonne</summary>
		public int Order;
		/// <summary>Indice de la colonne</summary>
		public int Index;

		/// <summary>
		/// Constructeur de class
		/// </summary>
		/// <param name="colHeader">Libellé</param>
		/// <param name="colWidth">Largeur de la colonne</param>
		/// <param name="colOrder">Position de la colonne</param>
		/// <param name="colIndex">Indice de la colonne</param>
		public ListViewColumn(string colHeader, int colWidth, int colOrder, int colIndex)
		{
			this.Header	= colHeader;
			this.Width	= colWidth;
			this.Order	= colOrder;
			this.Index	= colIndex;
		}
	}

	/// <summary>
	/// Interne à ListView
	/// </summary>
	public class myReverserClass : IComparer 
	{
		/// <summary>
		/// Sorts ascending by Order, returning 0 for equal orders.
		/// </summary>
		int IComparer.Compare(Object x, Object y)  
		{
			ListViewColumn	a	= (ListViewColumn)x;
			ListViewColumn	b	= (ListViewColumn)y;
			if(a.Order == b.Order)
				return 0;
			else if(a.Order < b.Order)
				return -1;
			else
				return 1;
		}
	}
}
