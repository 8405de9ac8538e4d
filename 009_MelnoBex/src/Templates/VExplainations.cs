/*
 * A fixed-style explanatory label. The constructor calls SetProperties, which writes image and
 * text alignment, a Highlight foreground, a Control background and ColorFix onto the base VLabel.
 * Each public property shown shadows its base with new, is hidden from the property grid and has
 * an empty setter, so assignments made through a VExplainations reference are ignored and the look
 * comes only from SetProperties. Code that holds the object as a VLabel or Control still reaches
 * the base setters.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex.Templates
{
    public class VExplainations : VLabel
    {

        [Browsable(false)]
        public new ContentAlignment ImageAlign
        {
            get { return base.ImageAlign; }
            set { }
        }
        [Browsable(false)]
        public new string AccessibleDescription
        {
            get { return base.AccessibleDescription; }
            set { }
        }
        [Browsable(false)]
        public new string AccessibleName
        {
            get { return base.AccessibleName; }
            set { }
        }
        [Browsable(false)]
        public new AccessibleRole AccessibleRole
        {
            get { return base.AccessibleRole; }
            set { }
        }
        [Browsable(false)]
        public new Image Image
        {
            get { return base.Image; }
            set { }
        }
        [Browsable(false)]
        public new Image BackgroundImage
        {
            get { return base.BackgroundImage; }
            set { }
        }
        [Browsable(false)]
        public new int ImageIndex
        {
            get { return base.ImageIndex; }
            set { }
        }
        [Browsable(false)]
        public new ContentAlignment TextAlign
        {
            get { return base.TextAlign; }
            set { }
        }
        [Browsable(false)]
        public new Color BackColor
        {
            get { return base.BackColor; }
            set { }
        }
        [Browsable(false)]
        public new Color ForeColor
        {
            get { return base.ForeColor; }
            set { }
        }
        [Browsable(false)]
        public new Font Font
        {
            get { return base.Font; }
            set { }
        }
        [Browsable(false)]
        public new ImageList ImageList
        {
            get { return base.ImageList; }
            set { }
        }
        [Browsable(false)]
        public new bool ColorFix
        {
            get { return base.ColorFix; }
            set { }
        }
        /// <summary>
        /// The style is applied at construction, so every new instance starts with it; there is no
        /// template type to choose.
        /// </summary>
        public VExplainations()
        {
            SetProperties();
        }

        /// <summary>
        /// Writes go through base because every shadowing setter in this class is empty; assigning
        /// ImageAlign or ForeColor without base would do nothing.
        /// </summary>
        protected void SetProperties()
        {
            base.ImageAlign = ContentAlignment.TopLeft;
            base.TextAlign = ContentAlignment.MiddleLeft;
            // These system colours follow the Windows colour settings, not the CurrentUser theme
            // colour that MetroColor uses.
            base.ForeColor = SystemColors.Highlight;
            base.BackColor = SystemColors.Control;
            base.ColorFix = true;
        }
    }
}
