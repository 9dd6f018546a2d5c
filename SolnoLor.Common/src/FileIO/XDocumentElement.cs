/*
 * Adapts LINQ to XML elements to IXmlElement. Each wrapper is built from a copy of an XElement,
 * and the navigation methods wrap children and attributes in new XDocumentElement and
 * XDocumentAttribute objects. XElement's copy constructor copies the whole subtree, so every call
 * builds fresh copies and edits made through returned wrappers do not reach the source tree.
 */
using SolnoLor.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SolnoLor.Common.FileIO
{
    public class XDocumentElement : XElement, IXmlElement
    {
        public XDocumentElement(XElement element) : base(element)
        {
        }

        /// <summary>
        /// Returns only the local name and drops any namespace, so a namespaced name and a plain
        /// one with the same local part look alike.
        /// </summary>
        public string Name => base.Name.LocalName;

        public IXmlAttribute FirstAttribute
        {
            get
            {
                // A missing attribute yields null rather than a wrapper around null.
                var first = base.FirstAttribute;
                if(first == null)
                {
                    return null;
                }
                return new XDocumentAttribute(first);
            }
        }

        public IXmlAttribute attribute(string attributeName)
        {
            var attribute = this.Attribute(attributeName);
            if (attribute == null)
            {
                return null;
            }
            return new XDocumentAttribute(attribute);
        }

        public IEnumerable<IXmlAttribute> attributes()
        {
            List<IXmlAttribute> attributes = new List<IXmlAttribute>();
            foreach (var attr in this.Attributes())
            {
                if (attr != null)
                {
                    attributes.Add(new XDocumentAttribute(attr));
                }
            }
            return attributes;
        }

        public IXmlElement element(string elementName)
        {
            var element = this.Element(elementName);
            if(element == null)
            {
                return null;
            }
            return new XDocumentElement(element);
        }

        public IEnumerable<IXmlElement> elements(string elementName = null)
        {
            IEnumerable<XElement> elements;

            // A null or empty name returns every child element; otherwise only children with that
            // exact name are returned.
            if (String.IsNullOrEmpty(elementName))
            {
                elements = this.Elements();
            }
            else
            {
                elements = this.Elements(elementName);
            }

            // The results are copied into a list at once, so later changes to this element do not
            // alter the returned sequence.
            List<IXmlElement> xDocElements = new List<IXmlElement>();
            foreach(var element in elements)
            {
                if(element != null)
                {
                    xDocElements.Add(new XDocumentElement(element));
                }
            }
            return xDocElements;
        }

        // overriding properties is not allowed so naming is changed

        string IXmlElement.Value => base.Value;

        bool IXmlElement.HasAttributes => base.HasAttributes;

        bool IXmlElement.HasElements => base.HasElements;
    }
}
