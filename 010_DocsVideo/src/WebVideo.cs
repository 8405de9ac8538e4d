/*
 * Opens a fixed video help web page with Process.Start when its entry runs, ignoring Options and
 * Param, then raises EvPlugIn for any subscriber.
 */
using System;
using System.Diagnostics;
using PlugIns;

namespace DocsVideo
{
    internal class WebVideo : IPluggable
    {
        #region IPluggable Membres

        public event EventHandler EvPlugIn;

        public void RunPlug(PluginEntry Options, object Param)
        {
            Process.Start("http://www.editeur.example/solution-boutique-polaris/logicieldecaisse-demovideo/");
            if (EvPlugIn != null)
                EvPlugIn(this, EventArgs.Empty);
        }

        #endregion
    }
}
