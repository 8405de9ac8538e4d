/*
 * Builds, by reflection, an editing screen for the task arguments T and turns it back into XML.
 * LoadFromString parses the XML, lays out a two-column grid with one label and one editor per
 * member, and keeps one combined read-back function. SaveToString runs that function, which writes
 * each editor's value back into the kept object and fails on an unreadable value, then serializes.
 * Editer picks the editor from the member's type; lists of objects and nested objects go through
 * EditerListe and EditerObjet, which reuse Disposer for their own members. Proposer only affects
 * editors built by a later LoadFromString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using LoadResources;
using NetworkLayer.Utilitaires;
using TemplateObjet;

namespace AvForm.VirtualForms
{
    /// <summary>
    /// Contrôle de réglage d'une tâche planifiée dont les arguments sont la classe T : chaque membre public que
    /// le XML écrit (champ, propriété lue et écrite) est montré sous son nom : case à cocher (bool), liste (enum),
    /// date, zone de texte (texte, nombre, adresse VNWURL, liste de textes ou de nombres séparés par des virgules),
    /// tableau (liste d'objets : une ligne par objet), cadre (objet, avec le choix de sa classe quand le XML en
    /// admet plusieurs par XmlInclude). Les arguments lus sont gardés : ce que l'écran ne montre pas est rendu tel quel.
    /// </summary>
    public class CronConfControl<T> : UserControl, ICronConfControl where T : SerializableXml<T>, new()
    {
        /// <summary>
        /// Editors write into this object in place, so members that get no editor keep the values
        /// read from the XML.
        /// </summary>
        private T _Args;
        /// <summary>
        /// Combined read-back from the last LoadFromString; null until the first load.
        /// </summary>
        private Func<bool> _Lecture;
        private readonly Dictionary<string, string[]> _Propositions = new Dictionary<string, string[]>();

        /// <summary>Le texte du membre Membre se choisit parmi Valeurs (ou se saisit).</summary>
        protected void Proposer(string Membre, params string[] Valeurs)
        {
            // Overwrites earlier choices for the same name; the key is a bare member name, so a
            // nested member with that name gets the same choices.
            _Propositions[Membre] = Valeurs;
        }

        public void LoadFromString(string XML)
        {
            // When the loader gives null, a fresh T with its default values is edited instead.
            _Args = SerializableXml<T>.LoadFromXML(XML) ?? new T();
            // Drops the previous grid, so a second load replaces the screen instead of adding to
            // it.
            Controls.Clear();
            TableLayoutPanel Grille = NouvelleGrille();
            AutoScroll = true;
            _Lecture = Disposer(Grille, _Args);
            Controls.Add(Grille);
        }

        /// <summary>Les arguments saisis ; "" quand une valeur ne se lit pas (nombre, adresse).</summary>
        public string SaveToString()
        {
            // Without a prior load _Lecture is null; loading "" first builds the editors from a
            // new T so there is something to read back.
            if (_Args == null)
                LoadFromString("");
            // The editors hold the user's changes until this read-back, which must come before
            // ToXml.
            return _Lecture() ? _Args.ToXml() : "";
        }

        /// <summary>Rien de ces arguments ne dépend du profil : ils vont au service avec la tâche.</summary>
        public void PostData(string NoProfil)
        {
        }

        private static TableLayoutPanel NouvelleGrille()
        {
            // Controls are added in pairs, label then editor, so each pair fills one row.
            TableLayoutPanel Grille = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return Grille;
        }

        /// <summary>Montre les membres d'Objet dans Grille ; rend la lecture qui les y remet.</summary>
        private Func<bool> Disposer(TableLayoutPanel Grille, object Objet)
        {
            // A member with no editor gets no label and no read-back.
            List<Func<bool>> Lectures = new List<Func<bool>>();
            foreach (MemberInfo m in Membres(Objet.GetType()))
            {
                Control Editeur;
                Func<bool> Lecture = Editer(m, Objet, out Editeur);
                if (Lecture == null)
                    continue;
                Editeur.Name = m.Name;
                Grille.Controls.Add(new Label { Text = LoadPack.Translate(m.Name), AutoSize = true, Anchor = AnchorStyles.Left });
                Grille.Controls.Add(Editeur);
                Lectures.Add(Lecture);
            }
            // TrueForAll stops at the first false, so later members are not written back; the
            // false still makes SaveToString return "".
            return () => Lectures.TrueForAll(l => l());
        }

        /// <summary>Membres écrits par le XML : champs, puis propriétés lues et écrites, sauf XmlIgnore.</summary>
        private static List<MemberInfo> Membres(Type t)
        {
            // Read-only fields are left out, as are properties without a public setter or with
            // index parameters below.
            List<MemberInfo> l = new List<MemberInfo>();
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsInitOnly && !f.IsDefined(typeof(XmlIgnoreAttribute), true))
                    l.Add(f);
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(XmlIgnoreAttribute), true))
                    l.Add(p);
            return l;
        }

        private static Type TypeDe(MemberInfo m)
        {
            return m is FieldInfo ? ((FieldInfo)m).FieldType : ((PropertyInfo)m).PropertyType;
        }

        private static object Lire(MemberInfo m, object Objet)
        {
            return m is FieldInfo ? ((FieldInfo)m).GetValue(Objet) : ((PropertyInfo)m).GetValue(Objet, null);
        }

        private static void Ecrire(MemberInfo m, object Objet, object Valeur)
        {
            if (m is FieldInfo) ((FieldInfo)m).SetValue(Objet, Valeur);
            else ((PropertyInfo)m).SetValue(Objet, Valeur, null);
        }

        private static bool Simple(Type t)
        {
            // Nullable types are unwrapped, so int? counts as simple; bool? therefore gets a text
            // box, not a check box.
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t == typeof(string) || t.IsPrimitive || t == typeof(decimal) || t.IsEnum;
        }

        private static string Texte(object Valeur)
        {
            // Same culture as the parsing in Valeur, so a decimal shown as "1,5" in a French
            // culture reads back as 1.5.
            return Convert.ToString(Valeur, CultureInfo.CurrentCulture);
        }

        /// <summary>La valeur de type t écrite dans Texte ; faux si elle ne s'y lit pas.</summary>
        private static bool Valeur(string Texte, Type t, out object Valeur)
        {
            Type Base = Nullable.GetUnderlyingType(t) ?? t;
            // Strings are taken as typed, without trimming.
            Valeur = Texte;
            if (t == typeof(string))
                return true;
            Valeur = null;
            Texte = Texte.Trim();
            // Empty text is valid only for a Nullable type and gives null: for int? Base is int,
            // which differs from t, so true; for int, false.
            if (Texte == "")
                return Base != t;
            try
            {
                // Enum names are matched ignoring case.
                Valeur = Base.IsEnum ? Enum.Parse(Base, Texte, true) : Convert.ChangeType(Texte, Base, CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception Except) when (Except is FormatException || Except is OverflowException || Except is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>L'éditeur du membre m d'Objet et sa lecture ; null pour un membre que l'écran ne montre pas.</summary>
        private Func<bool> Editer(MemberInfo m, object Objet, out Control Editeur)
        {
            Type t = TypeDe(m), Base = Nullable.GetUnderlyingType(t) ?? t;
            object v = Lire(m, Objet);
            Editeur = null;
            if (t == typeof(bool))
            {
                // Only a plain bool reaches here, so v cannot be null.
                CheckBox c = new CheckBox { Checked = (bool)v };
                Editeur = c;
                return () => { Ecrire(m, Objet, c.Checked); return true; };
            }
            if (Base.IsEnum)
            {
                ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
                foreach (object e in Enum.GetValues(Base))
                    c.Items.Add(e);
                // A null value from a nullable enum leaves the list with no selection.
                c.SelectedItem = v;
                Editeur = c;
                return () => { Ecrire(m, Objet, c.SelectedItem); return true; };
            }
            if (Base == typeof(DateTime))
            {
                // The tick box appears only for a nullable date; unticked, the read-back writes
                // null.
                DateTimePicker c = new DateTimePicker { ShowCheckBox = Base != t, Value = v == null ? DateTime.Today : (DateTime)v };
                c.Checked = v != null;
                Editeur = c;
                return () => { Ecrire(m, Objet, c.ShowCheckBox && !c.Checked ? null : (object)c.Value); return true; };
            }
            if (t == typeof(VNWURL))
            {
                // Comme les autres réglages : un dossier s'écrit seul, une adresse « protocole://... » entière
                VNWURL u = (VNWURL)v;
                // An address with neither protocol nor host is shown as its path alone; any other
                // as its full text.
                TextBox c = new TextBox { Text = u == null ? "" : u.Protocol == "" && u.Host == "" ? u.Path : u.ToString(), Width = 400 };
                Editeur = c;
                return () =>
                {
                    // An address that was null and is left empty stays null.
                    if (u == null && c.Text == "")
                        return true;
                    try
                    {
                        // Text containing "://" is parsed as a whole address, anything else
                        // becomes a path only; a FormatException fails the whole save.
                        Ecrire(m, Objet, c.Text.Contains("://") ? VNWURL.FromString(c.Text) : new VNWURL { Path = c.Text });
                        return true;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                };
            }
            if (Simple(t))
            {
                string[] Valeurs;
                Control c = new TextBox();
                // A member named in Proposer gets an editable drop-down instead of a plain text
                // box.
                if (_Propositions.TryGetValue(m.Name, out Valeurs))
                {
                    ComboBox Choix = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
                    Choix.Items.AddRange(Valeurs);
                    c = Choix;
                }
                c.Width = 250;
                c.Text = Texte(v);
                Editeur = c;
                return () =>
                {
                    object x;
                    if (!Valeur(c.Text, t, out x))
                        return false;
                    Ecrire(m, Objet, x);
                    return true;
                };
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type Element = t.GetGenericArguments()[0];
                // A null list is shown as empty; the member only receives a list when the
                // read-back runs.
                IList Liste = (IList)v ?? (IList)Activator.CreateInstance(t);
                if (Simple(Element))
                {
                    // Liste de valeurs : séparées par des virgules
                    List<string> Textes = new List<string>();
                    foreach (object o in Liste)
                        Textes.Add(Texte(o));
                    TextBox c = new TextBox { Text = string.Join(",", Textes), Width = 400 };
                    Editeur = c;
                    return () =>
                    {
                        IList Nouvelle = (IList)Activator.CreateInstance(t);
                        // Both ',' and ';' separate; "1; 2,,3" for List<int> gives 1, 2, 3. One
                        // bad entry fails the whole save.
                        foreach (string s in c.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            object x;
                            if (s.Trim() == "")
                                continue;
                            if (!Valeur(s.Trim(), Element, out x))
                                return false;
                            Nouvelle.Add(x);
                        }
                        Ecrire(m, Objet, Nouvelle);
                        return true;
                    };
                }
                return EditerListe(m, Objet, Liste, Element, out Editeur);
            }
            // Null objects, structs that are not simple, and other collections get no editor and
            // keep their read values.
            if (v == null || !t.IsClass || typeof(IEnumerable).IsAssignableFrom(t))
                return null;
            return EditerObjet(m, Objet, v, out Editeur);
        }

        /// <summary>Liste d'objets : un tableau, une colonne par membre simple, une ligne par objet.</summary>
        private Func<bool> EditerListe(MemberInfo m, object Objet, IList Liste, Type Element, out Control Editeur)
        {
            Type t = TypeDe(m);
            DataGridView g = new DataGridView { Width = 500, Height = 130, AllowUserToAddRows = true, AllowUserToDeleteRows = true };
            // Only simple members become columns; the others survive because each row keeps its
            // original object.
            List<MemberInfo> Colonnes = Membres(Element).FindAll(c => Simple(TypeDe(c)));
            foreach (MemberInfo c in Colonnes)
            {
                Type ct = TypeDe(c);
                DataGridViewColumn Colonne;
                if (ct == typeof(bool))
                    Colonne = new DataGridViewCheckBoxColumn();
                else if (ct.IsEnum)
                {
                    DataGridViewComboBoxColumn Choix = new DataGridViewComboBoxColumn();
                    Choix.Items.AddRange(Enum.GetNames(ct));
                    Colonne = Choix;
                }
                else
                    Colonne = new DataGridViewTextBoxColumn();
                Colonne.Name = c.Name;
                Colonne.HeaderText = LoadPack.Translate(c.Name);
                g.Columns.Add(Colonne);
            }
            foreach (object o in Liste)
            {
                // Check-box columns receive the bool itself, the others text; enum values are
                // written as their names, matching the names listed in enum columns.
                int r = g.Rows.Add(Colonnes.ConvertAll(c => TypeDe(c) == typeof(bool) ? Lire(c, o) : Texte(Lire(c, o))).ToArray());
                // The original object rides on the row so members without a column keep their
                // values.
                g.Rows[r].Tag = o;
            }
            Editeur = g;
            return () =>
            {
                // Commits a cell still being edited before the rows are read.
                g.EndEdit();
                IList Nouvelle = (IList)Activator.CreateInstance(t);
                foreach (DataGridViewRow r in g.Rows)
                {
                    if (r.IsNewRow)
                        continue;
                    // A row added by the user has no Tag and gets a new element built with its
                    // default constructor.
                    object o = r.Tag ?? Activator.CreateInstance(Element);
                    for (int i = 0; i < Colonnes.Count; i++)
                    {
                        // The element's members are written in place, so a row is partly updated
                        // if a later cell fails.
                        object x, Cellule = r.Cells[i].Value;
                        if (TypeDe(Colonnes[i]) == typeof(bool))
                            x = Cellule is bool && (bool)Cellule;
                        else if (!Valeur(Convert.ToString(Cellule), TypeDe(Colonnes[i]), out x))
                            return false;
                        Ecrire(Colonnes[i], o, x);
                    }
                    Nouvelle.Add(o);
                }
                Ecrire(m, Objet, Nouvelle);
                return true;
            };
        }

        /// <summary>Objet : ses membres dans un cadre, et le choix de sa classe quand le XML en admet plusieurs.</summary>
        private Func<bool> EditerObjet(MemberInfo m, object Objet, object Valeur, out Control Editeur)
        {
            Type t = TypeDe(m);
            List<Type> Classes = new List<Type>();
            if (!t.IsAbstract)
                Classes.Add(t);
            // Candidate classes come from XmlInclude on both the declaring class and the member's
            // type, keeping concrete ones assignable to the member type.
            List<object> Inclus = new List<object>(m.DeclaringType.GetCustomAttributes(typeof(XmlIncludeAttribute), true));
            Inclus.AddRange(t.GetCustomAttributes(typeof(XmlIncludeAttribute), true));
            foreach (XmlIncludeAttribute a in Inclus)
                if (t.IsAssignableFrom(a.Type) && !a.Type.IsAbstract && !Classes.Contains(a.Type))
                    Classes.Add(a.Type);
            // The current value's own class is always listed so the drop-down can select it.
            if (!Classes.Contains(Valeur.GetType()))
                Classes.Add(Valeur.GetType());
            TableLayoutPanel Grille = NouvelleGrille();
            Grille.BorderStyle = BorderStyle.FixedSingle;
            object Courant = Valeur;
            Func<bool> Lecture = null;
            // The class choice is shown only when there are at least two candidates.
            if (Classes.Count > 1)
            {
                ComboBox Choix = new ComboBox { Name = m.Name + "Classe", DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
                foreach (Type c in Classes)
                    Choix.Items.Add(c.Name);
                Choix.SelectedIndex = Classes.IndexOf(Courant.GetType());
                Choix.SelectedIndexChanged += delegate
                {
                    // Picking the current class again does nothing; any other class starts from a
                    // new instance with defaults, so edits made so far are lost.
                    if (Classes[Choix.SelectedIndex] == Courant.GetType())
                        return;
                    Courant = Activator.CreateInstance(Classes[Choix.SelectedIndex]);
                    // The first two controls are the "Genre" label and its drop-down; every editor
                    // after them is removed.
                    while (Grille.Controls.Count > 2)
                        Grille.Controls[2].Dispose();
                    // The closure below reads this captured variable, so it uses the read-back of
                    // the latest class.
                    Lecture = Disposer(Grille, Courant);
                };
                Grille.Controls.Add(new Label { Text = LoadPack.Translate("Genre"), AutoSize = true, Anchor = AnchorStyles.Left });
                Grille.Controls.Add(Choix);
            }
            Lecture = Disposer(Grille, Courant);
            Editeur = Grille;
            return () =>
            {
                // Courant is written even when its members then fail to read back.
                Ecrire(m, Objet, Courant);
                return Lecture();
            };
        }
    }
}
