using System;
using TemplateObjet;

namespace torbeZo
{
    /// <summary>
    /// Enveloppe XML des options d'un type de carte (typecarte.paramobject) : garde le genre
    /// d'option (TFidelite, TPoint, TRemise...) avec ses valeurs.
    /// </summary>
    [Serializable]
    public class SerialiseurOption : SerializableXml<SerialiseurOption>
    {
        public TOptionCarte OptionCarte = new TOptionCarte();

        public SerialiseurOption()
        {
        }

        public SerialiseurOption(TOptionCarte OptionCarte)
        {
            this.OptionCarte = OptionCarte;
        }
    }
}
