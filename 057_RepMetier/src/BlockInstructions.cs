using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Instructions écrites par TClassTable.Write, en blocs à envoyer chacun au réplicateur ; un bloc n'est pas coupé
    /// entre une instruction et celles qui reçoivent sa clé (Liens).
    /// </summary>
    public class BlockInstructions : List<BlockInstructions.InformationBlock>
    {
        public class InformationBlock
        {
            private readonly Instructions _Instructions = new Instructions();

            public Instructions GetInstuctions()
            {
                return _Instructions;
            }
        }

        public BlockInstructions(IList<Instruction> Liste, int Taille)
        {
            InformationBlock Bloc = null;
            for (int i = 0; i < Liste.Count; i++)
            {
                if (Bloc == null) Add(Bloc = new InformationBlock());
                Bloc.GetInstuctions().Add(Liste[i]);
                if (Taille > 0 && Bloc.GetInstuctions().Count >= Taille && Liste[i].Liens.Count == 0) Bloc = null;
            }
        }
    }
}
