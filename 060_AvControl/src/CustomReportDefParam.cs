/*
 * Shows a drop-down list of custom report definitions read from the definitions table, with a
 * first "(Standard)" entry that stands for the empty uid. The choice is held as a lowercase uid.
 * Before the list is loaded, SelectedUID keeps it in _Attente and returns it unchanged. Once
 * Charge has run, which happens when the handle is created, _Uids matches Items index by index and
 * SelectedUID converts between a uid and an index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using LoadResources;
using RepGestionSQL;

namespace AvControl
{
    /// <summary>
    /// Choix d'un format d'édition personnalisé (table definitions, hors graphiques) : SelectedUID
    /// est l'uid choisi ("" : aucun, le format standard).
    /// </summary>
    public class CustomReportDefParam : ComboBox
    {
        /// <summary>
        /// Matches Items index by index: index 0 is "" for the standard entry, and each later index
        /// holds the lowercase uid of the item at that position.
        /// </summary>
        private readonly List<string> _Uids = new List<string>();
        private string _Attente = "";
        private bool _Lu;

        public CustomReportDefParam()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>Base lue (par défaut celle du poste, LienSGBDM.SGBDM.ListeConnexions).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISqlConnectionsPool SqlPool
        {
            get { return _SqlPool ?? LienSGBDM.SGBDM.ListeConnexions; }
            set { _SqlPool = value; }
        }
        private ISqlConnectionsPool _SqlPool;

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SelectedUID
        {
            get { return _Lu && SelectedIndex >= 0 ? _Uids[SelectedIndex] : _Attente; }
            set
            {
                _Attente = (value ?? "").ToLower();
                // An unknown uid makes IndexOf return -1, which selects index 0, the standard
                // entry. For example, "ABC" not in the list selects "(Standard)" while _Attente
                // keeps "abc".
                if (_Lu) SelectedIndex = Math.Max(0, _Uids.IndexOf(_Attente));
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!DesignMode) Charge();
        }

        /// <summary>Relit les formats proposés, en gardant le choix.</summary>
        public void Charge()
        {
            // The choice is read before Items.Clear, because clearing resets SelectedIndex to -1
            // and the current selection would be lost.
            string choix = SelectedUID;
            List<string[]> lignes = new List<string[]>();
            new SQLDirectReader(SqlPool, "SELECT uid, def FROM definitions WHERE quarantaine = 0 AND enabled = 1 AND category <> 2 AND COALESCE(uid, '') <> '' ORDER BY uid")
                .OnData((r, res) =>
                {
                    while (res.DataReader.Read())
                        lignes.Add(new[] { Convert.ToString(res.DataReader.GetValue(0)).ToLower(), Titre(Convert.ToString(res.DataReader.GetValue(1)), Convert.ToString(res.DataReader.GetValue(0))) });
                }).Execute();
            Items.Clear();
            _Uids.Clear();
            _Uids.Add("");
            Items.Add(LoadPack.Translate("(Standard)"));
            foreach (string[] l in lignes)
            {
                _Uids.Add(l[0]);
                Items.Add(l[1]);
            }
            // _Lu is set first so that the setter below selects an item instead of only storing
            // the uid.
            _Lu = true;
            SelectedUID = choix;
        }

        // Titre de la définition (premier texte de son élément titre), sinon son uid.
        private static string Titre(string Def, string Uid)
        {
            try
            {
                XmlDocument d = new XmlDocument();
                d.LoadXml(Def);
                // Only a direct child of the root element is searched. An empty title, or a
                // definition that fails to parse, falls back to the uid.
                XmlNode t = d.DocumentElement.SelectSingleNode("titre");
                if (t != null && t.InnerText.Trim() != "") return t.InnerText.Trim();
            }
            catch (XmlException)
            {
            }
            return Uid;
        }
    }
}
