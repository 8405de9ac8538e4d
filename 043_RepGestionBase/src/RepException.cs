using System;
using RepClient;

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

        /// <summary>
        /// Réponse du réplicateur autre que 250 : son code et son message.
        /// </summary>
        public RepException(RepMessage Reponse)
            : base(string.Format("Réplicateur : {0} {1}", Reponse.AnswerCode, Reponse.StrErr))
        {
        }

        public RepException(string Message, Exception Inner)
            : base(Message, Inner)
        {
        }
    }
}
