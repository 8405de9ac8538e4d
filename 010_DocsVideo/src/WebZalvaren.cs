/*
 * Launches a fixed web site address through Process.Start when run, ignoring Options and Param,
 * then notifies any EvPlugIn subscribers with empty event arguments.
 */
using System;
using System.Diagnostics;
using PlugIns;

namespace DocsVideo
{
    internal class WebZalvaren : IPluggable
    {
        #region IPluggable Membres

        public event EventHandler EvPlugIn;

        public void RunPlug(PluginEntry Options, object Param)
        {
            Process.Start("http://www.editeur.example");
            if (EvPlugIn != null)
                EvPlugIn(this, EventArgs.Empty);
        }

        #endregion
    }
}
