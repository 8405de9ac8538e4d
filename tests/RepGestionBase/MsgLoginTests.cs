using System;
using global::RepGestionBase.Utilitaire.MessageLog;
using Xunit;

namespace Magasin.Tests.RepGestionBase
{
    /// <summary>
    /// Le message d'identification (MsgLogin) rangé dans le journal par la remise en aveugle : son détail doit
    /// revenir de l'XML de MsgSerialliseur.
    /// </summary>
    public class MsgLoginTests
    {
        [Fact]
        public void UnEcartEnAveugleRevientDuJournal()
        {
            MsgLogin login = new MsgLogin { Caisse = 2, CodeMagasin = 7, Date = new DateTime(2026, 3, 4), No_Profil = "12", Nofication = true };
            MsgLogin ecart = (MsgLogin)login.Clone();
            ecart.Msg = new MsgLogin.MsgEnAveugle(95.5m, 100m, "CB", "EUR");

            MsgLogin relu = (MsgLogin)MsgSerialliseur.LoadFromXML(new MsgSerialliseur(ecart).ToXml()).Message;

            MsgLogin.MsgEnAveugle detail = Assert.IsType<MsgLogin.MsgEnAveugle>(relu.Msg);
            Assert.Equal(95.5m, detail.NewRemiseBanque);
            Assert.Equal(100m, detail.OldRemiseBanque);
            Assert.Equal("CB", detail.Reglement);
            Assert.Equal("12", relu.No_Profil);
            Assert.Null(login.Msg);
        }
    }
}
