using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using LoadResources;
using MelnoBex;
using NetworkLayer.Utilitaires;
using RepGestionBase.Utilitaire.TacheCron;
using TemplateObjet;

namespace ElneVel.LocalControls
{
    /// <summary>
    /// Réglage de l'envoi du travail d'une tâche : la méthode (dossier, FTP, courriel, message interne) parmi
    /// celles proposées (ConsiderOnly), puis ce qu'elle demande : dossier, adresse FTP, adresse et sujet du
    /// courriel, profils destinataires ; le nom du fichier (SaisieFilename) et la compression.
    /// </summary>
    public class SendWorkControl : VUserControl
    {
        private readonly VComboBox vMethode = new VComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Name = "vMethode" };
        private readonly VTextBox vChemin = new VTextBox { Name = "vChemin" }, vURL = new VTextBox { Name = "vURL" }, vEMail = new VTextBox { Name = "vEMail" },
            vSujet = new VTextBox { Name = "vSujet" }, vDestinataires = new VTextBox { Name = "vDestinataires" }, vNomFichier = new VTextBox { Name = "vNomFichier" };
        private readonly CheckBox vCompression = new CheckBox { Text = LoadPack.Translate("Compresser les fichiers (zip)"), Dock = DockStyle.Top, Name = "vCompression" };
        private readonly Dictionary<SendWorkMethods, Control> _Pages = new Dictionary<SendWorkMethods, Control>();
        private readonly Control _LigneNom;
        private bool _AutoName;

        public SendWorkControl()
        {
            _Pages[SendWorkMethods.FILE] = Page(Ligne("Dossier", vChemin));
            _Pages[SendWorkMethods.FTP] = Page(Ligne("Adresse (ftp://utilisateur:motdepasse@serveur/dossier)", vURL));
            _Pages[SendWorkMethods.MAIL] = Page(Ligne("Sujet", vSujet), Ligne("Adresse e-mail", vEMail));
            _Pages[SendWorkMethods.IMSG] = Page(Ligne("Profils destinataires (séparés par des virgules)", vDestinataires));
            _LigneNom = Ligne("Nom du fichier", vNomFichier);
            _LigneNom.Visible = false;
            foreach (Control c in _Pages.Values)
                Controls.Add(c);
            Controls.Add(vCompression);
            Controls.Add(_LigneNom);
            Controls.Add(vMethode);
            vMethode.SelectedIndexChanged += (s, e) => MontrePage();
            ConsiderOnly(SendWorkMethods.FILE | SendWorkMethods.FTP | SendWorkMethods.MAIL | SendWorkMethods.IMSG);
        }

        private static Control Ligne(string Libelle, Control Saisie)
        {
            Panel p = new Panel { Dock = DockStyle.Top, Height = 40 };
            Saisie.Dock = DockStyle.Top;
            p.Controls.Add(Saisie);
            p.Controls.Add(new Label { Text = LoadPack.Translate(Libelle), Dock = DockStyle.Top, Height = 16 });
            return p;
        }

        private static Control Page(params Control[] Lignes)
        {
            Panel p = new Panel { Dock = DockStyle.Top, AutoSize = true, Visible = false };
            p.Controls.AddRange(Lignes);
            return p;
        }

        private class ElementMethode
        {
            public readonly SendWorkMethods Methode;
            public ElementMethode(SendWorkMethods Methode) { this.Methode = Methode; }
            public override string ToString() { return EnumDescription.ReturnDescription(Methode); }
        }

        private void MontrePage()
        {
            foreach (KeyValuePair<SendWorkMethods, Control> p in _Pages)
                p.Value.Visible = p.Key == SelectedMethod;
        }

        /// <summary>Ne propose que ces méthodes (la méthode choisie reste si elle en est, sinon la première).</summary>
        public void ConsiderOnly(SendWorkMethods Methodes)
        {
            SendWorkMethods Avant = SelectedMethod;
            vMethode.Items.Clear();
            foreach (SendWorkMethods m in Enum.GetValues(typeof(SendWorkMethods)))
                if ((Methodes & m) != 0)
                    vMethode.Items.Add(new ElementMethode(m));
            SelectedMethod = Avant;
        }

        /// <summary>Méthode choisie (une méthode non proposée choisit la première proposée).</summary>
        [DefaultValue(SendWorkMethods.FILE)]
        public SendWorkMethods SelectedMethod
        {
            get { return vMethode.SelectedItem == null ? SendWorkMethods.FILE : ((ElementMethode)vMethode.SelectedItem).Methode; }
            set
            {
                int i = vMethode.Items.Count - 1;
                while (i > 0 && ((ElementMethode)vMethode.Items[i]).Methode != value)
                    i--;
                vMethode.SelectedIndex = vMethode.Items.Count > 0 ? i : -1;
                MontrePage();
            }
        }

        /// <summary>Dossier de dépôt (FILE).</summary>
        public string FilePath { get { return vChemin.Text; } set { vChemin.Text = value ?? ""; } }

        /// <summary>Adresse du serveur (FTP) ; une adresse vide donne une adresse vide.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public VNWURL URLAddress
        {
            get { return vURL.Text.Trim() == "" ? new VNWURL() : VNWURL.FromString(vURL.Text); }
            set { vURL.Text = value == null || value.Host == "" ? "" : value.ToString(); }
        }

        /// <summary>Adresse(s) du courriel (MAIL).</summary>
        public string EMail { get { return vEMail.Text; } set { vEMail.Text = value ?? ""; } }

        /// <summary>Sujet du courriel (MAIL).</summary>
        public string Subject { get { return vSujet.Text; } set { vSujet.Text = value ?? ""; } }

        /// <summary>Profils destinataires du message interne (IMSG).</summary>
        public string Destinataires { get { return vDestinataires.Text; } set { vDestinataires.Text = value ?? ""; } }

        /// <summary>Nom du fichier envoyé.</summary>
        public string Filename { get { return vNomFichier.Text; } set { vNomFichier.Text = value ?? ""; } }

        /// <summary>Le nom du fichier est donné par la tâche : il n'est pas saisi.</summary>
        public bool AutoName
        {
            get { return _AutoName; }
            set { _AutoName = value; vNomFichier.ReadOnly = value; }
        }

        /// <summary>Montre la saisie du nom du fichier.</summary>
        [DefaultValue(false)]
        public bool SaisieFilename { get { return _LigneNom.Visible; } set { _LigneNom.Visible = value; } }

        /// <summary>Compression des fichiers envoyés.</summary>
        public bool Compression { get { return vCompression.Checked; } set { vCompression.Checked = value; } }

        /// <summary>La compression est imposée : sa case ne se change pas.</summary>
        [DefaultValue(false)]
        public bool ForceEtatCompression { get { return !vCompression.Enabled; } set { vCompression.Enabled = !value; } }
    }
}
