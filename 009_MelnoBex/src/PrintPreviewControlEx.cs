/*
 * Renders the pages of a PrintDocument into images on a background thread and shows them in a
 * scrollable, zoomable grid of rows and columns. Painting drives the work: while no page list
 * exists, OnPaint starts a thread running CalculatePageInfo. That method swaps in a page-counting
 * preview print controller, prints the document, stores the page images or the exception it hit,
 * and invalidates so the next paint draws the result. During rendering, a timer animates a loading
 * image with progress text after a short quiet delay. Layout converts between screen pixels and
 * hundredths of an inch using the screen DPI, sets the zoom when auto zoom is on, and sets a
 * virtual size that native scroll bars, keys and mouse drags move across.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

using System.Security.Permissions;

using LoadResources;
using TemplateObjet;

namespace MelnoBex
{
	/// <summary>
	/// Permet l'affichage des pages de prévisualisation d'un PrintDocument dans un panneau.
	/// </summary>
  
	[ DefaultProperty("Document") ]
  public class PrintPreviewControlEx: Control
  {
    /// <summary>
    /// Loading animation shown while pages render; the timer changes its active frame in place, and
    /// OnPaint draws whichever frame is current.
    /// </summary>
    private Image _loadingImg = LoadResources.LoadPack.Images("working");
    private int _loadingImgFrame = 0;
    /// <summary>
    /// Number of frames in the time dimension, or zero for a still image, in which case the timer
    /// never changes the frame.
    /// </summary>
    private int _loadingImgMaxFrame = 0;    

    /// <summary>
    /// Ticks every 50 ms while a render runs. It starts with the render thread and stops as soon as
    /// a result, a message or the pages are painted.
    /// </summary>
    private System.Windows.Forms.Timer _animTimer;
    private int _animTimerLoop = 0;
    /// <summary>
    /// No redraw happens until the tick count reaches this value, so a render that finishes within
    /// about seven ticks never flashes the loading screen.
    /// </summary>
    private const int _TimerLoopQuietCount = 7;
    
    /// <summary>
    /// Copied onto each new preview controller in ComputePreview; changing it only affects the next
    /// render.
    /// </summary>
    private bool _antiAlias;

    private bool _autoZoom;
    private EnumAutoZoomMode _autoZoomMode = EnumAutoZoomMode.FitAll;
      

    /// <summary>
    /// Gap around each page, in hundredths of an inch, converted to pixels per axis in OnPaint.
    /// </summary>
    private const int _border = 2;
    /// <summary>
    /// Key under which StartPageChanged handlers are stored in the control's Events list.
    /// </summary>
    static readonly object EVENT_STARTPAGECHANGED;
    static PrintPreviewControlEx()
    {
      EVENT_STARTPAGECHANGED = new object();
    }
    int _columns;
    PrintDocument _document;

    /// <summary>
    /// Set by the render thread when printing throws, painted as an error text, and cleared by
    /// InvalidatePreview.
    /// </summary>
    Exception _exceptionPrinting;
    /// <summary>
    /// When set, its message replaces the whole preview, whatever the render state.
    /// </summary>
    Exception _customException;

    /// <summary>
    /// Size of one page image at the current zoom, in hundredths of an inch, the same unit as
    /// PreviewPageInfo.PhysicalSize.
    /// </summary>
    Size _imageSize;

    /// <summary>
    /// Grid offset used by the last paint; OnResize compares it to decide whether a repaint is
    /// needed.
    /// </summary>
    Point _lastOffset;
    /// <summary>
    /// False makes the next paint with pages call ComputeLayout.
    /// </summary>
    bool _layoutOk;
    /// <summary>
    /// Null means not rendered yet, and painting then starts a render. An empty array means
    /// rendering finished with no pages, which paints a message instead.
    /// </summary>
    PreviewPageInfo[] _pageInfo;
    /// <summary>
    /// Set for the duration of CalculatePageInfo so a paint cannot start a second render.
    /// </summary>
    bool _pageInfoCalcPending;
    /// <summary>
    /// Scroll offset in pixels into the virtual area, kept within [0, virtual size - control size]
    /// by SetPositionNoInvalidate.
    /// </summary>
    Point _position;
    int _rows;
    /// <summary>
    /// Screen DPI (X, Y) read by CalculateDpi; it stays empty until the first layout with pages.
    /// </summary>
    Point _screendpi;
    private const int SCROLL_LINE = 5;
    private const int SCROLL_PAGE = 100;
    int _startPage;
    /// <summary>
    /// Pixel size of the whole page grid with margins, used as the scroll range.
    /// </summary>
    Size _virtualSize;
    double _zoom;
    /// <summary>
    /// Set by CancelPreview and cleared before each new render, so a stale cancel does not stop the
    /// next one.
    /// </summary>
    private bool _Cancel;
    private Thread _renderThread;

    public event EventHandler StartPageChanged
    {
      add
      {
        this.Events.AddHandler(EVENT_STARTPAGECHANGED, value);
      }
      remove
      {
        this.Events.RemoveHandler(EVENT_STARTPAGECHANGED, value);
      }
    }

    public event EventHandler PreviewStarted = null;


    /// <summary>
    /// Receives the control and the elapsed render time; raised on the UI thread through
    /// BeginInvoke.
    /// </summary>
    public delegate void PreviewFinishedEventHandler(PrintPreviewControlEx Control, TimeSpan Delay);
      public event PreviewFinishedEventHandler PreviewFinished = null;
      /// <summary>
      /// Construction
      /// </summary>
      public PrintPreviewControlEx()
      {
        this.SetStyle(
            System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
            | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer
            , true);
        
        // A GIF-like image reports a Time frame dimension; any other image gives zero frames.
        _loadingImgMaxFrame = Array.IndexOf(_loadingImg.FrameDimensionsList, System.Drawing.Imaging.FrameDimension.Time.Guid) < 0 ? 0 : _loadingImg.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time);

        _animTimer = new System.Windows.Forms.Timer();
        _animTimer.Tick += new EventHandler(_animTimer_Tick);
        _animTimer.Interval = 50;

        _virtualSize = new Size(1, 1);
        _position = new Point(0, 0);
        _startPage = 0;
        _rows = 1;
        _columns = 1;
        _autoZoom = true;
        _layoutOk = false;
        _imageSize = Size.Empty;
        _screendpi = Point.Empty;
        _zoom = 0.30;
        _pageInfoCalcPending = false;
        _exceptionPrinting = null;
        this.ResetBackColor();
        this.ResetForeColor();
        this.Size = new Size(SCROLL_PAGE, SCROLL_PAGE);
        // Resizing does not repaint by itself; OnResize decides. The control is opaque because
        // OnPaint fills the whole client area on every path.
        base.SetStyle(ControlStyles.ResizeRedraw, false);
        base.SetStyle(ControlStyles.Opaque, true);
      }


    /// <summary>
    /// Also tells a render already under way to stop at its next page start, via the controller
    /// currently attached to the document.
    /// </summary>
    public void CancelPreview()
    {
      _Cancel = true;
      if ((_document != null))
      {
        PrintController _Ctrl = _document.PrintController;
        if ((_Ctrl != null) && (_Ctrl is MyPreviewPrintController))
          ((MyPreviewPrintController)_Ctrl).Cancel();
      }
    }

    private void _animTimer_Tick(object sender, EventArgs e)
    {
      // The image only advances and the control only repaints once the quiet count is reached,
      // which matches the > check OnPaint uses to draw the loader.
      if (++_animTimerLoop >= _TimerLoopQuietCount)
      {
        if (_loadingImgMaxFrame > 0)
        _loadingImg.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Time, _loadingImgFrame++);
        // Wraps the frame index back to 0 after the last frame. With zero frames the index stays
        // 0.
        if (_loadingImgFrame >= _loadingImgMaxFrame)
          _loadingImgFrame = 0;
        Invalidate();
      }
    }


    /// <summary>
    /// For wParam 0x00320004, LOWORD gives 4 and HIWORD gives 0x32, which is 50.
    /// </summary>
    public static int LOWORD(int n)
    {
      return n & 0xffff;
    }
    public static int HIWORD(int n)
    {
      return (n >> 0x10) & 0xffff;
    }


    #region ADJUST...
    /// <summary>
    /// Maps the Win32 scroll request code in the low word of wParam to a new position: line
    /// up/down, page up/down and thumb position/track. Any other code returns pos unchanged.
    /// </summary>
    private int AdjustScroll(ref Message m, int pos, int maxPos)
    {
      switch (PrintPreviewControlEx.LOWORD((int)m.WParam))
      {
        case 0:
          {
            // Clamps at the ends: pos 3 with a 5-pixel line up gives 0, and pos 50 gives 45.
            if (pos <= PrintPreviewControlEx.SCROLL_LINE)
            {
              return 0;
            }
            pos -= PrintPreviewControlEx.SCROLL_LINE;
            return pos;
          }
        case 1:
          {
            if (pos >= (maxPos - PrintPreviewControlEx.SCROLL_LINE))
            {
              return maxPos;
            }
            pos += PrintPreviewControlEx.SCROLL_LINE;
            return pos;
          }
        case 2:
          {
            if (pos <= PrintPreviewControlEx.SCROLL_PAGE)
            {
              return 0;
            }
            pos -= PrintPreviewControlEx.SCROLL_PAGE;
            return pos;
          }
        case 3:
          {
            if (pos >= (maxPos - PrintPreviewControlEx.SCROLL_PAGE))
            {
              return maxPos;
            }
            pos += PrintPreviewControlEx.SCROLL_PAGE;
            return pos;
          }
        case 4:
        case 5:
          {
            // For thumb messages, the high word holds the position the user dragged to, which is
            // taken as is.
            pos = PrintPreviewControlEx.HIWORD((int)m.WParam);
            return pos;
          }
      }
      return pos;
    }
    #endregion ADJUST...

    #region CALCULATE PAGE INFO

    /// <summary>
    /// Runs on the render thread started by OnPaint. It only does work when the page list is null,
    /// and the pending flag keeps concurrent paints from starting another render.
    /// </summary>
    private void CalculatePageInfo()
    {
      if (!_pageInfoCalcPending)
      {
        _pageInfoCalcPending = true;
        try
        {
          if ((_pageInfo == null))
          {
            DateTime _start = DateTime.Now;
            try
            {
              try
              {
                  // Events are marshalled to the UI thread with BeginInvoke because this runs off
                  // the UI thread.
                  if (PreviewStarted != null)
                      BeginInvoke(new ThreadStart(OnStartingPreview));
                ComputePreview();
              }
              catch (Exception _Exp)
              {
                // The exception is kept rather than rethrown, including the cancel one, so OnPaint
                // can show its text.
                _exceptionPrinting = _Exp;
              }
            }
            finally
            {
                if (PreviewFinished != null)
                {
                // Posting needs a window handle, so without one the finished event is skipped.
                if (IsHandleCreated)
                    BeginInvoke(new PreviewFinishedEventHandler(OnFinishingPreview),this,(DateTime.Now-_start));
                }
              // Repaints so OnPaint sees the new page list or exception.
              Invalidate();
            }
          }
        }
        finally
        {
          _pageInfoCalcPending = false;
        }
      }
    }

    private void OnStartingPreview()
    {
        if (PreviewStarted != null)
            PreviewStarted(this, EventArgs.Empty);
    }

    private void OnFinishingPreview(PrintPreviewControlEx Control, TimeSpan Delay)
    {
        if (PreviewFinished != null)
            PreviewFinished(Control, Delay);
    }
    #endregion CALCULATE PAGE INFO
    #region COMPUTE...
    /// <summary>
    /// Sets _imageSize and the virtual size from the page size of the first shown page, the grid
    /// shape and, with auto zoom, the client size. Works in hundredths of an inch and converts back
    /// to pixels at the end.
    /// </summary>
    private void ComputeLayout()
    {
      if ((_pageInfo.Length == 0))
      {
        this.ClientSize = this.Size;
      }
      else
      {
        this.CalculateDpi();
        // Client size in hundredths of an inch. For example, 800×600 px at 96 dpi gives 833×625.
        Size _size1 = new Size(PixelsToPhysical(new Point(this.ClientSize), this._screendpi));
        Size _size2 = ((PreviewPageInfo)this._pageInfo[this.StartPage]).PhysicalSize;
        // Reserves 10 hundredths of an inch per gap: columns+1 gaps across and rows+1 down.
        int _num2 = 10 * (this._columns + 1);
        int _num3 = 10 * (this._rows + 1);
        if (this._autoZoom)
        {
          // Zoom that fits the columns across the width. For a 850×1100 page in one column,
          // (833-20)/1/850 ≈ 0.956; by height, (625-20)/1/1100 = 0.55.
          double _num1 = (double)((((double)(_size1.Width - _num2)) / ((double)this._columns)) / ((double)_size2.Width));
          double _num4 = (double)((((double)(_size1.Height - _num3)) / ((double)this._rows)) / ((double)_size2.Height));
          switch (_autoZoomMode)
          {
            case EnumAutoZoomMode.FitAll:
              // FitAll takes the smaller, 0.55, so the whole page fits. FitWidth takes the width
              // zoom and lets the height scroll.
              this._zoom = Math.Min(_num1, _num4);
              break;
            case EnumAutoZoomMode.FitWidth:
              this._zoom = _num1;
              break;
            default: throw new NotImplementedException(LoadPack.Translate("Type de zoom inconnu !"));
          }
        }
          // With zoom 0.55, this gives 468×605 hundredths.
          _imageSize = new Size((int)System.Math.Round(_zoom * _size2.Width), (int)(_zoom * _size2.Height));

        int _num7 = (this._imageSize.Width * this._columns) + _num2;
        int _num8 = (this._imageSize.Height * this._rows) + _num3;
        // Adds margins and converts to pixels: 488×625 hundredths at 96 dpi becomes 468×600 px.
        this.SetVirtualSizeNoInvalidate(new Size(PhysicalToPixels(new Point(_num7, _num8), this._screendpi)));

      }
      this._layoutOk = true;
    }
    private void CalculateDpi()
    {
                  Graphics graphics = this.CreateGraphics();
          IntPtr hdc = graphics.GetHdc();
          // Device caps indices 88 and 90 are the logical pixels per inch horizontally and
          // vertically.
          this._screendpi = new Point(GetDeviceCaps(new HandleRef(graphics, hdc), 88), GetDeviceCaps(new HandleRef(graphics, hdc), 90));
          graphics.ReleaseHdc(hdc);
          graphics.Dispose();
    }
    /// <summary>
    /// Prints the whole document through a preview controller to capture one image per page. The
    /// original controller is restored even when printing throws.
    /// </summary>
    private void ComputePreview()
    {
      // StartPage's getter clamps against the page count, so it can change once the new pages
      // exist; the change is detected by comparing before and after.
      int _start = this.StartPage;

      if ((_document == null))
      {
        _pageInfo = new PreviewPageInfo[] {  };
      }
      else
      {
        PrintController _tmp = _document.PrintController;
        MyPreviewPrintController _controller = new MyPreviewPrintController();
        _controller.UseAntiAlias = this.UseAntiAlias;
        _document.PrintController = _controller;
        try
        {
          // A cancel requested before printing starts aborts at once. The exception passes through
          // the finally, which restores the controller.
          if (_Cancel)
            throw new CancelException(false);
          _document.Print();
          _pageInfo = _controller.GetPreviewPageInfo();
        }
        finally
        {
          _document.PrintController = _tmp;
        }
      }
      if ((_start != this.StartPage))
      {
        this.OnStartPageChanged(EventArgs.Empty);
      }
    }
    #endregion COMPUTE...

    #region INVALIDATE...
    /// <summary>
    /// Forces ComputeLayout on the next paint without rendering again.
    /// </summary>
    private void InvalidateLayout()
    {
      this._layoutOk = false;
      this.Invalidate();
    }
    /// <summary>
    /// Dropping the page list makes the next paint start a fresh render. The cancel flag and the
    /// old error are reset first.
    /// </summary>
    public void InvalidatePreview()
    {
      _pageInfo = null;
      _Cancel = false;
      _exceptionPrinting = null;
      this.InvalidateLayout();

    }
    #endregion INVALIDATE...

    #region ON.....
    /// <summary>
    /// Without pages, paints a message or the loading screen and may start the render thread. With
    /// pages, lays out the grid, fills the background around the pages, then draws each page.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      Brush _whiteBrush;
      // With borders, the area around pages uses the AppWorkspace colour; without them it is
      // white, so pages blend into it.
      if (this._Border)
            _whiteBrush = (Brush)SystemBrushes.AppWorkspace.Clone();
      else _whiteBrush = (Brush)Brushes.White.Clone();
      Brush _whiteBrush2 = (Brush)Brushes.White.Clone();

      try
      {
        if (((this._pageInfo == null) || (this._pageInfo.Length == 0)))
        {
          e.Graphics.FillRectangle(Brushes.White, this.ClientRectangle);
          StringFormat _strFormat = new StringFormat();
          _strFormat.Alignment = StringAlignment.Center;
          _strFormat.LineAlignment = StringAlignment.Center;
          SolidBrush _brush = new SolidBrush(Color.Black);
          try
          {

            // A non-null empty list or either exception means rendering is over, so the timer
            // stops and a text is painted. Each branch returns before the render start below.
            if (((this._pageInfo != null) || (this._exceptionPrinting != null) || (_customException!=null)))
            {
              _animTimer.Stop();

              if (_customException != null)
              {
                e.Graphics.DrawString(_customException.Message, this.Font, _brush, this.ClientRectangle, _strFormat);
                base.OnPaint(e);
                return;
              }

              if (_exceptionPrinting != null)
              {
                // Joins the stack trace and each inner exception's message into the shown text.
                string _strErrorMsg = _exceptionPrinting.Message + "(" + _exceptionPrinting.StackTrace + ")";
                for (Exception _inner = _exceptionPrinting.InnerException; _inner != null; _inner = _inner.InnerException)
                {
                  _strErrorMsg += " : " + _inner.Message;
                }
                e.Graphics.DrawString(LoadPack.Translate("Une erreur s'est produite !") + "\n" + _strErrorMsg, this.Font, _brush, this.ClientRectangle, _strFormat);
                base.OnPaint(e);
                return;
              }
              e.Graphics.DrawString(LoadPack.Translate("Aucune page à afficher"), this.Font, _brush, this.ClientRectangle, _strFormat);
              base.OnPaint(e);
              return;
            }

            // The loader only appears after the quiet period; earlier paints show just the white
            // fill.
            if (this._animTimerLoop > _TimerLoopQuietCount)
            {
              string _text = LoadPack.Translate("Calcul du rendu en cours, veuillez patienter...");

              if ((_document != null) && (_document.PrintController is MyPreviewPrintController))
              {
                int _no = ((MyPreviewPrintController)_document.PrintController).NoPage;
                // Shows the page being generated only from page 3 on.
                if (_no > 2)
                  _text += "\n" + LoadResources.LoadPack.StringFormat("(Génération de la page {0})", _no);
              }

              SizeF _sizeText = e.Graphics.MeasureString(_text, Font, ClientRectangle.Width, _strFormat);

              // Height of the image plus the text plus a 4-pixel gap, used to centre the block
              // vertically.
              int _yTotal = (int)(_sizeText.Height + _loadingImg.Height) + 4;

              Rectangle _rectText = new Rectangle(ClientRectangle.X + (ClientRectangle.Width - _loadingImg.Width) / 2,
                                                  ClientRectangle.Y + (ClientRectangle.Height - _yTotal) / 2,
                                                  ClientRectangle.Width,
                                                  (int)_sizeText.Height);


              //on affiche l'animation
              e.Graphics.DrawImage(_loadingImg, _rectText.Location);

              //on se rend au dessous de l'image
              _rectText.X = ClientRectangle.X;
              _rectText.Y += 4 + _loadingImg.Height;

              //on affiche le texte....
              e.Graphics.DrawString(_text, Font, _brush, _rectText, _strFormat);



            }
          }
          finally
          {
            _brush.Dispose();
            _strFormat.Dispose();
          }
          // Reached only while the page list is null and no error is set. It starts a render
          // unless one is pending or its thread is still alive.
          if (!_pageInfoCalcPending && ((_renderThread == null) || !_renderThread.IsAlive))
          {

            _Cancel = false;
            _animTimerLoop = 0;
            _animTimer.Start();

            Thread th = new Thread(CalculatePageInfo);
            _renderThread = th;
            th.Start();
          }
          return;
        }

        _animTimer.Stop();


        if (!this._layoutOk)
        {
          this.ComputeLayout();
        }
        // One page in pixels. The 468×605 hundredths from ComputeLayout gives 449×580 at 96 dpi.
        Point _point1 = PhysicalToPixels(new Point(this._imageSize), this._screendpi);
        Point _point2 = new Point(this.VirtualSize);
        // Centres the grid when it is smaller than the control, then shifts it by the scroll
        // position. An 800-px control and a 468-px grid give an X offset of 166.
        Point _point3 = new Point(Math.Max(0, (base.Size.Width - _point2.X) / 2) - this.Position.X, Math.Max(0, (base.Size.Height - _point2.Y) / 2) - this.Position.Y);
        this._lastOffset = _point3;
        // The 2-hundredths border at 96 dpi is 1 pixel.
        int _num1 = PhysicalToPixels(_border, this._screendpi.X);
        int _num2 = PhysicalToPixels(_border, this._screendpi.Y);
        Region _clip = e.Graphics.Clip;
        Rectangle[] _rectanglePage = new Rectangle[(this._rows * this._columns)];
        try
        {
          for (int _row = 0; _row < this._rows; ++_row)
          {
            for (int _col = 0; _col < this._columns; ++_col)
            {
              // Row-major order: in a 2×2 grid starting at page 4, row 1 column 0 is page 6.
              int _pageNo = (this.StartPage + _col) + (_row * this._columns);
              if (_pageNo < this._pageInfo.Length)
              {
                int _x = (int)(_point3.X + (((((long)_num1) * ((_col + 1)))) + (((long)_point1.X) * _col)));
                int _num8 = (int)(_point3.Y + (((((long)_num2) * ((_row + 1)))) + (((long)_point1.Y) * _row)));
                _rectanglePage[_pageNo - this.StartPage] = new Rectangle(_x, _num8, _point1.X, _point1.Y);
                // Excluding each page rectangle lets the next fill paint only the space around
                // pages; the saved clip is put back afterwards.
                e.Graphics.ExcludeClip(_rectanglePage[_pageNo - this.StartPage]);
              }
            }
          }
          e.Graphics.FillRectangle(_whiteBrush, ClientRectangle);
        }
        finally
        {
          e.Graphics.Clip = _clip;
        }
        for (int _incIdx = 0; _incIdx < _rectanglePage.Length; ++_incIdx)
        {
          // Grid slots past the last page are left as background.
          if (_incIdx + this.StartPage < this._pageInfo.Length)
          {
            Rectangle _rect = _rectanglePage[_incIdx];


            // The frame is drawn on the full rectangle and again on the rectangle shrunk by 1
            // pixel after the image, so the image cannot cover the inner edge.
            if (this._Border)
            {
              e.Graphics.DrawRectangle(Pens.Black, _rect);
              _rect.Inflate(-1, -1);
            }

            e.Graphics.FillRectangle(_whiteBrush2, _rect);

            if (this._pageInfo[_incIdx + this.StartPage].Image != null)
            {
              e.Graphics.DrawImage(this._pageInfo[_incIdx + this.StartPage].Image, _rect);
            }
            if (this._Border)
              e.Graphics.DrawRectangle(Pens.Black, _rect);


          }
        }

      }
      finally
      {
        _whiteBrush.Dispose();
        _whiteBrush2.Dispose();
      }
      base.OnPaint(e);

    }

    /// <summary>
    /// With auto zoom, a resize changes the zoom and needs a new layout. Otherwise, it repaints
    /// only when the centred grid offset moves, because ResizeRedraw is off.
    /// </summary>
    protected override void OnResize(EventArgs eventargs)
    {
      if (_autoZoom)
        this.InvalidateLayout();
      else
      {
        Point _virSize = new Point(this.VirtualSize);
        PhysicalToPixels(new Point(_imageSize), _screendpi);

        Point _offset = new Point( Math.Max(0, (Size.Width - _virSize.X) / 2),
                                                        Math.Max(0, (Size.Height - _virSize.Y) / 2));
        _offset.X -= Position.X;
        _offset.Y -= Position.Y;

        if ((_lastOffset.X != _offset.X) || (_lastOffset.Y != _offset.Y))
          Invalidate();
      }
      base.OnResize(eventargs);
    }
    /// <summary>
    /// Posted with BeginInvoke because ComputePreview can call it from the render thread. This
    /// needs a window handle.
    /// </summary>
    protected virtual void OnStartPageChanged(EventArgs e)
    {
      EventHandler _eventHandler = this.Events[EVENT_STARTPAGECHANGED] as EventHandler;
      if (_eventHandler != null)
      {
          BeginInvoke(new EventHandler(_eventHandler), this, e);
      }

    }
    #endregion ON.....

    #region PHYSICAL...
    private static Point PhysicalToPixels(Point physical, Point dpi)
    {
      return new Point(PhysicalToPixels(physical.X, dpi.X), PhysicalToPixels(physical.Y, dpi.Y));
    }
    private static Size PhysicalToPixels(Size physicalSize, Point dpi)
    {
      return new Size(PhysicalToPixels(physicalSize.Width, dpi.X), PhysicalToPixels(physicalSize.Height, dpi.Y));
    }
    /// <summary>
    /// Hundredths of an inch to pixels, truncating: 850 at 96 dpi gives 816.
    /// </summary>
    private static int PhysicalToPixels(int physicalSize, int dpi)
    {
      return ((physicalSize * dpi) / 100);
    }
    private static Point PixelsToPhysical(Point pixels, Point dpi)
    {
      return new Point(PixelsToPhysical(pixels.X, dpi.X), PixelsToPhysical(pixels.Y, dpi.Y));
    }
    private static Size PixelsToPhysical(Size pixels, Point dpi)
    {
      return new Size(PixelsToPhysical(pixels.Width, dpi.X), PixelsToPhysical(pixels.Height, dpi.Y));
    }
    private static int PixelsToPhysical(int pixels, int dpi)
    {
      // Pixels to hundredths of an inch, rounded. Decimal division avoids float error: 800 px at
      // 96 dpi gives 833.33, which rounds to 833.
      decimal _val = ((decimal)(pixels * 100)) / (decimal)dpi;
      return (int)System.Math.Round(_val);
    }
    #endregion PHYSICAL...

    #region SET...
    /// <summary>
    /// Clamps the new position to [0, virtual size - control size] on each axis. The upper bound is
    /// applied first, so content smaller than the control pins the position to 0. It then scrolls
    /// already painted pixels and moves both scroll bars.
    /// </summary>
    private void SetPositionNoInvalidate(Point value)
    {
      Point _oldPos = this._position;
      this._position = value;
      this._position.X = Math.Min(this._position.X, this._virtualSize.Width - this.Width);
      this._position.Y = Math.Min(this._position.Y, this._virtualSize.Height - this.Height);
      if (this._position.X < 0)
      {
        this._position.X = 0;
      }
      if (this._position.Y < 0)
      {
        this._position.Y = 0;
      }
      Rectangle _clientrect = this.ClientRectangle;
      RECT _winrect = RECT.FromXYWH(_clientrect.X, _clientrect.Y, _clientrect.Width, _clientrect.Height);
      // Shifts the client area by the old minus new position, so only the uncovered strip needs
      // repainting.
      PrintPreviewControlEx.ScrollWindow(new HandleRef(this, this.Handle), _oldPos.X - this._position.X, _oldPos.Y - this._position.Y, ref _winrect, ref _winrect);
      // Bar 0 is horizontal and 1 is vertical.
      PrintPreviewControlEx.SetScrollPos(new HandleRef(this, this.Handle), 0, this._position.X, true);
      PrintPreviewControlEx.SetScrollPos(new HandleRef(this, this.Handle), 1, this._position.Y, true);
    }
    /// <summary>
    /// Re-clamps the position for the new size before updating the scroll bars' range and page.
    /// </summary>
    internal void SetVirtualSizeNoInvalidate(Size value)
    {
      this._virtualSize = value;
      this.SetPositionNoInvalidate(this._position);

      SCROLLINFO _si = new SCROLLINFO();
      // Mask 3 sets range and page only, not position. nMax is at least Height-1 and the page is
      // Height, so content that fits leaves nothing to scroll.
      _si.fMask = 3;
      _si.nMin = 0;
      _si.nMax = Math.Max(this.Height, this._virtualSize.Height) - 1;
      _si.nPage = this.Height;
      PrintPreviewControlEx.SetScrollInfo(new HandleRef(this, this.Handle), 1, _si, true);

      _si.fMask = 3;
      _si.nMin = 0;
      _si.nMax = Math.Max(this.Width, this._virtualSize.Width) - 1;
      _si.nPage = this.Width;
      PrintPreviewControlEx.SetScrollInfo(new HandleRef(this, this.Handle), 0, _si, true);
    }
    #endregion SET...
    #region scroll...
    /// <summary>
    /// Ctrl with keypad plus or minus changes the zoom by 0.1, and Ctrl with keypad 0 sets it to 1.
    /// Any zoom change turns auto zoom off. Page Up/Down move the start page by one, and
    /// Ctrl+Home/Ctrl+End jump to the first or last grid.
    /// </summary>
    private void WmKeyDown(ref Message msg)
    {

      Keys _keyData = ((Keys)((int)msg.WParam)) | Control.ModifierKeys;
      //zoom+
      if (((int)msg.WParam == 107) && (Control.ModifierKeys == Keys.Control))
        this.Zoom += 0.10f;
      //zoom-
      else if (((int)msg.WParam == 109) && (Control.ModifierKeys == Keys.Control))
      {
        // Zoom-out is refused if it would reach zero or below, which the Zoom setter would reject.
        if (this.Zoom - 0.10f > 0)
          this.Zoom -= 0.10f;
      }
      //taille réel
      else if (((int)msg.WParam == 96) && (Control.ModifierKeys == Keys.Control))
        this.Zoom = 1;//taille réel

      switch (_keyData & Keys.KeyCode)
      {

        #region Keys.Prior
        case Keys.Prior:
          {
            this.StartPage--;
            break;
          }
        #endregion Keys.Prior

        #region Keys.Next
        case Keys.Next:
          {
            StartPage++;
            break;
          }
        #endregion Keys.Next

        #region Keys.End
        case Keys.End:
          {
            if (((_keyData & Keys.Modifiers) == Keys.Control) && (this._pageInfo != null))
            {
              // Page count is used as a target; the StartPage getter clamps it to the start of the
              // last full grid.
              this.StartPage = this._pageInfo.Length;
            }
            break;
          }
        #endregion Keys.End
        #region Keys.Home
        case Keys.Home:
          {
            if ((_keyData & Keys.Modifiers) != Keys.Control)
            {
              return;
            }
            this.StartPage = 0;
            break;
          }
          #endregion Keys.Home

      }


    }
    private void WmHScroll(ref Message m)
    {
      // A non-zero lParam means the message came from a scroll bar child control, which the base
      // class handles. Zero means the window's own bar.
      if (m.LParam != IntPtr.Zero)
      {
        base.WndProc(ref m);
      }
      else
      {
        Point _pos = this._position;
        // AdjustScroll may return this maximum; the Position setter then clamps it to virtual size
        // minus width.
        int _maxPos = Math.Max(this.Width, this._virtualSize.Width);
        _pos.X = this.AdjustScroll(ref m, this._position.X, _maxPos);
        this.Position = _pos;
      }
    }
    private void WmVScroll(ref Message m)
    {
      if (m.LParam != IntPtr.Zero)
      {
        base.WndProc(ref m);
      }
      else
      {
        Point _pos = this._position;
        int _maxPos = Math.Max(this.Height, this._virtualSize.Height);
        _pos.Y = this.AdjustScroll(ref m, this._position.Y, _maxPos);
        this.Position = _pos;
      }
    }
    /// <summary>
    /// Moves by a pixel delta, used by mouse dragging. The bounds here are loose, and the Position
    /// setter applies the exact clamp.
    /// </summary>
    public void Scroll(Point delta)
    {
      Point _pos = this._position;
      int _maxWidth = Math.Max(this.Width, this._virtualSize.Width);
      int _maxHeight = Math.Max(this.Height, this._virtualSize.Height);
      if ((_pos.X + delta.X) <= 0)
        _pos.X = 0;
      else if ((_pos.X + delta.X) >= _maxWidth)
        _pos.X = _maxWidth;
      else _pos.X = _pos.X + delta.X;

      if ((_pos.Y + delta.Y) <= 0)
        _pos.Y = 0;
      else if ((_pos.Y + delta.Y) >= _maxHeight)
        _pos.Y = _maxHeight;
      else _pos.Y = _pos.Y + delta.Y;

      this.Position = _pos;
    }
    public bool IsAtBottom()
    {
      // True once the visible bottom reaches the virtual height, including when the content is
      // shorter than the control.
      if (_virtualSize.Height > (_position.Y + this.Height))
        return false;
      else
        return true;
    }
    public bool IsAtTop()
    {
      if (_position.Y == 0)
        return true;
      else
        return false;
    }
    public void ScrollAtBottom()
    {
      // A Y of the full virtual height is clamped by the Position setter to the last scrollable
      // offset.
      Position = new Point(0, _virtualSize.Height);
    }
    public void ScrollAtTop()
    {
      Position = new Point(0, 0);
    }
    #endregion scroll...

    [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode=true)]
    protected override void WndProc(ref Message m)
    {
      // Keydown and the horizontal and vertical scroll messages are handled here and not passed
      // on; all others go to the base.
      switch (m.Msg)
      {
        case 0x100:
          this.WmKeyDown(ref m);
          return;

        case 0x114:
          this.WmHScroll(ref m);
          return;

        case 0x115:
          this.WmVScroll(ref m);
          return;
      }
      base.WndProc(ref m);
    }
    
    #region properties

    [DefaultValue(true)]
    public bool AutoZoom
    {
      get
      {
        return this._autoZoom;
      }
      set
      {
        this._autoZoom = value;
        this.InvalidateLayout();
      }
    }
    [DefaultValue(EnumAutoZoomMode.FitAll)]
    public EnumAutoZoomMode AutoZoomMode
    {
      get
      {
        return this._autoZoomMode;
      }
      set
      {
        this._autoZoomMode = value;
        this.InvalidateLayout();
      }
    }

    [DefaultValue(1)]
    public int Columns
    {
      get
      {
        return this._columns;
      }
      set
      {
        this._columns = value;
        this.InvalidateLayout();
      }
    }
    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams _params = base.CreateParams;
        // Adds the horizontal and vertical scroll bar window styles, which the SetScroll calls
        // drive.
        _params.Style |= 0x100000;
        _params.Style |= 0x200000;
        return _params;
      }
    }
    [DefaultValue((string)null)]
    public PrintDocument Document
    {
      get
      {
        return this._document;
      }
      set
      {
        // A new document drops the old pages, so the next paint renders it.
        this._document = value;
        this.InvalidatePreview();
      }
    }



    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    private Point Position
    {
      get
      {
        return this._position;
      }
      set
      {
        this.SetPositionNoInvalidate(value);
      }
    }
    [DefaultValue(1)]
    public int Rows
    {
      get
      {
        return this._rows;
      }
      set
      {
        this._rows = value;
        this.InvalidateLayout();
      }
    }
    [DefaultValue(0)]
    public int StartPage
    {
      get
      {
        int _start = this._startPage;
        if (this._pageInfo != null)
        {
          // Keeps a full grid visible: with 10 pages in a 2×2 grid, a start of 8 reads as 6. Fewer
          // pages than slots reads as 0.
          _start = Math.Min(_start, (int)(this._pageInfo.Length - (this._rows * this._columns)));
        }
        return Math.Max(_start, 0);
      }
      set
      {
        // The raw value is stored unclamped, and the event fires only when it differs from the
        // stored value.
        if (value != this._startPage)
        {
          this._startPage = value;
          this.InvalidateLayout();
          this.OnStartPageChanged(EventArgs.Empty);
        }
      }
    }

    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Bindable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public override string Text
    {
      get
      {
        return base.Text;
      }
      set
      {
        base.Text = value;
      }
    }
    [DefaultValue(false)]
    public bool UseAntiAlias
    {
      get
      {
        return this._antiAlias;
      }
      set
      {
        this._antiAlias = value;
      }
    }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), EditorBrowsable(EditorBrowsableState.Never)]
    private Size VirtualSize
    {
      get
      {
        return this._virtualSize;
      }
      set
      {
        this.SetVirtualSizeNoInvalidate(value);
        this.Invalidate();
      }
    }
    public double Zoom
    {
      get
      {
        return this._zoom;
      }
      set
      {
        if (value <= 0)
        {
          throw new ArgumentException("PrintPreviewControlZoomNegative");
        }
        // Setting any zoom turns auto zoom off until AutoZoom is set again.
        this._autoZoom = false;
        this._zoom = value;
        this.InvalidateLayout();
      }
    }

    /// <summary>
    /// Only read during painting, so changing it shows at the next repaint.
    /// </summary>
    private bool _Border = true;
    public bool Border
    {
      get { return _Border; }
      set { _Border = value; }
    }
    /// <summary>
    /// Setting it does not repaint by itself.
    /// </summary>
    public Exception CustomException
    {
        get { return _customException; }
        set { _customException = value; }
    }
    #endregion properties

    private void InitializeComponent()
    {
        this.SuspendLayout();
        this.Cursor = Cursors.SizeAll;
        this.ResumeLayout(false);

    }
    private bool _Moving = false;
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Dragging starts here. Scroll deltas come from the last mouse point, so content follows
        // the cursor.
        _Moving = true;
        _LastMousePosition = new Point(e.X, e.Y);
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        _Moving = false;
        base.OnMouseUp(e);
    }

    Point _LastMousePosition = new Point();
    protected override void OnMouseMove(MouseEventArgs e)
    {

        if (_Moving)
        {
            // A last point of (0,0) is treated as unset, and no scroll happens for that move.
            if (_LastMousePosition.X != 0 || _LastMousePosition.Y != 0)
            {
                // Moving the mouse left 10 px gives a delta X of +10, scrolling the view right.
                Point _Delta = new Point(_LastMousePosition.X - e.X, _LastMousePosition.Y - e.Y);
                Scroll(_Delta);
            }
            _LastMousePosition = new Point(e.X, e.Y);
        }
        base.OnMouseMove(e);
    }
    /// <summary>
    /// Native rectangle with edge coordinates, laid out in order for ScrollWindow.
    /// </summary>
    [StructLayout( LayoutKind.Sequential)]  
    public struct RECT
    {
      public int left;
      public int top;
      public int right;
      public int bottom;
      public RECT(int left1, int top1, int right1, int bottom1)
      {
        left = left1;
        top = top1;
        right = right1;
        bottom = bottom1;
      }
      public static PrintPreviewControlEx.RECT FromXYWH(int x, int y, int width, int height)
      {
        // Converts width and height to right and bottom edges: (0, 0, 800, 600) stays (0, 0, 800,
        // 600), and (10, 5, 20, 30) becomes (10, 5, 30, 35).
        return new PrintPreviewControlEx.RECT(x, y, x + width, y + height);
      }
    }

    [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true, EntryPoint="ScrollWindow")]
    public static extern bool ScrollWindow(HandleRef hWnd, int nXAmount, int nYAmount, ref PrintPreviewControlEx.RECT rectScrollRegion, ref PrintPreviewControlEx.RECT rectClip);
    [DllImport("gdi32.dll", CharSet=CharSet.Auto, ExactSpelling=true, EntryPoint="GetDeviceCaps")]
    public static extern int GetDeviceCaps(HandleRef hDC, int nIndex);
    [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true, SetLastError=true, EntryPoint="SetScrollPos")]
    public static extern int SetScrollPos(HandleRef hWnd, int nBar, int nPos, bool bRedraw);
    [DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Auto, EntryPoint="SetScrollInfo")]
    public static extern int SetScrollInfo(HandleRef hWnd, int fnBar, PrintPreviewControlEx.SCROLLINFO si, bool redraw);

    /// <summary>
    /// Native SCROLLINFO layout. As a class, it is passed to SetScrollInfo by reference.
    /// </summary>
    [StructLayout( LayoutKind.Sequential)]
    public class SCROLLINFO
    {
      public int cbSize;
      public int fMask;
      public int nMin;
      public int nMax;
      public int nPage;
      public int nPos;
      public int nTrackPos;

      public SCROLLINFO()
      {
        // SetScrollInfo reads cbSize to know the structure size, so each constructor fills it.
        this.cbSize = Marshal.SizeOf(typeof(PrintPreviewControlEx.SCROLLINFO));
      }
      public SCROLLINFO(int mask, int min, int max, int page, int pos)
      {
        this.cbSize = Marshal.SizeOf(typeof(PrintPreviewControlEx.SCROLLINFO));
        this.fMask = mask;
        this.nMin = min;
        this.nMax = max;
        this.nPage = page;
        this.nPos = pos;
      }
    }

      /// <summary>
      /// Preview controller that counts pages as they start, so OnPaint can show progress. It can
      /// abort printing at the next page when asked.
      /// </summary>
      class MyPreviewPrintController : PreviewPrintController
      {
          private bool _cancel = false;
          private int _NoPage = 0;
          public int NoPage
          {
              get { return (_NoPage); }
          }

          public override void OnStartPrint(PrintDocument document, System.Drawing.Printing.PrintEventArgs e)
          {
              // Each print run starts uncancelled with its page count at zero.
              _cancel = false;
              _NoPage = 0;
              base.OnStartPrint(document, e);
          }

          public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
          {
            // A pending cancel marks the page cancelled and throws, which ends Print.
            // CalculatePageInfo catches the exception.
            if (_cancel) 
            {
              e.Cancel = true;
                throw new CancelException(false);
            }
  
            _NoPage++;
              return base.OnStartPage(document, e);
          }
          /// <summary>
          /// Only sets a flag; printing stops when the next page begins.
          /// </summary>
          public void Cancel()
          {
              _cancel = true;
          }
      }

    }
}
