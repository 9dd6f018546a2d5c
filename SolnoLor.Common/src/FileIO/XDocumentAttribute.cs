/*
 * Exposes a copy of an XAttribute through IXmlAttribute, reporting its name without the namespace.
 */
using SolnoLor.Common.Interfaces;
using System.Xml.Linq;

namespace SolnoLor.Common.FileIO
{
    public class XDocumentAttribute : XAttribute, IXmlAttribute
    {
        public XDocumentAttribute(XAttribute other) : base(other)
        {
        }

        public string Name => base.Name.LocalName;

        string IXmlAttribute.Value => base.Value;
    }
}
