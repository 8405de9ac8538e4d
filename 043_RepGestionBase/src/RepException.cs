using System;

namespace RepGestionBase
{
    /// <summary>
    /// Échec d'application d'une instruction de réplication.
    /// </summary>
    public class RepException : Exception
    {
        public RepException(string Message)
            : base(Message)
        {
        }

        public RepException(string Message, Exception Inner)
            : base(Message, Inner)
        {
        }
    }
}
