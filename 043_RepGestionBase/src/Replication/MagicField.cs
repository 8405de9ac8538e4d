namespace RepGestionBase.Replication
{
    /// <summary>
    /// Champ valant la clé de la ligne repérée par un MagicNumber quand cette ligne a été insérée dans le lot,
    /// sinon la valeur donnée (une valeur vide vaut alors NULL).
    /// </summary>
    public class MagicField : Field
    {
        private readonly MagicNumber _Magic;

        public MagicField(string Name, object Value, MagicNumber Magic = null)
            : base(Name, Value)
        {
            _Magic = Magic;
        }

        public MagicField(string Name, object Value, uint Magic)
            : this(Name, Value, new MagicNumber(Magic))
        {
        }

        /// <summary>Données portées avec le champ par son appelant (ex. magasin et type de la ligne repérée).</summary>
        public object Tag;

        /// <summary>Le numéro du MagicNumber de la ligne repérée (0 sans MagicNumber).</summary>
        public uint MagicID
        {
            get { return _Magic == null ? 0 : _Magic.Magic; }
        }

        public MagicNumber GetMagicNumber()
        {
            return _Magic;
        }

        public override object GetValue(ContexteApplication Contexte)
        {
            string Cle;
            if (_Magic != null && Contexte != null && Contexte.Magics.TryGetValue(_Magic.Magic, out Cle)) return Cle;
            if (_Magic != null && _Magic.Cle != null) return _Magic.Cle;
            return (Value is string && (string)Value == "") ? null : Value;
        }
    }
}
