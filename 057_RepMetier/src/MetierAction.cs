using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using TemplateObjet.ParamsControl;

namespace RepMetier
{
    /// <summary>
    /// Objet métier qui ne lit que des lignes d'une table (décrite par T) pour en écrire la colonne action.
    /// </summary>
    public abstract class MetierAction<T> : CMetier where T : TRefTable, new()
    {
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            return new TClassTable[] { new TClassTables(Parent, new T(), ContexteCMetier) };
        }

        /// <summary>
        /// Charge les lignes de clés Nos.
        /// </summary>
        public void Load(ContexteMetier CM, List<string> Nos)
        {
            Comportement C = ClassTables[0].Comportement;
            Load(CM, new ChampWhere(C.Alias, string.Format("{0}.{1} IN({2})", C.Alias, C.NomNo_Interne, StringSQL.GenerationIN(Nos))));
        }

        public void SetAction(bool Action)
        {
            foreach (TClassTable Ligne in ClassTables[0]) Ligne["action"] = Action;
        }

        /// <summary>
        /// Écrit action sur la ligne de clé No seulement.
        /// </summary>
        public void SetAction(string No, bool Action)
        {
            TClassTable Ligne = ClassTables[0].GetNo(No);
            if (Ligne != null) Ligne["action"] = Action;
        }

        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            return new List<int>();
        }
    }
}
