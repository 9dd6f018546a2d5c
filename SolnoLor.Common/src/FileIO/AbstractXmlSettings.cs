using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.FileIO
{
    /// <summary>
    /// Reads and writes to an XML file on creation and destruction of this object.
    /// </summary>
    public abstract class AbstractXmlSettings : ISettings
    {
        /// <summary>
        /// Maps a document key to its loaded XML; the dictionary is shared with the caller, not
        /// copied, so later changes on either side are seen by both.
        /// </summary>
        protected SortedDictionary<string,XDocument> xmlDocDict = null;

        /// <summary>
        /// Key into xmlDocDict of the document that receives newly created elements; it must exist
        /// there before any setter creates an element, or the lookup throws.
        /// </summary>
        private string defaultDoc;
       
        public AbstractXmlSettings(SortedDictionary<string, XDocument> xmlDocDict, string defaultDocKey)
        {
            this.xmlDocDict = xmlDocDict;
            defaultDoc = defaultDocKey;
        }

        public string DefaultDoc
        {
            get
            {
                return defaultDoc;
            }

            set
            {
                defaultDoc = value;
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so a document can be registered only once
        /// under a given key.
        /// </summary>
        public void addXmlDocToSettings(string key, XDocument doc) {
           xmlDocDict.Add(key, doc);
        }

        /// <summary>
        /// Gets first XElement with given xpath (for example 'profile/user/matr_nr' or 'tasks/task')
        /// over all documents registered in the xmlDocDict! 
        /// </summary>
        /// <param name="xpath">xpath of element with or without first backslash (see example)</param>
        /// <returns>null if nothing found</returns>
        protected XElement getFirstXElementFromXmlDocList(string xpath)
        {
            XElement element = null;
            // Documents are searched in sorted key order, so when several documents hold the same
            // path the one with the smallest key wins.
            foreach(XDocument xDoc in this.xmlDocDict.Values)
            {
                element = getXElement(xDoc.Root, xpath); // XDocument saves value only in root element
                if (element != null)
                    return element;
            }

            return null;
        }

        /// <summary>
        /// Gets XElement with given xpath (for example 'profile/user/matr_nr' or 'tasks/task')!
        /// </summary>
        /// <param name="startElement">element from where the search should start (wull most likely be the document root)</param>
        /// <param name="xpath">xpath of element with or without first backslash (see example)</param>
        /// <returns>null if nothing found</returns>
        protected XElement getXElement(XElement startElement, string xpath)
        {
            try
            {
                // Backslashes become slashes so both separator styles work. A leading separator
                // is dropped so it does not give an empty first segment.
                xpath = xpath.Replace("\\", "/").TrimStart('/');
                string[] elements = xpath.Split(new char[] { '/' });

                var element = startElement;
                foreach (string elementName in elements)
                {
                    // Only the first child with each name is followed, so a later sibling with the
                    // same name is never searched.
                    element = element.Element(elementName);
                    if (element == null)
                    {
                        return null;
                    }
                }

                return element;
            }
            catch (Exception ex)
            {
                // startElement.ToString() serialises the whole subtree, so this message can be as
                // large as the document.
                string logMessage = "could not find " + xpath + " in XElement " + startElement.ToString();
                MethodBase m = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, String.Format("{0}: {1}", m.DeclaringType.Name, m.Name), logMessage, ex);
            }
            return null;
        }

        /// <summary>
        /// Gets all elements recursively found under last element of xpath. xpath of: 'profile/user/matr_nr' or 'tasks/task' leads to a list of matr_nr or task!
        /// </summary>
        /// <param name="startElement">element from where the search should start</param>
        /// <param name="xpath">xpath of element with or without first backslash (see example)</param>
        /// <returns>null if nothing found</returns>
        protected IEnumerable<XElement> getXElements(XElement startElement, string xpath)
        {
            try
            {
                xpath = xpath.Replace("\\", "/").TrimStart('/');
                string[] elements = xpath.Split(new char[] { '/' });

                var element = startElement;

                // Every segment except the last is walked as a single element; the last segment is
                // then matched against all direct children of that element.
                for(int i = 0; i<elements.Length - 1; i++)
                {
                    element = element.Element(elements[i]);
                    if (element == null)
                    {
                        return null;
                    }
                }

                // The result is lazy and live: it reflects later changes to the tree until it is
                // enumerated.
                IEnumerable<XElement> elementList = element.Elements(elements.Last());

                return elementList; // XDocument saves value only in root element
            }
            catch (Exception ex)
            {
                string logMessage = "could not find " + xpath + " in XElement " + startElement.ToString();
                MethodBase m = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, String.Format("{0}: {1}", m.DeclaringType.Name, m.Name), logMessage, ex);
            }
            return null;
        }

        /// <summary>
        /// Tries to add element, recursively creating elements following the xpath
        /// (for example 'profile/user/matr_nr' or 'tasks/task'), otherwise the
        /// existing matching element gets its value replaced! The element is added
        /// to the first document registered in the xmlDocDict!
        /// </summary>
        /// <param name="xpath">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value of element to be added</param>
        /// <returns>null if value couldn't be set</returns>
        protected XElement addOrSetXElementInFirstOfAllDocs(string xpath, string value)
        {
            XElement element = getFirstXElementFromXmlDocList(xpath);
            if (element != null)
            {
                element.Value = value;
                return element;
            }

            // The value is only written to an element that already exists in some document;
            // otherwise the path is created in the default document, never in the one found first.
            return addOrSetXElement(this.xmlDocDict[this.defaultDoc].Root, xpath, value);
        }

        /// <summary>
        /// Tries to add element recursively creating elements following the xpath
        /// (for example 'profile/user/matr_nr' or 'tasks/task'), otherwise the
        /// existing matching element is returned unchanged. The element is added
        /// to the XDocument from which the startElement originates!
        /// </summary>
        /// <param name="startElement">element from where the search should start (wull most likely be the document root)</param>
        /// <param name="xpath">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value of element to be added</param>
        /// <returns>null if value couldn't be set</returns>
        protected XElement addOrSetXElement(XElement startElement, string xpath, string value)
        {
            try
            {
                xpath = xpath.Replace("\\", "/").TrimStart('/');
                string[] elements = xpath.Split(new char[] { '/' });

                var element = startElement;
                XElement elementChild = null;
                // i counts the segments that already exist, so the inner loop creates only the
                // missing tail. For 'a/b/c' where only 'a' exists, i is 1 and it creates b and
                // then c.
                int i = 0;
                foreach (string elementName in elements)
                {
                    elementChild = element.Element(elementName);
                    if (elementChild == null)
                    {
                        // add non existing elements step by step
                        for (; i < elements.Length; i++)
                        {
                            elementChild = new XElement(elements[i]);
                            element.Add(elementChild); // add child step by step to existing structure
                            element = elementChild;
                        }

                        // The value is set only when something was created. If the full path
                        // already exists, the element is returned with its old value.
                        elementChild.Value = value; // set value of last new created child element

                        return elementChild;
                    }
                    element = elementChild;
                    i++;
                }
                // Returns with the value unchanged, unlike addOrSetXElementInFirstOfAllDocs.
                return element; // return existing element if nothing had to be added
            }
            catch (Exception ex)
            {
                string logMessage = "could not add or set " + xpath + " to value " + value + " in XElement " + startElement.ToString();
                MethodBase m = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, String.Format("{0}: {1}", m.DeclaringType.Name, m.Name), logMessage, ex);
            }
            return null;
        }

        public string getString(string tag, string defaultValue)
        {
            bool valueFound;
            return getString(tag, defaultValue, out valueFound);
        }

        public int getInteger(string tag, int defaultValue)
        {
            bool valueFound;
            return getInteger(tag, defaultValue, out valueFound);
        }

        public long getLong(string tag, long defaultValue)
        {
            bool valueFound;
            return getLong(tag, defaultValue, out valueFound);
        }

        public float getFloat(string tag, float defaultValue)
        {
            bool valueFound;
            return getFloat(tag, defaultValue, out valueFound);
        }

        public double getDouble(string tag, double defaultValue)
        {
            bool valueFound;
            return getDouble(tag, defaultValue, out valueFound);
        }

        public bool getBoolean(string tag, bool defaultValue)
        {
            bool valueFound;
            return getBoolean(tag, defaultValue, out valueFound);
        }

        /// <summary>
        /// An element that is present but empty yields "" with valueFound true, not the default
        /// value.
        /// </summary>
        public string getString(string tag, string defaultValue, out bool valueFound)
        {
            XElement element = getFirstXElementFromXmlDocList(tag);

            if (element == null)
            {
                valueFound = false;
                return defaultValue;
            }
            valueFound = true;
            return element.Value;
        }

        /// <summary>
        /// Parsing uses the invariant culture to match how setInteger writes values. A value that
        /// cannot be parsed returns the default with valueFound false, exactly as a missing element
        /// does.
        /// </summary>
        public int getInteger(string tag, int defaultValue, out bool valueFound)
        {
            valueFound = false;
            XElement element = getFirstXElementFromXmlDocList(tag);
            if (element == null)
                return defaultValue;

            int result;
            if (int.TryParse(element.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                valueFound = true;
                return result;
            }
            return defaultValue;
        }

        public long getLong(string tag, long defaultValue, out bool valueFound)
        {
            valueFound = false;
            XElement element = getFirstXElementFromXmlDocList(tag);
            if (element == null)
                return defaultValue;

            long result;
            // Parsing uses the current culture here, unlike the other numeric getters, so the
            // accepted format can depend on the device locale.
            if (long.TryParse(element.Value, out result))
            {
                valueFound = true;
                return result;
            }
            return defaultValue;
        }

        public float getFloat(string tag, float defaultValue, out bool valueFound)
        {
            valueFound = false;
            XElement element = getFirstXElementFromXmlDocList(tag);
            if (element == null)
                return defaultValue;

            float result;
            if (float.TryParse(element.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                valueFound = true;
                return result;
            }
            return defaultValue;
        }

        public double getDouble(string tag, double defaultValue, out bool valueFound)
        {
            valueFound = false;
            XElement element = getFirstXElementFromXmlDocList(tag);
            if (element == null)
                return defaultValue;

            double result;
            if (double.TryParse(element.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                valueFound = true;
                return result;
            }
            return defaultValue;
        }

        public bool getBoolean(string tag, bool defaultValue, out bool valueFound)
        {
            valueFound = false;
            XElement element = getFirstXElementFromXmlDocList(tag);
            if (element == null)
                return defaultValue;

            Boolean result;
            // Boolean.TryParse accepts "true" and "false" in any letter case, matching what
            // bool.ToString writes in setBoolean.
            if (Boolean.TryParse(element.Value, out result))
            {
                valueFound = true;
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets the element texts of all recursively found elements in the last element of xpath.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        public List<string> getStrings(string tag)
        {
            List<string>  stringList = new List<string>();
            
            // Matches from all documents are chained in document order; a document without the
            // parent path adds nothing.
            IEnumerable<XElement> tasks = null; // get tasks over all xml docs registered in xmlDocDict
            foreach (XDocument xDoc in this.xmlDocDict.Values)
            {
                IEnumerable<XElement> docTasks = getXElements(xDoc.Root, tag);
                if (docTasks != null)
                {
                    if (tasks == null)
                    {
                        tasks = docTasks;
                    }
                    else
                    {
                        tasks = tasks.Concat(docTasks);
                    }
                }
            }

            // The list is empty, never null, when nothing matches.
            if (tasks != null && tasks.Any())
            {
                foreach (XElement task in tasks)
                {
                    stringList.Add(task.Value);
                }
            }

            return stringList;
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setString(string tag, string value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value);
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setInteger(string tag, int value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setLong(string tag, long value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setFloat(string tag, float value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setDouble(string tag, double value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the value of the specified element. The element is recursively created if not already existing.
        /// </summary>
        /// <param name="tag">xpath of element with or without first backslash (see example)</param>
        /// <param name="value">value</param>
        public void setBoolean(string tag, bool value)
        {
            addOrSetXElementInFirstOfAllDocs(tag, value.ToString());
        }
        /// <summary>
        /// Saves document to file.
        /// </summary>
        public abstract bool save();
    }
}
