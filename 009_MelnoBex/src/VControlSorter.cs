/*
 * Lays out a vertical list of titled controls that the user can reorder. AddItem wraps each
 * control in a VGroupBox with up and down buttons. It records the control in two dictionaries, one
 * keyed by title and one by order index, and the group box's Tag holds that same index. The button
 * handlers and UpItem/DownItem swap an item with its neighbour in the dictionary and in both Tags,
 * then redo the layout and raise OrderChanged. ComputeControlsHeight shares the sorter's height
 * evenly among the items in index order; it runs on resize and after items are added, removed or
 * reordered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex
{
    public class VControlSorter : VUserControl
    {
        /// <summary>
        /// Horizontal offset of each group box inside the sorter.
        /// </summary>
        const int _Margin = 5;
        const int _ButtonWidth = 20;
        const int _NewItemHeight = 60;

        /// <summary>
        /// A public delegate field rather than an event, so any caller can assign or replace it.
        /// Only the up/down handlers and UpItem/DownItem raise it; AddItem, RemoveItem and SetOrdre
        /// do not.
        /// </summary>
        public EventHandler OrderChanged = null;

        /// <summary>
        /// Maps each order index to the inner control, not to its group box, which is reached
        /// through Parent. Keys are expected to run from 0 to _LastOrder - 1 with no gap, because
        /// ComputeControlsHeight and GetTitlesByOrder read every one of them.
        /// </summary>
        Dictionary<int, Control> _ItemsByOrder = new Dictionary<int, Control>();
        Dictionary<string, Control> _ItemsByTitle = new Dictionary<string, Control>();
        /// <summary>
        /// Number of items, which is also the next order index to hand out.
        /// </summary>
        int _LastOrder = 0;
        private System.ComponentModel.IContainer components = null;

        public VControlSorter()
            : base()
        {
            InitializeComponent();
        }

        public void AddItem(Control Ctrl, string Title)
        {
            // A title already present is ignored, so titles stay unique keys and a second control
            // under the same title is never shown.
            if (_ItemsByTitle.ContainsKey(Title)) return;

            VGroupBox vg = new VGroupBox();
            vg.Text = Title;
            vg.Width = this.Width - 10;
            vg.Location = new System.Drawing.Point(_Margin, _Margin);
            vg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Post-increment: the new box takes the current count as its index (0 for the first
            // item), and then the counter moves on.
            vg.Tag = _LastOrder++;
            _ItemsByOrder.Add((int)vg.Tag, Ctrl);
            _ItemsByTitle.Add(Title, Ctrl);
            Ctrl.Width = vg.Width - _ButtonWidth - 14;
            Ctrl.Height = 28;
            Ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Ctrl.Location = new System.Drawing.Point(6, 16);
            // Ctrl must be the first child of the group box, because the click handlers find it as
            // Parent.Controls[0].
            vg.Controls.Add(Ctrl);

            VButton buttonUp = new VButton();
            buttonUp.ImageFromIconPack = "FlecheUp";
            buttonUp.Location = new Point(vg.Width - 4 - _ButtonWidth, _Margin + 10);
            buttonUp.Size = new Size(_ButtonWidth, 24);
            buttonUp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonUp.Click += new EventHandler(buttonUp_Click);

            VButton buttonDown = new VButton();
            // The down button is placed using the box's default height and anchored to the bottom,
            // so it follows the bottom edge when ComputeControlsHeight later resizes the box.
            buttonDown.Location = new Point(vg.Width - 4 - _ButtonWidth, vg.Height - 30);
            buttonDown.ImageFromIconPack = "FlecheDown";
            buttonDown.Size = new Size(_ButtonWidth, 24);
            buttonDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonDown.Click += new System.EventHandler(buttonDown_Click);

            vg.Controls.Add(buttonUp);
            vg.Controls.Add(buttonDown);

            this.Controls.Add(vg);

            Ctrl.Refresh();

            // The box was placed at (_Margin, _Margin); this call gives it its real height and
            // position along with all the others.
            ComputeControlsHeight();
        }
        public void SetOrdre(List<string> OrderedTitles)
        {
            // Only the order map is rebuilt. Titles missing from OrderedTitles get no index,
            // unknown titles are skipped, and _LastOrder keeps its value. Example: items A, B, C
            // given as C, A, B end up as C 0, A 1, B 2.
            _ItemsByOrder.Clear();
            int i = 0;
            foreach (string Title in OrderedTitles)
            {
                if (_ItemsByTitle.ContainsKey(Title))
                {
                    Control c = _ItemsByTitle[Title];
                    c.Parent.Tag = i++;
                    _ItemsByOrder.Add((int)c.Parent.Tag, c);
                }
            }
            ComputeControlsHeight();
        }

        void buttonDown_Click(object sender, EventArgs e)
        {
            VButton buttonDown = (VButton)sender;
            // The sender's Parent is the group box, whose Tag holds the item's order index.
            int order = (int)buttonDown.Parent.Tag;
            // The last item (index _LastOrder - 1) has no lower neighbour, so the click does
            // nothing.
            if (order < _LastOrder - 1)
            {
                buttonDown.Parent.Tag = order + 1;

                Control c2 = _ItemsByOrder[order + 1];
                // Swap: the clicked item takes index order + 1 and the item that held it moves up
                // to order, with both Tags kept in step with the dictionary.
                _ItemsByOrder[order + 1] = buttonDown.Parent.Controls[0];
                _ItemsByOrder[order] = (Control)c2;
                c2.Parent.Tag = order;

                ComputeControlsHeight();
                if (OrderChanged != null) OrderChanged(this, new EventArgs());
            }
        }

        void buttonUp_Click(object sender, EventArgs e)
        {
            VButton buttonUp = (VButton)sender;
            int order = (int)buttonUp.Parent.Tag;

            // Index 0 is already at the top, so the click does nothing.
            if (order > 0)
            {
                buttonUp.Parent.Tag = order - 1;

                Control c2 = _ItemsByOrder[order - 1];
                _ItemsByOrder[order - 1] = buttonUp.Parent.Controls[0];
                _ItemsByOrder[order] = (Control)c2;
                c2.Parent.Tag = order;

                ComputeControlsHeight();
                if (OrderChanged != null) OrderChanged(this, new EventArgs());
            }
        }

        public void RemoveItem(string Title)
        {
            if (_ItemsByTitle.ContainsKey(Title))
            {
                Control c = _ItemsByTitle[Title];
                // Example: removing index 1 of four items shifts indexes 2 and 3 down to 1 and 2,
                // and _LastOrder drops to 3.
                int Order = (int)c.Parent.Tag;
                // Removing the group box takes the control and both of its buttons off the sorter.
                this.Controls.Remove(c.Parent);
                _ItemsByTitle.Remove(Title);
                _ItemsByOrder.Remove(Order);

                // on décale les orders
                for (int i = Order + 1; i < _LastOrder; i++)
                {
                    // A dictionary key cannot be renamed, so each entry is removed and re-added
                    // one lower, and its Tag follows.
                    Control c1 = _ItemsByOrder[i];
                    _ItemsByOrder.Remove(i);
                    _ItemsByOrder.Add(i - 1, c1);
                    c1.Parent.Tag = i - 1;
                }

                _LastOrder--;

                ComputeControlsHeight();
            }
        }

        public void UpItem(string Title)
        {
            if (_ItemsByTitle.ContainsKey(Title))
            {
                // Same swap as the up button, but the item is found by title.
                Control c = _ItemsByTitle[Title];

                int Order = (int)c.Parent.Tag;

                if (Order > 0)
                {
                    Control c2 = _ItemsByOrder[Order - 1];
                    _ItemsByOrder[Order - 1] = c;
                    c.Parent.Tag = Order - 1;
                    _ItemsByOrder[Order] = (Control)c2;
                    c2.Parent.Tag = Order;

                    ComputeControlsHeight();

                    if (OrderChanged != null) OrderChanged(this, new EventArgs());
                }
            }
        }
        public void DownItem(string Title)
        {
            if (_ItemsByTitle.ContainsKey(Title))
            {
                Control c = _ItemsByTitle[Title];
                int Order = (int)c.Parent.Tag;

                if (Order < _LastOrder - 1)
                {
                    Control c2 = _ItemsByOrder[Order + 1];
                    _ItemsByOrder[Order + 1] = c;
                    c.Parent.Tag = Order + 1;
                    _ItemsByOrder[Order] = (Control)c2;
                    c2.Parent.Tag = Order;

                    ComputeControlsHeight();

                    if (OrderChanged != null) OrderChanged(this, new EventArgs());
                }
            }
        }

        public List<string> GetTitlesByOrder()
        {
            List<string> Result = new List<string>();
            for (int i = 0; i < _LastOrder; i++)
                Result.Add(_ItemsByOrder[i].Parent.Text);
            return Result;
        }

        void ComputeControlsHeight()
        {
            // With no items there is nothing to place, and the division below would be by zero.
            if (_ItemsByOrder.Count == 0) return;
            // Example: a height of 397 with three items gives 132 per box (integer division),
            // inner controls 110 high, and boxes at y = 2, 134 and 266.
            int Height = this.Height / _ItemsByOrder.Count;
            int y = 2;
            for (int i = 0; i < _LastOrder; i++)
            {
                Control c = _ItemsByOrder[i];
                c.Parent.Height = Height;
                // 22 pixels of each box are left for the caption and the box edges.
                c.Height = Height - 22;
                c.Invalidate();
                c.Parent.Location = new Point(_Margin, y);
                y += Height;
            }
        }

        void VControlSorter_Resize(object sender, EventArgs e)
        {
            // Hooked to Resize in InitializeComponent, so the boxes re-share the height whenever
            // the sorter changes size.
            ComputeControlsHeight();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Control's own disposal also disposes child controls, so the group boxes and their
            // contents go with the sorter.
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // VControlSorter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "VControlSorter";
            this.Size = new System.Drawing.Size(326, 397);
            this.Resize += new System.EventHandler(this.VControlSorter_Resize);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
