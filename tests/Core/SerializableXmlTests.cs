using System;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.Core
{
    public class Travail : SerializableXml<Travail>
    {
        public string Nom;
    }

    public class TravailMessage : Travail
    {
        public int No;
    }

    public class SerializableXmlTests
    {
        [Fact]
        public void AllerRetourAvecSousClasseEnregistree()
        {
            SerializableXml<Travail>.AddInheritance(typeof(TravailMessage));
            string xml = new TravailMessage { Nom = "mail", No = 42 }.ToXml();

            Travail lu = SerializableXml<Travail>.LoadFromXML(xml);

            TravailMessage m = Assert.IsType<TravailMessage>(lu);
            Assert.Equal("mail", m.Nom);
            Assert.Equal(42, m.No);
        }

        [Fact]
        public void TexteIllisible_NullSansErreur_ExceptionAvecErreur()
        {
            Assert.Null(SerializableXml<Travail>.LoadFromXML("pas du xml"));
            Assert.Null(SerializableXml<Travail>.LoadFromXML(""));
            Assert.Throws<InvalidOperationException>(() => SerializableXml<Travail>.LoadFromXMLWithError("pas du xml"));
        }
    }
}
