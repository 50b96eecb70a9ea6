using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using MeldeDor.Models;
using Xunit;

namespace MeldeDor.Tests
{
    public class XmlHelpersTests
    {
        static XmlNode load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void aMissingMandatoryChildOrAttributeNamesItself()
        {
            var node = load("<pad text='a'/>");
            Assert.Contains("buttons", Assert.ThrowsAny<Exception>(() => XmlHelpers.getMandatoryChild(node, "buttons")).Message);
            Assert.Contains("oscInAddr", Assert.ThrowsAny<Exception>(() => XmlHelpers.getMandatoryAttributeAsString(node, "oscInAddr")).Message);
        }

        [Fact]
        public void lookupsIgnoreCase()
        {
            var node = load("<root><OscIn PORT='9002'/></root>");
            var child = XmlHelpers.getMandatoryChild(node, "oscIn");
            Assert.Equal(9002, XmlHelpers.getMandatoryAttributeAsInt(child, "port"));
        }

        [Fact]
        public void anOptionalAttributeThatDoesNotParseGivesTheDefault()
        {
            var node = load("<button timeoutSeconds='soon'/>");
            Assert.Equal(7, XmlHelpers.getOptionalAttributeAsInt(node, "timeoutSeconds", 7));
        }

        [Fact]
        public void aDoubleReadsBackUnderADecimalCommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var node = load("<mainWindow/>");
                XmlHelpers.setAttribute(node, "width", 1280.5);
                Assert.Equal(1280.5, XmlHelpers.getMandatoryAttributeAsDouble(node, "width"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
