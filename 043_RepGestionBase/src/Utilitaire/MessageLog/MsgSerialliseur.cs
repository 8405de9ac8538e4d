using System;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace RepGestionBase.Utilitaire.MessageLog
{
    /// <summary>
    /// Enveloppe XML d'un message de journal (toute classe dérivée de MsgHtml) : c'est ce qui est rangé dans les
    /// données d'une ligne de journal.
    /// </summary>
    [Serializable]
    public class MsgSerialliseur : SerializableXml<MsgSerialliseur>, IMsgHtml
    {
        public MsgHtml Message;

        static MsgSerialliseur()
        {
            foreach (Type T in typeof(MsgHtml).Assembly.GetTypes())
                if (T.IsSubclassOf(typeof(MsgHtml)) && !T.IsAbstract) AddInheritance(T);
        }

        public MsgSerialliseur()
        {
        }

        public MsgSerialliseur(MsgHtml Message)
        {
            this.Message = Message;
        }

        public string ToStringForHtml(IParamsValues UserParam)
        {
            return Message == null ? "" : Message.ToStringForHtml(UserParam);
        }
    }
}
