using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

//! Container class holding an XML data element. This is specialized a Dictionary.
public class Datatable<T> : Dictionary<StaticString,T>, IDatatable<T> where T : IDatatableElement
{
    /// <summary>
    /// When set, both Deserialize overloads read the root as a SerializableList&lt;T&gt; through
    /// these overrides instead of a plain List&lt;T&gt;; ExtraTypes is only used on that path.
    /// </summary>
    public System.Xml.Serialization.XmlAttributeOverrides Overrides { get; set; }
    public System.Type[] ExtraTypes { get; set; }

    /// <summary>
    /// Defaults to true, so a duplicate name replaces the earlier element instead of being logged
    /// and skipped.
    /// </summary>
    private bool isSilent = true; //< prevent AddElement from throwing warnings, or any message

    public bool IsSilent
    {
        get { return isSilent; }
        set { isSilent = value; }
    }

    public bool Contains(string name)
    {
        return ContainsKey((StaticString)name);
    }

    /// <summary>
    /// Returns default(T) for a missing name, which is null for reference element types; use the
    /// two-argument overload when null is a valid value.
    /// </summary>
    public virtual T GetValue(string name)
    {
        T ret;
        if (TryGetValue(name, out ret))
        {
            return ret;
        }
        return default(T);
    }

    public virtual T GetValue(string name, T defaultValue)
    {
        T ret;
        if (TryGetValue(name, out ret))
        {
            return ret;
        }
        return defaultValue;
    }

    public virtual T[] GetValues()
    {
        // Copies into a fresh array so callers can iterate while the dictionary is modified.
        var values = new T[Values.Count];
        Values.CopyTo(values, 0);
        return values;
    }

    //! Init the inner data of this dictionary
    /*! \param elements Elements loaded using another mean than an xml file path. elements shall all have different name.
   */
    public void Deserialize(IEnumerable<T> elements)
    {
        // Elements without a name are logged and dropped by AddElement; duplicates follow the
        // IsSilent rule.
        foreach (var element in elements)
            AddElement(element);
    }

    public void Deserialize(IEnumerable<string> xmlPaths)
    {
        foreach (var xmlPath in xmlPaths)
        {
            // Null or empty paths are skipped silently rather than logged as open failures.
            if (!string.IsNullOrEmpty(xmlPath))
                Deserialize(xmlPath);
        }
    }

    public void Deserialize(IEnumerable<TextAsset> xmlAsset)
    {
        foreach (var xml in xmlAsset)
        {
            if (null != xml)
                Deserialize(xml);
        }
    }

    //! Init the inner data of this dictionary
    /*! \param path Path to an xml file. The file nodes shall all have different attribute "name".
        Hierarchy is not taken into account to flatten the xml items list, the "name" shall be unique across all nodes.
   */

    public virtual T[] Deserialize(string xmlPath)
    {
        // Declared outside the try so the finally block can close the stream even when
        // deserialization throws.
        FileStream xmlFile = null;
        try
        {

            xmlFile = new FileStream(xmlPath, FileMode.Open, FileAccess.Read);
            // The XML root must be named "Datatable" with no namespace; any other root fails
            // deserialization and is logged.
            var xRoot = new XmlRootAttribute { ElementName = "Datatable" }; //< we need to use root element name and namespace because it's a list
            List<T> xmlElements = null;

            if (Overrides != null)
            {
                var ser = new XmlSerializer(typeof(SerializableList<T>), Overrides, ExtraTypes, xRoot, string.Empty);
                var l = (SerializableList<T>)ser.Deserialize(xmlFile);
                xmlElements = l.Elements;

            }
            else
            {
                var ser = new XmlSerializer(typeof(List<T>), xRoot);
                xmlElements = (List<T>)ser.Deserialize(xmlFile);
            }

            // Elements are added in file order, so with IsSilent a later duplicate overwrites an
            // earlier one.
            foreach (var element in xmlElements)
            {
                AddElement(element);
            }

            xmlFile.Close();
            return xmlElements.ToArray();
        }
        catch (Exception e)
        {
            Diagnostics.LogError("Datatable of type " + typeof(T).ToString() + " cannot open the file with path : " + xmlPath + " Exception : " + e.ToString());
            // Null, not an empty array, signals failure; elements added before the exception stay
            // in the table.
            return null;
        }
        finally
        {
            if (xmlFile != null)
                xmlFile.Close();
        }
    }

