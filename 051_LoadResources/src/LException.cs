using System;

namespace LoadResources
{
    /// <summary>Erreur destinée à l'utilisateur : message traduit puis formaté avec ses arguments.</summary>
    [Serializable]
    public class LException : Exception
    {
        public LException(string Message, params object[] Args)
            : base(Args == null || Args.Length == 0 ? LoadPack.Translate(Message) : LoadPack.StringFormat(Message, Args)) { }
    }
}
