/*
 * Wraps an XmlReader created from the given text reader and settings and makes every node report
 * an empty namespace URI.
 */
using System.IO;
using System.Xml;

namespace Logik.Import.Xml.TextReaders
{
    public class NamespaceIgnoringXmlReader : XmlWrappingReader
    {
        public NamespaceIgnoringXmlReader(TextReader Reader, XmlReaderSettings Settings) : base(XmlReader.Create(Reader, Settings))
        {

        }

        public override string NamespaceURI => string.Empty;
    }
}
