/*
 * Opens a fixed documentation web page with Process.Start, ignoring both arguments. EvPlugIn is
 * raised only after that call returns, so an exception skips it.
 */
using System;
using System.Diagnostics;
using PlugIns;

namespace DocsVideo
{
    internal class WebWiki : IPluggable
    {
        #region IPluggable Membres

        public event EventHandler EvPlugIn;

        public void RunPlug(PluginEntry Options, object Param)
        {
            Process.Start("http://www.liens-editeur.example/doc");
            if (EvPlugIn != null)
                EvPlugIn(this, EventArgs.Empty);
        }

        #endregion
    }
}
