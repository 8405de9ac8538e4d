using System.Collections.Generic;
using mellaNia.EDI.Block;

namespace mellaNia.EDI
{
    /// <summary>
    /// Liste de rédacteurs EDI qui partagent les caractères de service : SetUNA les donne à chacun.
    /// </summary>
    class ListUNA<T> : List<T> where T : IWriteEDI
    {
        public void SetUNA(UNA UNA)
        {
            foreach (T Element in this)
                Element.SetUNA(UNA);
        }
    }
}