    public virtual void Deserialize(TextAsset xmlAsset)
    {
        try
        {
            // A null asset throws here and is caught below, so the failure is only logged.
            System.IO.TextReader textReader = new StringReader(xmlAsset.text);
            var xRoot = new XmlRootAttribute{ElementName = "Datatable"}; //< we need to use root element name and namespace because it's a list
            IEnumerable<T> xmlElements = null;

            if (Overrides != null)
            {
                var ser = new XmlSerializer(typeof(SerializableList<T>), Overrides, ExtraTypes, xRoot, string.Empty);
                var l = (SerializableList<T>)ser.Deserialize(textReader);
                xmlElements = l.Elements;

            }
            else
            {
                var ser = new XmlSerializer(typeof(List<T>), xRoot);
                xmlElements = (List<T>)ser.Deserialize(textReader);
            }

            foreach (var element in xmlElements)
            {
                AddElement(element);
            }

            textReader.Close();
        }
        catch (Exception e)
        {
            Diagnostics.LogError("Datatable of type " + typeof(T).ToString() + " has encoured an error. Exception : " + e.ToString());
        }
    }
    /*
     * Write the inner data of this Datatable to an xmlPath
     * */
    public virtual void Serialize(string xmlPath)
    {
        try
        {
            XmlDocument doc = new XmlDocument();

            //xml declaration is recommended, but not mandatory
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, string.Empty);

            //create a root element representing a collection of xml data, can contain several different types of elements
            XmlElement root = doc.CreateElement("Datatable");
            // The xsi and xsd namespace declarations match what XmlSerializer writes, so files
            // saved here load back through Deserialize.
            XmlAttribute xmlnsxsi = doc.CreateAttribute("xmlns:xsi");
            xmlnsxsi.Value = "http://www.w3.org/2001/XMLSchema-instance";
            root.Attributes.Append(xmlnsxsi);

            XmlAttribute xmlnsxsd = doc.CreateAttribute("xmlns:xsd" );
            xmlnsxsd.Value = "http://www.w3.org/2001/XMLSchema";
            root.Attributes.Append(xmlnsxsd);

            //add the new node to the document

            doc.AppendChild(xmldecl);
            doc.AppendChild(root);

            //Create an XPathNavigator to do the appendchild
            XPathNavigator xpathNavigator = root.CreateNavigator();

            // Elements are written as children of the Datatable root in dictionary enumeration
            // order, which is not guaranteed to be insertion order.
            using (var writer = xpathNavigator.AppendChild())
            {
                foreach (T element in GetValues())
                {
                    var ser = new XmlSerializer(typeof(T));
                    ser.Serialize(writer, element);
                }
            }

            // Create directory if it is not exist.
            string directoryName = Path.GetDirectoryName(xmlPath);
            // A bare file name gives an empty directory name; the file is then saved in the
            // current directory without creating one.
            if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            doc.Save(xmlPath);
        }
        catch (Exception ex)
        {
            Diagnostics.LogWarning("[Datatable] Serialize: failed to serialize the datatable to file '" + xmlPath + "'.", ex.ToString());
        }
    }

    public virtual bool TryGetValue(string name, out T value)
    {
        return base.TryGetValue((StaticString)name, out value);
    }

    //! Add an XML element
    protected virtual void AddElement(T dataElement)
    {
        // Unnamed elements cannot be keyed, so they are rejected before any dictionary access.
        if (string.IsNullOrEmpty((string)dataElement.Name))
        {
            Diagnostics.LogError("[Datatable] AddElement: The element has no name.", "(datatable of type: " + GetType().ToString() + ", element of type: " + dataElement.GetType().ToString() + ")");
            return;
        }

        if (!ContainsKey(dataElement.Name))
        {
            Add(dataElement.Name, dataElement);
        }
        else if (isSilent)
        {
            // The indexer overwrites, so the last element loaded with a given name wins.
            this[dataElement.Name]=dataElement;
        }
        else
        {
            Diagnostics.LogError("Key already exists : " + (string)dataElement.Name + ". This element has been skiped.");
        }
    }

    protected virtual void UnloadGame()
    {
    }
}
