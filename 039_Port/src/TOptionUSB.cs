/*
 * USB version of the port option. It turns printing on through IsParametrage, builds a USB port
 * from itself, maps to the Usb handler entries, and edits DiversUSB through SaisieParamUSB,
 * passing that form's ApresParentReactive event on as its own.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using LoadResources;



namespace Port
{
    [Serializable]
    public class TOptionUSB : TOptionPort
    {

        public override IPort CreatePort()
        {
            return new USB(this);
        }
        public override bool IsParametrage
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Holds the text chosen in SaisieParamUSB. The untranslated default matches the dialog's
        /// translated first item only if Translate returns "Aucun" unchanged.
        /// </summary>
        public string DiversUSB = "Aucun";

        public TOptionUSB()
        {
            TypeDePort = Port.TypeDePort.USB;
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("Pilote USB {0}", DiversUSB);
        }

        public override void Param(Form Parent)
        {
            SaisieParamUSB s = new SaisieParamUSB(this);
            s.ApresParentReactive += new EventHandler(s_ApresParentReactive);
            s.ShowOwned(Parent);
        }

        void s_ApresParentReactive(object sender, EventArgs e)
        {
            OnApresParentReactive();
        }

        public override TypePortParam TypePortParam
        {
            get
            {
                return TypePortParam.Usb;
            }
        }
    }
}
