namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Déclaration d'un paramètre : sa catégorie, sa clé, son ordre, son libellé, son type, sa valeur
    /// par défaut, son lieu de stockage et son aide.
    /// </summary>
    public class Param
    {
        public readonly string Category;
        public readonly string Key;
        public readonly int Order;
        public readonly string Title;
        public readonly ParamType Type;
        public readonly object DefaultValue;
        public readonly ParamLocation Location;
        public readonly string Description;
        /// <summary>Valeurs proposées (listes) ou données propres au type.</summary>
        public object Tag;

        public Param(string Category, string Key, string Title, ParamType Type, object DefaultValue, ParamLocation Location, string Description = "")
            : this(Category, Key, 0, Title, Type, DefaultValue, Location, Description) { }

        public Param(string Category, string Key, int Order, string Title, ParamType Type, object DefaultValue, ParamLocation Location, string Description = "")
        {
            this.Category = Category;
            this.Key = Key;
            this.Order = Order;
            this.Title = Title;
            this.Type = Type;
            this.DefaultValue = DefaultValue;
            this.Location = Location;
            this.Description = Description;
        }
    }

    /// <summary>Une catégorie (un nœud de l'arbre des paramètres), rattachée à Parent ("" : racine).</summary>
    public class ParamCategory
    {
        public readonly string Parent;
        public readonly string Key;
        public readonly int Order;
        public readonly string Title;
        public readonly string Icon;

        public ParamCategory(string Parent, string Key, string Title, string Icon) : this(Parent, Key, 0, Title, Icon) { }

        /// <summary>Catégorie sans icône.</summary>
        public ParamCategory(string Parent, string Key, int Order, string Title) : this(Parent, Key, Order, Title, "") { }

        public ParamCategory(string Parent, string Key, int Order, string Title, string Icon)
        {
            this.Parent = Parent;
            this.Key = Key;
            this.Order = Order;
            this.Title = Title;
            this.Icon = Icon;
        }
    }

    /// <summary>Le paramètre Key n'est actif que si le paramètre DependOn vaut Value.</summary>
    public class ParamDependency
    {
        public readonly string Key;
        public readonly string DependOn;
        public readonly object Value;

        public ParamDependency(string Key, string DependOn, object Value)
        {
            this.Key = Key;
            this.DependOn = DependOn;
            this.Value = Value;
        }
    }
}
