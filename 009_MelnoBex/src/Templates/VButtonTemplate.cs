/*
 * A preset dialog button. Assigning ButtonTemplate stores the type and calls SetProperties, which
 * writes the anchor, icon name, caption, size and dialog result onto the underlying VButton;
 * GetToolTip maps the same type to a translated description. Every other public property shown
 * shadows its base with new and has an empty setter, except Font, which has none, so assignments
 * made through a VButtonTemplate reference are dropped. SetProperties, writing through base, is
 * therefore the only source of those values. Because new hides rather than overrides, code that
 * holds the object as a VButton or Control still reaches the base setters.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex.Templates
{
    public class VButtonTemplate : VButton, IMelnoBexTooltipBindable
    {
        /// <summary>
        /// Setting this reapplies the whole preset every time, even when the value is the same;
        /// within this class it is the only caller of SetProperties.
        /// </summary>
        public VButtonTemplateType ButtonTemplate
        {
            get { return type_button; }
            set
            {
                type_button = value;
                SetProperties();
            }
        }

        /// <summary>
        /// Hidden keeps the Windows Forms designer from writing this property into generated code,
        /// and Browsable(false) removes it from the property grid; the empty setter then discards
        /// any assignment, so only SetProperties decides the anchored edges.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),Browsable(false)]
        public new AnchorStyles Anchor
        {
            get{ return base.Anchor;}set{}
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new ContentAlignment ImageAlign
        {
            get { return base.ImageAlign; }
            set { }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new string ImageFromIconPack
        {
            get { return base.ImageFromIconPack; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new bool MultiLineLabel
        {
            get { return base.MultiLineLabel; }
            set { }
        }
        /// <summary>
        /// Size is fixed by the template: 75x23 by default, and wider for a few captions, such as
        /// 92x23 for CronTab.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Size Size
        {
            get { return base.Size; }
            set { }
        }
        /// <summary>
        /// The caption comes only from the template, so a custom caption cannot be set through this
        /// type.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new string Text
        {
            get { return base.Text; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new string AccessibleDescription
        {
            get { return base.AccessibleDescription; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new string AccessibleName
        {
            get { return base.AccessibleName; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new AccessibleRole AccessibleRole
        {
            get { return base.AccessibleRole; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Image Image
        {
            get { return base.Image; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Image BackgroundImage
        {
            get { return base.BackgroundImage; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new ImageList ImageList
        {
            get { return base.ImageList; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new int ImageIndex
        {
            get { return base.ImageIndex; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new ContentAlignment TextAlign
        {
            get { return base.TextAlign; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new int IconSize
        {
            get { return base.IconSize; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Color BackColor
        {
            get { return base.BackColor; }
            set { }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Color ForeColor
        {
            get { return base.ForeColor; }
            set { }
        }
        /// <summary>
        /// Font has only a getter, so assigning Font through a VButtonTemplate reference is a
        /// compile error, not a silent no-op like the other properties.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new Font Font
        {
            get { return base.Font; }
        }
        /// <summary>
        /// Writes are dropped here, so the value read by a form comes from the template's switch.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public new DialogResult DialogResult
        {
            get { return base.DialogResult; }
            set { }
        }



        /// <summary>
        /// Defaults to Close, but the constructor does not call SetProperties. Until ButtonTemplate
        /// is assigned, the base properties keep VButton's defaults, while GetToolTip already
        /// answers for Close.
        /// </summary>
        protected VButtonTemplateType type_button = VButtonTemplateType.Close;
        public VButtonTemplate()
        {
        }
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            
        }
        /// <summary>
        /// Returns the description for the current type, passed through
        /// LoadResources.LoadPack.Translate. Restauration and Clone, which SetProperties does
        /// handle, fall to default together with any other value that has no case, and they get an
        /// untranslated empty string.
        /// </summary>
        public string GetToolTip()
        {
            switch (type_button)
            {
                case VButtonTemplateType.OK :
                    return LoadResources.LoadPack.Translate("Valide les modifications et ferme la fenêtre");
                case VButtonTemplateType.Edition:
                    return LoadResources.LoadPack.Translate("Valide les modifications et prépare l'impression des informations");
                case VButtonTemplateType.Add:
                    return LoadResources.LoadPack.Translate("Ajoute un enregistrement à la liste");
                case VButtonTemplateType.Cancel:
                    return LoadResources.LoadPack.Translate("Annule la modification des données et revient aux valeurs précédentes");
                case VButtonTemplateType.Apply:
                    return LoadResources.LoadPack.Translate("Applique toutes les modifications sans fermer la fenêtre");
                case VButtonTemplateType.Close:
                    return LoadResources.LoadPack.Translate("Ferme la fenêtre");
                case VButtonTemplateType.Create:
                    return LoadResources.LoadPack.Translate("Crée un nouvel enregistrement");
                case VButtonTemplateType.Modify:
                    return LoadResources.LoadPack.Translate("Modifie l'enregistrement actuellement sélectionné");
                case VButtonTemplateType.Delete:
                    return LoadResources.LoadPack.Translate("Supprime l'enregistrement actuellement sélectionné");
                case VButtonTemplateType.DeleteAll:
                    return LoadResources.LoadPack.Translate("Efface toutes les données présentées");
                case VButtonTemplateType.Select:
                    return LoadResources.LoadPack.Translate("Sélectionne l'élément");
                case VButtonTemplateType.CronTab:
                    return LoadResources.LoadPack.Translate("Transforme cette demande en tâche automatique");
                case VButtonTemplateType.See:
                    return LoadResources.LoadPack.Translate("Voir le détail de l'enregistrement");
                default :
                    return "";
            }
        }

        /// <summary>
        /// Rebuilds the preset on each call. Image alignment, multiline captions and a 75x23 size
        /// are set before the switch, so a wider size left by an earlier template is cleared; the
        /// anchor is built in a local and applied once at the end.
        /// </summary>
        protected void SetProperties()
        {
            AnchorStyles anchor = AnchorStyles.None;
            // Every template is anchored to the bottom. The switch adds Right for OK through
            // Select and Left for Create onward; for example, Cancel gives Bottom|Right, so it
            // keeps its distance from the lower-right corner when the form resizes.
            anchor |= AnchorStyles.Bottom;
            base.ImageAlign = ContentAlignment.MiddleLeft;
            base.MultiLineLabel = true;
            base.Size = new Size(75, 23);
            // Apply, Select, Create, Modify, Delete, DeleteAll, Restauration, See, Clone and the
            // default case do not assign DialogResult, so it keeps the value from the previous
            // template; for example, OK followed by Apply keeps DialogResult.OK.
            switch (type_button)
            {
                case VButtonTemplateType.OK :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Ok";
                    // The ampersand marks the next letter as the keyboard mnemonic, so this
                    // caption is shown as Valider with an underlined V, and Alt+V activates it.
                    base.Text = "&Valider";
                    base.DialogResult = DialogResult.OK;
                    break;
                case VButtonTemplateType.CronTab:
                    anchor |= AnchorStyles.Right;
                    // CronTab clears the icon name and widens the button to 92x23 for its longer
                    // caption.
                    base.ImageFromIconPack = "";
                    base.Text = "&Programmer";
                    base.DialogResult = DialogResult.None;
                    base.Size = new Size(92, 23);
                    break;
                case VButtonTemplateType .Edition :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "imprimer";
                    base.Text = "&Editer";
                    // Edition and Add also report DialogResult.OK, so a caller that checks only
                    // the dialog result cannot tell them apart from OK.
                    base.DialogResult = DialogResult.OK;
                    break;
                case VButtonTemplateType .Add :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Modifier";
                    // The mnemonic here is Alt+J, while Alt+A belongs to the Cancel caption
                    // &Annuler.
                    base.Text = "A&jouter";
                    base.DialogResult = DialogResult.OK;
                    break;
                case VButtonTemplateType .Cancel :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Annuler";
                    base.Text = "&Annuler";
                    base.DialogResult = DialogResult.Cancel;
                    break;
                case VButtonTemplateType .Apply :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Appliquer";
                    base.Text = "Appli&quer";
                    break;
                case VButtonTemplateType .Close :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Fermer";
                    base.Text = "&Fermer";
                    base.DialogResult = DialogResult.Cancel;
                    break;
                case VButtonTemplateType.Select :
                    anchor |= AnchorStyles.Right;
                    base.ImageFromIconPack = "Ok";
                    base.Text = "Sé&lectionner";
                    base.Size = new Size(91, 23);
                    break;
                case VButtonTemplateType .Create :
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "Creer";
                    base.Text = "&Créer";
                    break;
                case VButtonTemplateType .Modify :
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "Modifier";
                    base.Text = "&Modifier";
                    break;
                case VButtonTemplateType .Delete :
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "Supprimer";
                    base.Text = "&Supprimer";
                    base.Size = new Size(83, 23);  
                    break;
                case VButtonTemplateType .DeleteAll:
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "Supprimer";
                    base.Text = "&Tout supprimer";
                    base.Size = new Size(91, 23);
                    break;
                case VButtonTemplateType.Restauration:
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "Restauration";
                    base.Text = "&Restaurer";
                    base.Size = new Size(83, 23);
                    break;
                case VButtonTemplateType.See:
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "filtre";
                    base.Text = "&Voir";
                    break;
                case VButtonTemplateType.Clone:
                    anchor |= AnchorStyles.Left;
                    base.ImageFromIconPack = "paramCommunication16";
                    base.Text = "Clo&ner";
                    break;

                // Unhandled types get only the placeholder caption. The icon name and dialog
                // result from a prior template remain, apart from the values reset before the
                // switch, and the anchor ends up as Bottom only.
                default:
                    base.Text = "???";
                    break;
            }
            base.Anchor = anchor;
        }
    }
}
