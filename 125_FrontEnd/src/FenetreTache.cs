/*
 * Lets the user edit one plug-in's scheduled task and save it back to the service. The constructor
 * builds a settings control from the type named by the task. It then reads the saved tasks with a
 * CRON GET through Envoi and fills the control and the period from the entry with the same title.
 * Enregistrement reads the control, sends a CRON SAVE carrying the task as XML, lets the control
 * post its own data and closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using AvForm.VirtualForms;
using LienSGBDM;
using LoadResources;
using NetworkLayer.Comm;
using PlugIns;
using RepClient;
using RepClient.RepMessaging;
using RepDaemon;
using TemplateObjet;

namespace FrontEnd
{
    /// <summary>
    /// Réglage d'une tâche planifiée d'un plug-in : son contrôle de réglage (le type nommé par ArgsTypeName) montre
    /// les arguments que le service a enregistrés ; « Enregistrer » les rend au service (CRON SAVE) avec la période,
    /// et le service exécute la tâche à son heure.
    /// </summary>
    public class FenetreTache : VForm
    {
        private readonly PluginCronTache _Tache;
        private readonly Control _Reglage;
        /// <summary>
        /// Period in minutes; the maximum of 525600 is 365 days of minutes.
        /// </summary>
        private readonly NumericUpDown _Periode = new NumericUpDown { Name = "Periode", Maximum = 525600, Dock = DockStyle.Left };

        public FenetreTache(PluginCronTache Tache)
        {
            _Tache = Tache;
            // The named type must implement ICronConfControl and also derive from Control,
            // otherwise the cast below throws.
            Type TypeReglage = Type.GetType(Tache.ArgsTypeName, false);
            if (TypeReglage == null || !typeof(ICronConfControl).IsAssignableFrom(TypeReglage))
                throw new Exception(LoadPack.Translate("Contrôle de réglage introuvable : ") + Tache.ArgsTypeName);
            _Reglage = (Control)Activator.CreateInstance(TypeReglage);
            _Reglage.Dock = DockStyle.Fill;
            Text = Tache.Title;
            Size = new Size(700, 500);
            Panel Bas = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            Button Enregistrer = new Button { Name = "Enregistrer", Text = LoadPack.Translate("&Enregistrer"), Dock = DockStyle.Right };
            Enregistrer.Click += delegate { Enregistrement(); };
            Bas.Controls.AddRange(new Control[] { _Periode, new Label { Text = LoadPack.Translate("Période (minutes, 0 : à la demande)"), Dock = DockStyle.Left, AutoSize = true }, Enregistrer });
            // The Fill control is added before the bottom panel so the panel takes its docked
            // strip first and the settings do not lie under it.
            Controls.Add(_Reglage);
            Controls.Add(Bas);
            // A failed GET throws out of the constructor. With no saved entry of this title the
            // control gets "" and the period stays at 0.
            TachePlanifiee Enregistree = Envoi("GET", o => TachesPlanifiees.LoadFromXML(o.GetContentsStringReader())).Trouver(Tache.Title);
            ((ICronConfControl)_Reglage).LoadFromString(Enregistree == null ? "" : Enregistree.Args);
            if (Enregistree != null) _Periode.Value = Enregistree.Periode;
        }

        private T Envoi<T>(string Verbe, Func<RepMessage, T> Lecture)
        {
            RepMessage Reponse = SGBDM.Replicateur.Send(new ProgressTraitment(null, Text), VNWPacket.BuildQuery("CRON", Verbe));
            if (Reponse.AnswerCode != RepProtocol.OK) throw Reponse.GetException();
            return Lecture(Reponse);
        }

        private void Enregistrement()
        {
            ICronConfControl Reglage = (ICronConfControl)_Reglage;
            string Args = Reglage.SaveToString();
            // An empty result means the control refused its input, so nothing is sent and the
            // window stays open.
            if (Args == "")
                return;
            string NoProfil = Parametre.CurrentUser.Params.No_Profil;
            try
            {
                TachePlanifiee Tache = new TachePlanifiee { Nom = _Tache.Title, Args = Args, Periode = (int)_Periode.Value };
                // A profile number that does not parse leaves NoProfil at 0.
                int.TryParse(NoProfil, out Tache.NoProfil);
                Envoi("SAVE " + Tache.ToXml(), o => o);
                // PostData runs only after the service accepted the save; any exception on the way
                // is shown and the window stays open.
                Reglage.PostData(NoProfil);
                Close();
            }
            catch (Exception Except)
            {
                MessageBox.Show(this, Except.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
