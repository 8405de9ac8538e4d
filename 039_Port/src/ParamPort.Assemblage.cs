using System;
using System.Reflection;

namespace Port
{
    public partial class ParamPort
    {
        /// <summary>
        /// Les modules sont nommés "Type,ImpressionDirect" : ils sont compilés dans cette
        /// bibliothèque, où l'assemblage ImpressionDirect est résolu.
        /// </summary>
        static ParamPort()
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs e)
            {
                return new AssemblyName(e.Name).Name == "ImpressionDirect" ? typeof(ParamPort).Assembly : null;
            };
        }
    }
}
