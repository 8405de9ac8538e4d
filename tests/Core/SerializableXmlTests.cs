/*
 * Checks XML reading of SerializableXml types whose list elements may be subclasses. Subclasses
 * registered with AddInheritance, either in a static constructor or before the call, are read back
 * as their own type. Unreadable text gives null from LoadFromXML and an exception from
 * LoadFromXMLWithError.
 */
using System;
using System.Collections.Generic;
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

    /// <summary>Lot qui enregistre sa sous-classe dans son constructeur statique (comme SOAPMsg) ; lu ici seulement.</summary>
    public class Lot : SerializableXml<Lot>
    {
        public List<Travail> Demandes = new List<Travail>();

        /// <summary>
        /// By C# rules this runs only when Lot itself is first initialized, and a static call on
        /// SerializableXml&lt;Lot&gt; alone does not trigger that; the first test still expects the
        /// subclass to be known on the first read.
        /// </summary>
        static Lot()
        {
            AddInheritance(typeof(TravailMessage));
        }
    }

    public class SerializableXmlTests
    {
        /// <summary>Un lot reçu en texte est lu avant que rien n'ait touché sa classe : ses sous-classes sont connues.</summary>
        [Fact]
        public void PremiereLecture_SousClassesDuConstructeurStatiqueConnues()
        {
            // xsi:type names the subclass on an element that the list declares as Travail.
            Lot lu = SerializableXml<Lot>.LoadFromXML("<Lot xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Demandes>" +
                "<Travail xsi:type=\"TravailMessage\"><Nom>mail</Nom><No>7</No></Travail></Demandes></Lot>");

            Assert.NotNull(lu);
            Assert.Equal(7, Assert.IsType<TravailMessage>(Assert.Single(lu.Demandes)).No);
        }


        [Fact]
        public void AllerRetourAvecSousClasseEnregistree()
        {
            // Registration is static state on SerializableXml<Travail> and lasts for the rest of
            // the test run.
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
            // Text that cannot be parsed, including empty text, gives null; the WithError variant
            // lets InvalidOperationException through.
            Assert.Null(SerializableXml<Travail>.LoadFromXML("pas du xml"));
            Assert.Null(SerializableXml<Travail>.LoadFromXML(""));
            Assert.Throws<InvalidOperationException>(() => SerializableXml<Travail>.LoadFromXMLWithError("pas du xml"));
        }
    }
}
