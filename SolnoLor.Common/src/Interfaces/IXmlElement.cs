/*
 * Read-only XML element: name, value, attributes looked up by name or enumerated, and child
 * elements fetched by name or as a sequence.
 */
using System.Collections.Generic;

namespace SolnoLor.Common.Interfaces
{
    public interface IXmlElement
    {
        string Name { get; }

        string Value { get; }

        bool HasAttributes { get; }

        IXmlAttribute FirstAttribute { get; }

        bool HasElements { get; }


        IXmlAttribute attribute(string attributeName);

        IEnumerable<IXmlAttribute> attributes();

        IXmlElement element(string elementName);

        /// <summary>
        /// Called with no argument, nodeName is null.
        /// </summary>
        IEnumerable<IXmlElement> elements(string nodeName = null);
    }
}
