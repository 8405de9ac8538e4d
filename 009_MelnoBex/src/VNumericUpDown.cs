/*
 * A numeric spin box built from an inner text box and two arrow buttons, holding a decimal Value
 * kept between Minimum and Maximum. Every change of value goes through the Value setter, which
 * clamps, rewrites the text through _IFormat and raises ValueChanged, and the constructor chains
 * ValueChanged to DataChanged. The arrow buttons, a repeat timer and the Up/Down keys step the
 * value by Increment through _Inc and _Dec, while typed text is parsed back when the inner text
 * box validates. ReSize places the children from the size, alignment and border settings, and
 * OnPaint draws only the background and border around them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Globalization;
using utilitaires;
using TemplateObjet;
using Parametre;

namespace MelnoBex
{
	public class VNumericUpDown : UserControl, IHotModifiableCtrl, IUpdateIU
	{
		/// <summary>
		/// Width in pixels that ReSize gives each arrow button; the horizontal layout puts two of
		/// them side by side, taking twice this width.
		/// </summary>
		int _Larguer = 15;

		/// <summary>
		/// Static, so a single renderer is shared by every instance; OnPaint creates it on the
		/// first themed paint.
		/// </summary>
		private static VisualStyleRenderer _Renderer = null;

		private VTextBox vTextBox1;
		/// <summary>
		/// b1 always steps the value up and b2 always steps it down, whatever arrow glyph ReSize
		/// assigns them.
		/// </summary>
		private BoutonUpDown b1;
		private BoutonUpDown b2;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Drives auto-repeat while an arrow button is held; MouseDown starts it and MouseUp stops
		/// it.
		/// </summary>
		private System.Windows.Forms.Timer timer1;
		
	    public void SelectToCorrect()
	    {
	        vTextBox1.SelectAll();
	    }

	    public void OnDataChanged()
	    {
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
	    }
		
		#region Events
		
		[Description("Dessine le control sans bordure")]
		[Category("VNumericUpDown")]
		[Browsable(true)]
		[DefaultValue(false)]
		public bool SansBordure
		{
			get { return _SansBordure; }
			set
			{
				_SansBordure = value;
				// Only repaints; the bordered and borderless child positions are recomputed when
				// ReSize next runs, such as on a size or alignment change.
				Invalidate();
			}
		}
		bool _SansBordure = false;
		
		[Description("Evénement produit lorsque la valeur principale du contrôle change")]
		[Category("Polaris Event")]
		[Browsable(true)]
		public event System.EventHandler DataChanged = null;

		#endregion
		
		#region Donnees
		
		[Description("Séparateur des milliers")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(true)]
		public bool ThousandsSeparator
		{
			get {return _ThousandsSeparator;}
			set {if (_ThousandsSeparator != value) {_ThousandsSeparator = value;_IFormat();}}
		}
		bool _ThousandsSeparator = true;
		
		[Description("Pas")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(typeof(decimal),"1")]
		public virtual decimal Increment
		{
			get {return _Increment;}
			// No check is made here; a zero Increment makes stepping leave the value unchanged,
			// and _Inc and _Dec clamp whatever sign it has.
			set {_Increment = value;}
		}
		decimal _Increment = decimal.One;

	    [Description("Chiffre après la virgule")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(0)]
		public virtual int DecimalPlaces
		{
			get{return _DecimalPlaces;}
			// Used as the precision of the "n" format, so 2 shows 1234.5 as 1,234.50 in a culture
			// using comma grouping and a dot decimal.
			set {if(_DecimalPlaces!=value){_DecimalPlaces=value;_IFormat();}}
		}
		int _DecimalPlaces=0;

		[Description("Curseur")]
		[Category("Apparence")]
		[Browsable(true)]
		public new Cursor Cursor
		{
			get { return base.Cursor; }
			set
			{
				base.Cursor = value;
				
                // Forwarded so the pointer is the same over the text area, which covers most of
                // the control.
                vTextBox1.Cursor = value;
			}
		}
		
		[Description("Couleur d'écriture")]
		[Category("Apparence")]
		[Browsable(true)]
		public new Color ForeColor
		{
			get { return base.ForeColor; }
			set 
			{ 
				base.ForeColor = value;
			    vTextBox1.ForeColor = value;
			}
		}		
		
		[Description("Couleur de fond")]
		[Category("Apparence")]
		[Browsable(true)]
		public new Color BackColor
		{
			get { return base.BackColor; }
			set 
			{ 
                base.BackColor = value;
			    vTextBox1.BackColor = value;
			}
		}
		
	    [Description("Alignement du texte")]
		[Category("Apparence")]
		[Browsable(true)]
		[DefaultValue(HorizontalAlignment.Left)]
		public HorizontalAlignment TextAlign
		{
			get{return vTextBox1.TextAlign;}
			// TextAlignChanged fires only when the alignment actually differs.
			set {if(vTextBox1.TextAlign!=value){vTextBox1.TextAlign=value;if(TextAlignChanged!=null)TextAlignChanged(this,EventArgs.Empty);}}
		}

	    [Description("A chaque changement de valeur")]
		[Category("Divers")]
		[Browsable(true)]
		public event System.EventHandler ValueChanged=null;
	

	    [Description("A chaque changement de l'alignement")]
		[Category("Divers")]
		[Browsable(true)]
		public event System.EventHandler TextAlignChanged = null;
	    
		[Description("Maximum")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(typeof(decimal),"100")]
		public virtual decimal Maximum
		{
			get{return _Maximum;}
			// Changing a bound does not re-clamp the current value; the new bound applies on the
			// next Value assignment.
			set {_Maximum = value;}
		}
		decimal _Maximum=new decimal(100);

	    [Description("Minimum")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(typeof(decimal),"0")]
		public virtual decimal Minimum
		{
			get {return _Minimum;}
			set {_Minimum = value;}
		}
		decimal _Minimum = 0m;

        [Description("Valeur")]
		[Category("Données")]
		[Browsable(true)]
		[DefaultValue(typeof(decimal),"0")]
		public virtual decimal Value
		{
			get {return _Ivalue;}
			set
			{
				// The reformat on clamping matters when the clamped value equals the stored one:
				// with Maximum 100, a stored 100 and typed text 150, the last check sees no
				// change, so only this call rewrites the text from 150 back to 100.
				if(value> _Maximum){value=_Maximum;_IsValidating=false;_IFormat();}
				if(value < _Minimum){value=_Minimum;_IsValidating=false;_IFormat();}
				// ValueChanged is raised only on a real change, so repeated steps at a bound raise
				// nothing.
				if(_Ivalue!=value){_Ivalue=value;_IFormat();if(ValueChanged!=null)ValueChanged(this,new EventArgs());}
			}
		}
		decimal _Ivalue=0m;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double ValueDouble
        {
            // Convert.ToDecimal throws OverflowException for NaN, infinity or magnitudes beyond
            // the decimal range.
            get { return Convert.ToDouble(Value); }
            set { Value = Convert.ToDecimal(value); }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ValueInt
        {
            // Truncates toward zero, so -2.7 reads as -2; Convert.ToInt32 throws OverflowException
            // outside the int range.
            get { return Convert.ToInt32(Math.Truncate(Value)); }
            set { Value = Convert.ToDecimal(value); }
        }

	    [Description("Position des ascenseurs")]
		[Category("Apparence")]
		[Browsable(true)]
		[DefaultValue(LeftRightAlignment.Right)]
		public LeftRightAlignment UpDownAlign
		{
			get { return _UpDownAlign; }
			set { _UpDownAlign = value;ReSize(); }
		}
		LeftRightAlignment _UpDownAlign=LeftRightAlignment.Right;
        
        [Description("Position des ascenseurs")]
		[Category("Apparence")]
		[Browsable(true)]
		[DefaultValue(VerHorAlignment.Verticale)]
		public VerHorAlignment UpDownSens
		{
			get { return _UpDownSens; }
			// ReSize also switches the button glyphs between up/down and left/right.
			set {_UpDownSens = value;ReSize();}
		}
		VerHorAlignment _UpDownSens=VerHorAlignment.Verticale;
		
		#endregion
		
		#region Public properties

	    [Description("Définie si les touches up/down incrémente ou décrement la saisie")]
		[Category("VNumericUpDown")]
		[Browsable(true)]
		[DefaultValue(true)]
		public bool ActionFleche
		{
			// Governs only plain Up and Down; Shift with an arrow steps the value regardless, as
			// ProcessCmdKey shows.
			get { return _ActionFleche; }
			set { _ActionFleche = value; }
		}
		bool _ActionFleche = true;
		
		#endregion
		
		#region Public events
		
		/// <summary>
		/// Raised before the step is applied, including when the value already sits at the bound
		/// and does not change.
		/// </summary>
		public event System.EventHandler EventInc = null;
		public event System.EventHandler EventDec = null;
		
		#endregion		
		
		#region Initialisation
		
		bool _TagVisible = false;
		
		public VNumericUpDown()
		{
			// Must run first: the ForeColor and BackColor setters and ReSize below all touch the
			// child controls it creates.
			InitializeComponent();
			
		    SetStyle(ControlStyles.UserPaint 
                | ControlStyles.AllPaintingInWmPaint 
                | ControlStyles.DoubleBuffer 
                | ControlStyles.OptimizedDoubleBuffer, true);

			SetStyle(ControlStyles.ResizeRedraw,false); // bug plusieurs onpaint au demarrage

		    ReSize();
		    ForeColor = SystemColors.WindowText;
		    BackColor = SystemColors.Window;
		    _IFormat();
		    // Subscribed after the initial formatting, so every later value change also raises
		    // DataChanged.
		    ValueChanged += new System.EventHandler(VNumericUpDown_ValueChanged);
		}
		
        void VNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Creates the timer, the two arrow buttons and the inner text box and wires their events;
        /// the positions set here are replaced by ReSize from the constructor and on each
        /// SizeChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.b2 = new MelnoBex.BoutonUpDown();
            this.b1 = new MelnoBex.BoutonUpDown();
            this.vTextBox1 = new MelnoBex.VTextBox();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // b2
            // 
            this.b2.Location = new System.Drawing.Point(120, 11);
            this.b2.Name = "b2";
            this.b2.Size = new System.Drawing.Size(17, 10);
            this.b2.TabIndex = 2;
            this.b2.TabStop = false;
            this.b2.Type = utilitaires.ThemeRoutines.SPNP.Down;
            this.b2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.b2_MouseDown);
            this.b2.MouseUp += new System.Windows.Forms.MouseEventHandler(this.b2_MouseUp);
            // 
            // b1
            // 
            this.b1.Location = new System.Drawing.Point(120, 0);
            this.b1.Name = "b1";
            this.b1.Size = new System.Drawing.Size(17, 10);
            this.b1.TabIndex = 1;
            this.b1.TabStop = false;
            this.b1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.b1_MouseDown);
            this.b1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.b1_MouseUp);
            // 
            // vTextBox1
            // 
            this.vTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.vTextBox1.ForceColor = false;
            this.vTextBox1.Location = new System.Drawing.Point(2, 2);
            this.vTextBox1.Name = "vTextBox1";
            this.vTextBox1.Size = new System.Drawing.Size(52, 13);
            this.vTextBox1.TabIndex = 0;
            this.vTextBox1.Validating += new System.ComponentModel.CancelEventHandler(this.vTextBox1_Validating);
            this.vTextBox1.Validated += new System.EventHandler(this.vTextBox1_Validated);
            // 
            // VNumericUpDown
            // 
            this.Controls.Add(this.b2);
            this.Controls.Add(this.b1);
            this.Controls.Add(this.vTextBox1);
            this.Name = "VNumericUpDown";
            this.Size = new System.Drawing.Size(140, 21);
            this.SizeChanged += new System.EventHandler(this.VNumericUpDown_SizeChanged);
            this.PerformLayout();

        }

        /// <summary>
        /// Clears to BackColor and draws the frame; the text box and buttons paint themselves on
        /// top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
		{
			pe.Graphics.Clear(BackColor);
			if(!_SansBordure)
			{
				//Pour le theme XP
				if(ThemeRoutines.IsThemeActive()==1)
				{
					if(_Renderer==null)_Renderer=new VisualStyleRenderer(VisualStyleElement.TextBox.TextEdit.Normal);

					// Draws the themed text-box background when ThemeRoutines.IsThemeActive
					// reports 1; otherwise a sunken 3D border stands in.
					_Renderer.DrawBackground(pe.Graphics, DisplayRectangle);
				}
				else
				{
						ControlPaint.DrawBorder3D(pe.Graphics,DisplayRectangle,Border3DStyle.Sunken);
				}
			}
		}
		
		/// <summary>
		/// True only on the first read after Visible became true since the previous read; each read
		/// stores the current Visible, and later reads return false until visibility changes again.
		/// </summary>
		protected bool TagVisible
		{
			get
			{if(_TagVisible!=this.Visible){_TagVisible=this.Visible;return this.Visible;}else{return false;}}
		}

		void ReSize()
		{
			SuspendLayout();
		    // Buttons go on the right for Right alignment in left-to-right layout, and mirrored,
		    // for Left alignment in right-to-left layout; every other combination puts them on the
		    // left.
		    if (_UpDownAlign == LeftRightAlignment.Right && RightToLeft == RightToLeft.No ||
		        _UpDownAlign == LeftRightAlignment.Left && RightToLeft == RightToLeft.Yes)
			{
				if(!_SansBordure)
				{
					// For the default 140x21 bordered vertical layout this gives a 119x15 text box
					// at (2,3), b1 15x10 at (124,1) and b2 15x10 at (124,10).
					vTextBox1.SetBounds(2,3,Width-Height,Height-6);
					if(_UpDownSens==VerHorAlignment.Verticale)
					{
						b1.SetBounds(Width-_Larguer-1,1,_Larguer,Height/2);
						b2.SetBounds(Width-_Larguer-1,Height-Height/2-1,_Larguer,Height/2);
					}
					else
					{
						b2.SetBounds(Width-_Larguer-1,1,_Larguer,Height-3);
						b1.SetBounds(Width-_Larguer*2-1,1,_Larguer,Height-3);
					}
				}
				else
				{
					vTextBox1.SetBounds(1,2,Width-Height+2,Height-4);
					if(_UpDownSens==VerHorAlignment.Verticale)
					{
						// Half the height rounded down to an even number, at least 10: a height of
						// 23 gives 10 and a height of 30 gives 14.
						int hauteur = Math.Max((Height/2) & (-2),10);
						
						b1.SetBounds(Width-_Larguer,0,_Larguer,hauteur);
						b2.SetBounds(Width-_Larguer,Height-Height/2,_Larguer,Height/2);
					}
					else
					{
						b2.SetBounds(Width-_Larguer,0,_Larguer,Height-3);
						b1.SetBounds(Width-_Larguer*2,0,_Larguer,Height-3);
					}
				}
			}
			else
			{
				if(!_SansBordure)
				{
					vTextBox1.SetBounds(Height-2,3,Width-Height,Height-6);
					if(_UpDownSens==VerHorAlignment.Verticale)
					{
						b1.SetBounds(1,1,_Larguer-1,Height/2);
						b2.SetBounds(1,Height-Height/2-1,_Larguer-1,Height/2);
					}
					else
					{
						b1.SetBounds(1,1,_Larguer,Height-3);
						b2.SetBounds(1+_Larguer+1,1,_Larguer,Height-3);
					}
				}
				else
				{
					vTextBox1.SetBounds(Height-1,2,Width-Height,Height-4);
					if(_UpDownSens==VerHorAlignment.Verticale)
					{
						b1.SetBounds(0,0,_Larguer,Height/2);
						b2.SetBounds(0,Height-Height/2,_Larguer-1,Height/2);
					}
					else
					{
						b1.SetBounds(0,0,_Larguer,Height-3);
						b2.SetBounds(0+_Larguer,0,_Larguer,Height-3);
					}
				}
			}
		    if(_UpDownSens == VerHorAlignment.Verticale)
			{
				b1.Type = utilitaires.ThemeRoutines.SPNP.Up;
				b2.Type = utilitaires.ThemeRoutines.SPNP.Down;
			}
			else
			{
				b1.Type = utilitaires.ThemeRoutines.SPNP.Left;
				b2.Type = utilitaires.ThemeRoutines.SPNP.Right;
			}
			// SuspendLayout and ResumeLayout batch the moves; the buttons are invalidated so a
			// changed glyph is redrawn.
			b1.Invalidate();
			b2.Invalidate();
			ResumeLayout();
		}
		
		#endregion
		
		#region Events handler

		void VNumericUpDown_SizeChanged(object sender, System.EventArgs e)
		{
			ReSize();
		}
		
		#endregion
		
		#region Private method
		
		private void _IFormat()
		{
		    if(ThousandsSeparator)
			{
				// The "n" format adds group separators and exactly DecimalPlaces digits, rounding
				// the stored value only for display.
				vTextBox1.Text=string.Format(NumberFormatInfo.CurrentInfo,"{0:n"+DecimalPlaces.ToString()+"}",_Ivalue).Trim();
			}
			else
			{
				// Cloned because CurrentInfo is normally read-only; blanking the group separator
				// turns 1,234.50 into 1234.50.
				NumberFormatInfo nfi=(NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
				nfi.NumberGroupSeparator = "";
				vTextBox1.Text=string.Format(nfi,"{0:n"+DecimalPlaces.ToString()+"}",_Ivalue).Trim();
			}
		}
		
		#endregion		
		
		#region Inc/Dec Value
		
		private void _Inc()
		{
			if (EventInc!=null)EventInc(this,EventArgs.Empty);
			// Clamped here as well as in the Value setter: with 99.5, Increment 1 and Maximum 100
			// the step yields 100.
			decimal iv=Value+_Increment;
			if(iv>_Maximum)iv=_Maximum;
			Value=iv;
		}
		private void _Dec()
		{
			if (EventDec!=null)EventDec(this,EventArgs.Empty);
			decimal iv=Value-_Increment;
			if(iv<_Minimum)iv=_Minimum;
			Value=iv;
		}
		
		#endregion
		
		#region Event b1 et b2
		
		void b1_MouseUp(object sender, MouseEventArgs e)
		{
			timer1.Enabled = false;
		}
		void b2_MouseUp(object sender, MouseEventArgs e)
		{
			timer1.Enabled = false;
		}
		
		void timer1_Tick(object sender, System.EventArgs e)
		{
		    // Repeats the step of whichever button is held, decrementing when b1 reports no press.
		    if(b1.BMousePress)_Inc();
			else _Dec();
			
			// Accelerates the repeat: intervals run 450, 325, 200, then 75 ms, where they stay
			// because 75 is not above 75.
			if(timer1.Interval>75)timer1.Interval-=125;
		}

		void b1_MouseDown(object sender, MouseEventArgs e)
		{
		    // Reads the live button state, so only a left press steps once at once and then arms
		    // auto-repeat after 450 ms.
		    if (Control.MouseButtons == MouseButtons.Left)
		    {
		        _Inc();

		        timer1.Interval = 450;
		        timer1.Enabled = true;
		    }
		}

		void b2_MouseDown(object sender, MouseEventArgs e)
		{
		    if (Control.MouseButtons == MouseButtons.Left)
		    {
		        _Dec();

		        timer1.Interval = 450;
		        timer1.Enabled = true;
		    }
		}
		
		#endregion

		#region Keys
		
		/// <summary>
		/// Runs before the focused inner text box sees the key, so a handled arrow never moves its
		/// caret; returning true consumes the key, and unhandled keys go to the base.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Up:
					if(_ActionFleche)
					{
						_Inc();
						return true;
					}
					break;
				case Keys.Down:
					if(_ActionFleche)
					{
						_Dec();
						return true;
					}
					break;
				case Keys.Shift | Keys.Up:
					_Inc();
					return true;
				case Keys.Shift | Keys.Down:
					_Dec();
					return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		#endregion
		
		#region Validate
		
		void vTextBox1_Validated(object sender, EventArgs e)
		{
			// Strips the current culture's currency group separator and turns its currency decimal
			// separator into the invariant one, so "1.234,5" in a comma-decimal culture becomes
			// 1234.5 once parsed invariantly.
			string val=vTextBox1.Text.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator,"").Trim();
			val=val.Replace(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator,NumberFormatInfo.InvariantInfo.CurrencyDecimalSeparator);
			
			Value = Convert.ToDecimal(val, NumberFormatInfo.InvariantInfo);
			// Set after the assignment, so the flag ends true even when the setter clamped the
			// value and cleared it.
			_IsValidating=true;
		}
		
		public void ForceSaisie()
		{
		    try
		    {
				string val=vTextBox1.Text.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator,"").Trim();
				val=val.Replace(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator,NumberFormatInfo.InvariantInfo.CurrencyDecimalSeparator);
				
				decimal v = Convert.ToDecimal(val, NumberFormatInfo.InvariantInfo);
				// Set before the assignment, so a clamped value leaves the flag false; on a parse
				// failure the text is restored from the current value.
				_IsValidating=true;
				Value=v;
		    }
		    catch
		    {
		    	_IsValidating=false;
		    	_IFormat();
		    }
		}
		
		void vTextBox1_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				string val=vTextBox1.Text.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator,"").Trim();
				val=val.Replace(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator,NumberFormatInfo.InvariantInfo.CurrencyDecimalSeparator);
				
				// A trial parse only; Validated performs the real assignment once this passes.
				decimal v = Convert.ToDecimal(val, NumberFormatInfo.InvariantInfo);
			}
			catch 
			{ 
				// Cancelling keeps focus in the text box, and the reformat replaces invalid or
				// empty text with the last accepted value.
				e.Cancel=true;
				_IsValidating=false;
				_IFormat();
				
			}
		}		
		
		#endregion
		
		#region Select
		
		public virtual void SelectAll()
		{
			vTextBox1.SelectAll();
		}
		
		protected override void Select(bool directed,bool forward)
		{
			base.Select(directed, forward);
			// Called on tab navigation, so entering the control selects its whole text, ready for
			// retyping.
			SelectAll();
		}
		
		public new void Select()
		{
			base.Select();
			SelectAll();
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionStart
		{
			get{return vTextBox1.SelectionStart;}
			set{vTextBox1.SelectionStart=value;}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionLength
		{
			get{return vTextBox1.SelectionLength;}
			set{vTextBox1.SelectionLength=value;}
		}
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int TextLength
		{
			get{return vTextBox1.TextLength;}
		}
		
		#endregion
		
		#region IsValidating

		public bool IsValidating()
		{
			// True after typed text was committed unclamped; false after a failed parse or a
			// clamp.
			return _IsValidating;
		}
		bool _IsValidating = false;
		#endregion
		
#region UpdateIU

		public virtual void UpdateIU(UserConfort UserConfort)
		{
            if (Params.DesignMode) return;
            // Goes through the ForeColor override, which also recolours the inner text box;
            // nothing changes in design mode.
            ForeColor = CurrentUser.Params.Theme.ParamsCouleurSaisie;
		}		

#endregion UpdateIU
	}

	
}
