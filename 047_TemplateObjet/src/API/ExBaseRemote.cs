using System;
using System.Windows.Forms;

namespace TemplateObjet.API
{
    public static class ExBaseRemote
    {
        /// <summary>Lance Action sur le fil de la fenêtre, sans attendre ; sans fenêtre vivante, rien n'est lancé.</summary>
        public static void BeginInvokeForm(Form Form, Action Action)
        {
            if (Form == null || Form.IsDisposed || !Form.IsHandleCreated) return;
            Form.BeginInvoke(Action);
        }
    }
}
