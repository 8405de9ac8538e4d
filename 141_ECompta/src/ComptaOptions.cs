/*
 * Edits the arguments of the accounting export task as a two-column form of labels and inputs.
 * LoadFromString turns the saved XML into a CronArgsCompta and spreads it over the inputs.
 * SaveToString gathers the inputs into a new CronArgsCompta and returns its XML, or "" when a
 * store number is not a number, which the task window takes as a reason not to save. The journal
 * checklist and _ListeJournaux share indices, so both methods map checked rows to journals by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvForm.VirtualForms;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepCommon;
using valsaNo;

namespace ECompta
{
    /// <summary>
    /// Réglage de la tâche « Exportation comptabilité » (CronArgsCompta), nommé par l'entrée du plug-in
    /// « ECompta.ComptaOptions, ECompta ».
    /// </summary>
    public class ComptaOptions : UserControl, ICronConfControl
    {
        private readonly TextBox _URL = new TextBox { Name = "URL" }, _EmailAddress = new TextBox { Name = "EmailAddress" }, _EmailSubject = new TextBox { Name = "EmailSubject" },
            _Extension = new TextBox { Name = "Extension" }, _FormatDate = new TextBox { Name = "FormatDate" }, _Monnaies = new TextBox { Name = "Monnaies" }, _ListeMagasin = new TextBox { Name = "ListeMagasin" };
        private readonly ComboBox _Format = new ComboBox { Name = "Format", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckedListBox _Journaux = new CheckedListBox { Name = "ListJournaux", Height = 100 };
        private readonly CheckBox _UTF8 = new CheckBox { Name = "UTF8" }, _Entete = new CheckBox { Name = "Entete" }, _EntVte = new CheckBox { Name = "EntVte" },
            _RemiseReg = new CheckBox { Name = "RemiseReg" }, _IncludeFCJRegl = new CheckBox { Name = "IncludeFCJRegl" }, _ForceExport = new CheckBox { Name = "ForceExport" };
        private readonly DateTimePicker _DateDeb = new DateTimePicker { Name = "DateDeb" }, _DateFin = new DateTimePicker { Name = "DateFin" };

        /// <summary>Journaux proposés, sous les noms du choix de la tâche.</summary>
        private static readonly JournauxCompta[] _ListeJournaux = { JournauxCompta.ventes, JournauxCompta.frais, JournauxCompta.reglements, JournauxCompta.factures_non_ventes, JournauxCompta.tous_doc_vente, JournauxCompta.especes };

        public ComptaOptions()
        {
            // With two columns, the grid places each label and its input on one row, because
            // Ajouter adds them in pairs.
            TableLayoutPanel Grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            // Valeurs posées ici (pas de DataSource, lié seulement à l'affichage) : le format lu avant reste choisi
            foreach (object f in Enum.GetValues(typeof(FormatCompta)))
                _Format.Items.Add(f);
            // Item i of the checklist is _ListeJournaux[i]; changing this array changes both the
            // display and the mapping used by LoadFromString and SaveToString.
            foreach (JournauxCompta j in _ListeJournaux)
                _Journaux.Items.Add(Enum.GetName(typeof(JournauxCompta), j));
            Ajouter(Grille, "Envoi (ftp://... ou dossier)", _URL);
            Ajouter(Grille, "Adresse e-mail", _EmailAddress);
            Ajouter(Grille, "Sujet du message", _EmailSubject);
            Ajouter(Grille, "Journaux", _Journaux);
            Ajouter(Grille, "Format", _Format);
            Ajouter(Grille, "Extension du fichier", _Extension);
            Ajouter(Grille, "Format des dates", _FormatDate);
            Ajouter(Grille, "Monnaie", _Monnaies);
            Ajouter(Grille, "Magasins (n° séparés par des virgules)", _ListeMagasin);
            Ajouter(Grille, "UTF-8", _UTF8);
            Ajouter(Grille, "Ligne de titre", _Entete);
            Ajouter(Grille, "Une écriture par vente", _EntVte);
            Ajouter(Grille, "Remises en règlement", _RemiseReg);
            Ajouter(Grille, "Inclure les règlements hors vente", _IncludeFCJRegl);
            Ajouter(Grille, "Réexporter la période", _ForceExport);
            Ajouter(Grille, "Du", _DateDeb);
            Ajouter(Grille, "Au", _DateFin);
            Controls.Add(Grille);
        }

        private static void Ajouter(TableLayoutPanel Grille, string Libelle, Control Controle)
        {
            Controle.Dock = DockStyle.Fill;
            Grille.Controls.Add(new Label { Text = LoadPack.Translate(Libelle), AutoSize = true });
            Grille.Controls.Add(Controle);
        }

        public void LoadFromString(string XML)
        {
            // A null parse result, such as for the empty string the task window passes when no
            // task is saved, falls back to default arguments.
            CronArgsCompta a = CronArgsCompta.LoadFromXML(XML) ?? new CronArgsCompta();
            _URL.Text = a.URL.Host == "" ? a.URL.Path : a.URL.ToString();
            _EmailAddress.Text = a.EmailAddress;
            _EmailSubject.Text = a.EmailSubject;
            _Extension.Text = a.Extension;
            _FormatDate.Text = a.FormatDate;
            _Monnaies.Text = a.Monnaies;
            _ListeMagasin.Text = string.Join(",", a.ListeMagasin);
            // This selection works because the items are the boxed enum values themselves,
            // compared by value.
            _Format.SelectedItem = a.Format;
            // Each row is checked when its journal is in the saved list. Saved journals outside
            // _ListeJournaux are not shown and are lost on the next save.
            for (int i = 0; i < _ListeJournaux.Length; i++)
                _Journaux.SetItemChecked(i, a.ListJournaux.Contains(_ListeJournaux[i]));
            _UTF8.Checked = a.UTF8;
            _Entete.Checked = a.Entete;
            _EntVte.Checked = a.EntVte;
            _RemiseReg.Checked = a.RemiseReg;
            _IncludeFCJRegl.Checked = a.IncludeFCJRegl;
            _ForceExport.Checked = a.ForceExport;
            // DateTimePicker rejects values outside its MinDate..MaxDate range, so a saved date
            // outside that range throws here.
            _DateDeb.Value = a.DateDeb;
            _DateFin.Value = a.DateFin;
        }

        /// <summary>Les arguments saisis ; "" quand un n° de magasin n'est pas un nombre.</summary>
        public string SaveToString()
        {
            // A format must be selected, since an empty selection cannot be unboxed to
            // FormatCompta. Dates keep only their day part.
            CronArgsCompta a = new CronArgsCompta
            {
                URL = _URL.Text.Contains("://") ? VNWURL.FromString(_URL.Text) : new VNWURL { Path = _URL.Text }, EmailAddress = _EmailAddress.Text, EmailSubject = _EmailSubject.Text, Extension = _Extension.Text,
                FormatDate = _FormatDate.Text, Monnaies = _Monnaies.Text, Format = (FormatCompta)_Format.SelectedItem, UTF8 = _UTF8.Checked, Entete = _Entete.Checked,
                EntVte = _EntVte.Checked, RemiseReg = _RemiseReg.Checked, IncludeFCJRegl = _IncludeFCJRegl.Checked, ForceExport = _ForceExport.Checked,
                DateDeb = _DateDeb.Value.Date, DateFin = _DateFin.Value.Date, ListJournaux = new List<JournauxCompta>()
            };
            // CheckedIndices come in ascending order, so the journal list follows the order of
            // _ListeJournaux, not the order of checking.
            foreach (int i in _Journaux.CheckedIndices)
                a.ListJournaux.Add(_ListeJournaux[i]);
            // Commas, semicolons and spaces all separate numbers, and empty pieces are dropped.
            // For example, "12, 15;x" gives 12 and 15, then x fails and the whole save returns "".
            foreach (string n in _ListeMagasin.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long No;
                if (!long.TryParse(n, out No))
                    return "";
                a.ListeMagasin.Add(No);
            }
            return a.ToXml();
        }

        /// <summary>Rien de ces réglages ne dépend du profil.</summary>
        public void PostData(string NoProfil)
        {
        }
    }
}
