using ProtConcert;
using Stubs.Devices;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class ConcertTests
    {
        [Fact]
        public void Transaction_AccepteeOuRefuseeSelonLeTpe()
        {
            using (var p = new Peripherique<TpeConcert>("tpe", c => new TpeConcert(c) { Plafond = 100m }))
            {
                var protocole = new ProtocoleConcert(p.PortPoste());

                EventArgsTPE ok = protocole.Transaction(3, 42.50m, "1", "978");
                Assert.Equal(StatTpe.ACCEPTE, ok.CodeTpe);
                Assert.Equal(42.50m, ok.Montant);
                Assert.Contains("AUT", ok.Reponse);

                EventArgsTPE refus = protocole.Transaction(3, 150m, "1", "978");
                Assert.Equal(StatTpe.REFUSE, refus.CodeTpe);

                Assert.Equal("0300004250110978", p.Appareil.Demandes[0].Substring(0, 16));
            }
        }

        [Fact]
        public void Trame_RefuseeParNak_EstReemise()
        {
            using (var p = new Peripherique<TpeConcert>("tpe-nak", c => new TpeConcert(c) { NakAEnvoyer = 2 }))
            {
                EventArgsTPE e = new ProtocoleConcert(p.PortPoste()).Transaction(1, 10m, "1", "978");
                Assert.Equal(StatTpe.Exec, e.CodeTpe);
                Assert.Single(p.Appareil.Demandes);
            }
        }

        [Fact]
        public void TpeMuet_Abandon()
        {
            using (var paire = new PaireSerie("tpe-muet"))
            {
                var protocole = new ProtocoleConcert(new global::Port.OpenPort.xPort(paire.CotePoste)) { DelaiControle = 200 };
                Assert.Equal(StatTpe.Abandon, protocole.Transaction(1, 10m, "1", "978").CodeTpe);
            }
        }

        [Fact]
        public void Reponse_SansChampRep_DonneesAbregees()
        {
            Assert.Equal(StatTpe.DatAb, ProtocoleConcert.LitReponse("010000012501978          ").CodeTpe);
            Assert.Equal(StatTpe.ErreurCom, ProtocoleConcert.LitReponse("01").CodeTpe);
        }
    }
}
