/*
 * Wraps a coded error, a number with its arguments, in an exception whose message is that error's
 * text. Every constructor ends in the one taking a UEG_Error, which builds the error from a
 * number, an enum, a message or an inner exception.
 */
using System;

namespace logger
{
    /// <summary>
    /// Exception portant une erreur codée (UEG_Error). Le message est celui de l'erreur.
    /// </summary>
    [Serializable]
    public class UEG_Exception : Exception
    {
        public readonly UEG_Error UError;

        public UEG_Exception(int IdErr, params object[] Args) : this(null, IdErr, Args) { }

        /// <summary>
        /// The checked cast throws OverflowException for a number outside the int range instead of
        /// wrapping it.
        /// </summary>
        public UEG_Exception(long IdErr, params object[] Args) : this(null, checked((int)IdErr), Args) { }
        public UEG_Exception(Enum IdErr, params object[] Args) : this(null, Convert.ToInt32(IdErr), Args) { }

        /// <summary>
        /// Message-only forms use number 0 and pass the text as the only argument; a null inner
        /// exception gives a null argument, which ErrorDescription skips.
        /// </summary>
        public UEG_Exception(string Message) : this(null, 0, Message) { }

        public UEG_Exception(Exception Inner) : this(Inner, 0, Inner != null ? Inner.Message : null) { }

        public UEG_Exception(Exception Inner, int IdErr, params object[] Args) : this(new UEG_Error(IdErr, Args), Inner) { }

        public UEG_Exception(UEG_Error Error, Exception Inner = null) : base(Error.ErrorDescription, Inner)
        {
            UError = Error;
        }
    }
}

namespace logger
{
    /// <summary>Erreur codée d'un périphérique d'impression (port ou imprimante mal réglés).</summary>
    [System.Serializable]
    public class FENBEZO_Exception : UEG_Exception
    {
        public FENBEZO_Exception(int IdErr, params object[] Args) : base(IdErr, Args) { }
    }
}
