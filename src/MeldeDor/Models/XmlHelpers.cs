/*
 * Static helpers that build and read XmlNode trees by element and attribute name. Lookups go
 * through getChildCaseInsensitive or getAttributeCaseInsensitive, which try the exact name first
 * and then a case-insensitive scan, so files whose names differ in letter case still load.
 * Optional readers return the caller's default when the item is missing or does not parse, while
 * mandatory readers throw Exception with the name or the offending XML. Writers create elements
 * and attributes through the owning document, and the int, double and bool overloads format with
 * the invariant culture so the values parse back on any locale.
 */
#region

using System;
using System.Xml;

#endregion

namespace MeldeDor.Models
{
    public class XmlHelpers
    {
        /*---------------------------------------------------------------------*/
        /** Create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static XmlNode createChild(XmlNode parent, string childName)
        {
            XmlNode newChild;
            // An XmlDocument has no OwnerDocument of its own, so the second branch lets the
            // document itself be the parent, for instance when adding a root element.
            if (parent.OwnerDocument != null)
            {
                newChild = parent.OwnerDocument.CreateElement(childName);
            }
            else if (parent is XmlDocument document)
            {
                newChild = document.CreateElement(childName);
            }
            else
            {
                throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
            }

            // Always appends a new element, even when one with the same name exists, so two calls
            // give two siblings.
            parent.AppendChild(newChild);
            return newChild;
        }

        /*---------------------------------------------------------------------*/
        /** Get or create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static XmlNode getOrCreateChild(XmlNode parent, string childName)
        {
            // Reuses the first existing child matched without regard to case, keeping that child's
            // casing; only when none exists does it create one, under the same document rules as
            // createChild.
            var newChild = getChildCaseInsensitive(parent, childName);
            if (newChild == null)
            {
                if (parent.OwnerDocument != null)
                {
                    newChild = parent.OwnerDocument.CreateElement(childName);
                }
                else if (parent is XmlDocument document)
                {
                    newChild = document.CreateElement(childName);
                }
                else
                {
                    throw new Exception("Unable to access the xml document to create child. Make sure the node has a parent document or it is actually the document.");
                }

                parent.AppendChild(newChild);
            }
            return newChild;
        }

        /*---------------------------------------------------------------------*/
        /** Create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static void setChildValue(XmlNode parent, string childName, string value)
        {
            var child = getOrCreateChild(parent, childName);
            // InnerText replaces all existing content of the child, nested elements included.
            child.InnerText = value;
        }

        /*---------------------------------------------------------------------*/
        /** Create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static void setChildValue(XmlNode parent, string childName, System.Drawing.Color value)
        {
            var child = getOrCreateChild(parent, childName);
            
            // Only red, green and blue are written. Alpha is not stored, and
            // getOptionalChildAsColor rebuilds an opaque colour from the three values.
            var red = child.OwnerDocument.CreateAttribute("red");
            var green = child.OwnerDocument.CreateAttribute("green");
            var blue = child.OwnerDocument.CreateAttribute("blue");

            red.InnerText = value.R.ToString();
            green.InnerText = value.G.ToString();
            blue.InnerText = value.B.ToString();
            
            // Appending an attribute whose exact name is already present replaces the old one, so
            // writing a colour again updates it in place.
            child.Attributes.Append(red);
            child.Attributes.Append(green);
            child.Attributes.Append(blue);
        }

        /*---------------------------------------------------------------------*/
        /** Create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static void setChildValue(XmlNode parent, string childName, bool value)
        {
            var child = getOrCreateChild(parent, childName);
            // Writes True or False, which the Convert.ToBoolean readers accept in any letter case.
            child.InnerText = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /*---------------------------------------------------------------------*/
        /** Create a child Xml node.
        *//*------------------------------------------------------------------*/
        public static void setChildValue(XmlNode parent, string childName, double value)
        {
            // The invariant culture keeps a decimal point, so 0.5 is stored as 0.5 and not as 0,5
            // on locales that use a comma.
            setChildValue(parent, childName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional child node as a string.
        *//*------------------------------------------------------------------*/
        public static string getOptionalChildAsString(XmlNode parent, string childName, string defaultValue)
        {
            var child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            // An element that exists but has no content yields an empty string, not the default.
            return child.InnerText;
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional child node as a numerical value.
        *//*------------------------------------------------------------------*/
        public static double getOptionalChildAsDouble(XmlNode parent, string childName, double defaultValue)
        {
            var child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            try
            {
                // Any parse failure, such as letters, an empty element or a value out of range,
                // yields the default instead of an exception.
                return System.Convert.ToDouble(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional child node as a color.
        *//*------------------------------------------------------------------*/
        public static System.Drawing.Color getOptionalChildAsColor(XmlNode parent, string childName, System.Drawing.Color defaultValue)
        {
            var child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            try
            {
                // A missing colour attribute makes the lookup return null and the InnerText access
                // throw, and a component such as 300 makes FromArgb throw; the catch turns both
                // into the default.
                int red = System.Convert.ToInt32(getAttributeCaseInsensitive(child, "red").InnerText);
                int green = System.Convert.ToInt32(getAttributeCaseInsensitive(child, "green").InnerText);
                int blue = System.Convert.ToInt32(getAttributeCaseInsensitive(child, "blue").InnerText);
                return System.Drawing.Color.FromArgb(red, green, blue);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional child node as a numerical value.
        *//*------------------------------------------------------------------*/
        public static int getOptionalChildAsInt(XmlNode parent, string childName, int defaultValue)
        {
            var child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            try
            {
                // Only whole numbers parse, so 12.5 or an empty element returns the default.
                return System.Convert.ToInt32(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional child node as a boolean value.
        *//*------------------------------------------------------------------*/
        public static bool getOptionalChildAsBool(XmlNode parent, string childName, bool defaultValue)
        {
            var child = getChildCaseInsensitive(parent, childName);
            if (child == null)
            {
                return defaultValue;
            }

            try
            {
                // Accepts True or False in any case, with surrounding whitespace; 1 or yes fail
                // and return the default.
                return System.Convert.ToBoolean(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the mandatory child node as a string.
        *//*------------------------------------------------------------------*/
        public static string getMandatoryChildAsString(XmlNode parent, string childName)
        {
            // The element must exist, but its text may be empty.
            var child = getMandatoryChild(parent, childName);
            return child.InnerText;
        }

        /*---------------------------------------------------------------------*/
        /** Get the mandatory child node as a numerical value.
        *//*------------------------------------------------------------------*/
        public static double getMandatoryChildAsDouble(XmlNode parent, string childName)
        {
            var child = getMandatoryChild(parent, childName);

            try
            {
                // A parse failure is rethrown with the node's XML in the message and the original
                // exception kept as the inner exception.
                return System.Convert.ToDouble(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid double value for node: " + child.OuterXml, ex);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the mandatory child node as a boolean.
        *//*------------------------------------------------------------------*/
        public static bool getMandatoryChildAsBool(XmlNode parent, string childName)
        {
            var child = getMandatoryChild(parent, childName);
            try
            {
                // Same parsing as getOptionalChildAsBool, but a value such as 1 throws instead of
                // falling back.
                return System.Convert.ToBoolean(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid bool value for node: " + child.OuterXml, ex);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get a mandatory child from a node.
        *//*------------------------------------------------------------------*/
        public static XmlNode getMandatoryChild(XmlNode node, string childName)
        {
            // The lookup ignores case, so a file with PADS satisfies a request for pads.
            var child = getChildCaseInsensitive(node, childName);
            if (child == null)
            {
                throw new Exception("Missing mandatory node: " + childName);
            }
            return child;
        }

        /*---------------------------------------------------------------------*/
        /** Get an optional child from a node, null if not found.
        *//*------------------------------------------------------------------*/
        public static XmlNode getOptionalChild(XmlNode node, string childName)
        {
            // Returns null when the child is absent; PadManager.loadConfig tests for this to skip
            // a whole section.
            return getChildCaseInsensitive(node, childName);
        }

        /*---------------------------------------------------------------------*/
        /** Get a child from a node.
        *//*------------------------------------------------------------------*/
        public static XmlNode getChildCaseInsensitive(XmlNode parent, string childName)
        {
            // The indexer matches element names exactly, so the scan below runs only when the
            // casing differs. Either path returns the first match in document order.
            var child = parent[childName]; /* The xml tree is case sensitive for some reason. */
            if (child != null)
            {
                return child;
            }

            foreach (XmlNode childNode in parent.ChildNodes)
            {
                // With ignoreCase true, oscIn, OSCIN and oscin all match.
                if (string.Compare(childNode.Name, childName, true) == 0)
                {
                    return childNode;
                }
            }

            return null;
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a numerical value.
        *//*------------------------------------------------------------------*/
        public static double getOptionalAttributeAsDouble(XmlNode node, string attributeName, double defaultValue)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                return defaultValue;
            }

            try
            {
                // Missing or unparsable text returns the default, the same rule the child readers
                // follow.
                return System.Convert.ToDouble(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a numerical value.
        *//*------------------------------------------------------------------*/
        public static int getOptionalAttributeAsInt(XmlNode node, string attributeName, int defaultValue)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                return defaultValue;
            }

            try
            {
                // A value outside the Int32 range, such as 3000000000, also returns the default.
                return System.Convert.ToInt32(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attribute as a string.
        *//*------------------------------------------------------------------*/
        public static string getOptionalAttributeAsString(XmlNode node, string attributeName, string defaultValue)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                return defaultValue;
            }

            try
            {
                return attrib.InnerText;
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a boolean value.
        *//*------------------------------------------------------------------*/
        public static bool getOptionalAttributeAsBool(XmlNode node, string attributeName, bool defaultValue)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                return defaultValue;
            }

            try
            {
                // Accepts True or False in any case, the form setAttribute writes; other text
                // returns the default.
                return System.Convert.ToBoolean(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the mandatory node attribute as a string.
        *//*------------------------------------------------------------------*/
        public static string getMandatoryAttributeAsString(XmlNode node, string attributeName)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                // An attribute that is present with an empty value comes back as an empty string
                // and is not treated as missing.
                return attrib.InnerText;
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a numerical value.
        *//*------------------------------------------------------------------*/
        public static int getMandatoryAttributeAsInt(XmlNode node, string attributeName)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                // The parse exception is not attached, so a bad port such as 90a1 reports only the
                // attribute name port, not the node or the value.
                return System.Convert.ToInt32(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a boolean value.
        *//*------------------------------------------------------------------*/
        public static bool getMandatoryAttributeAsBool(XmlNode node, string attributeName)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                // Parses the same way as the optional boolean readers, but a value such as 1
                // throws instead of defaulting.
                return System.Convert.ToBoolean(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the optional node attributes as a boolean value.
        *//*------------------------------------------------------------------*/
        public static double getMandatoryAttributeAsDouble(XmlNode node, string attributeName)
        {
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                throw new Exception("Missing mandatory xml attribute: " + attributeName);
            }

            try
            {
                // Parsed with the invariant culture, so 1.5 is read as one and a half; text such
                // as abc throws.
                return System.Convert.ToDouble(attrib.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid xml attribute value: " + attributeName);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get an Xml attribute from a node.
        *//*------------------------------------------------------------------*/
        public static XmlAttribute getAttributeCaseInsensitive(XmlNode node, string attributeName)
        {
            // The node must be an element, because Attributes is null for other node kinds and
            // this indexer would then throw. The exact name is tried first, then a
            // case-insensitive scan.
            var attrib = node.Attributes[attributeName]; /* The xml tree is case sensitive for some reason. */
            if (attrib != null)
            {
                return attrib;
            }

            foreach (XmlAttribute childNode in node.Attributes)
            {
                if (string.Compare(childNode.Name, attributeName, true) == 0)
                {
                    return childNode;
                }
            }

            return null;
        }

        /*---------------------------------------------------------------------*/
        /** Set an attribute.
        *//*------------------------------------------------------------------*/
        public static void setAttribute(XmlNode node, string attributeName, string value)
        {
            bool add = false;
            // An existing attribute is updated in place and keeps its original casing. A new one
            // is created through node.OwnerDocument, so the node must belong to a document and
            // cannot be the document itself.
            var attrib = getAttributeCaseInsensitive(node, attributeName);
            if (attrib == null)
            {
                attrib = node.OwnerDocument.CreateAttribute(attributeName);
                add = true;
            }

            attrib.Value = value;

            if (add)
            {
                node.Attributes.Append(attrib);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Set an attribute.
        *//*------------------------------------------------------------------*/
        public static void setAttribute(XmlNode node, string attributeName, int value)
        {
            // Written with the invariant culture to match the Convert.ToInt32 calls with that
            // culture in the attribute readers.
            setAttribute(node, attributeName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /*---------------------------------------------------------------------*/
        /** Set an attribute.
        *//*------------------------------------------------------------------*/
        public static void setAttribute(XmlNode node, string attributeName, bool value)
        {
            // Writes True or False, which the boolean attribute readers parse back.
            setAttribute(node, attributeName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /*---------------------------------------------------------------------*/
        /** Set an attribute.
        *//*------------------------------------------------------------------*/
        public static void setAttribute(XmlNode node, string attributeName, double value)
        {
            // Uses the invariant decimal point, so the double attribute readers, which parse with
            // the same culture, read the value back on any locale.
            setAttribute(node, attributeName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
