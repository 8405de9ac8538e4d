/*
 * Plugin type whose entries QueVeuxTuTA launches when a search finds nothing; its base gets an
 * empty name.
 */
using System;
using LoadResources;
using PlugIns;
using System.Windows.Forms;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using PlugIns.Addons;
using static LienSGBDM.SGBDM;

namespace LectureCodeBarres
{
    public class PluginLectureCode : PluginComportement
    {
        public PluginLectureCode(Type Type)
            : base("", Type)
        {
            // Rien
        }    
    }
}
