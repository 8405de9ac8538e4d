/*
 * A ContextMenuStrip subclass that adds no behaviour; its constructor only calls the base.
 */
using System.Windows.Forms;

namespace MelnoBex
{
    public class VContextMenuStrip : ContextMenuStrip
    {
        public VContextMenuStrip()
            : base()
        {
        }
    }

}
