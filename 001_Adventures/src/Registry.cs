/*
 * Keeps a flat dictionary of string values keyed by slash-separated element paths. The dictionary
 * is filled by flattening an XML document and written back as XML by Export. Both public Import
 * overloads clear the store first. They then walk the root's children through the private
 * recursive Import, which turns each text node into one entry. Typed reads go through
 * Convert.ChangeType, and SetValue remembers the first value it overwrites per key so RestoreValue
 * can put it back. Export and both public Import overloads run inside try blocks whose exceptions
 * are discarded.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using System.Xml;
using System.Xml.Serialization;

[System.Serializable]
[XmlTypeAttribute("Registry")]
[XmlRootAttribute("Registry")]
public class Registry
{
    #region Fields

    /// <summary>
    /// The collection containing the items that are stored in the registry.
    /// </summary>
    private Dictionary<StaticString, string> registers;

    /// <summary>
    /// Contains the old values of the registers that has been modified since the last export or import.
    /// </summary>
    private Dictionary<StaticString, string> oldValues;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the Registry class.
    /// </summary>
    public Registry()
    {
        this.registers = new Dictionary<StaticString, string>();
        // Holds, per key, the value that was in place before its first overwrite through SetValue;
        // entries leave only through RestoreValue, since Clear and the imports do not empty it.
        this.oldValues = new Dictionary<StaticString, string>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Flag set to true when this registry has been modified since the last export.
    /// </summary>
    public bool Modified
    {
        // Set by SetValue when it stores a value, reset by Clear, a completed Export and a file
        // Import; removals and RestoreValue leave it as it was.
        get;
        private set;
    }

    #endregion

    #region Methods

    public void Clear()
    {
        this.registers.Clear();
        this.Modified = false;
    }

    public void Export(string path)
    {
        try
        {
            // create the document
            XmlDocument dom = new XmlDocument();
            XmlDeclaration declaration = dom.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, string.Empty);
            XmlElement registryNode = dom.CreateElement("Registry");
            XmlAttribute attribute = dom.CreateAttribute("xmlns:xsi");
            attribute.Value = "http://www.w3.org/2001/XMLSchema-instance";
            registryNode.Attributes.Append(attribute);
            attribute = dom.CreateAttribute("xmlns:xsd");
            attribute.Value = "http://www.w3.org/2001/XMLSchema";
            registryNode.Attributes.Append(attribute);

            // export the nodes
            try
            {
                dom.AppendChild(declaration);
                dom.AppendChild(registryNode);
                foreach (KeyValuePair<StaticString, string> kvp in this.registers)
                {
                    // Each key gets one more leading slash before CreateNodeFromXPath builds the
                    // node, whose text then receives the stored value.
                    string xpath = '/' + ( string )kvp.Key;
                    XmlNode node = dom.CreateNodeFromXPath(xpath);
                    node.InnerText = kvp.Value;
                }

                // ensure the directory exists
                string path2 = Path.GetDirectoryName(path);
                // GetDirectoryName yields an empty string for a bare file name, in which case no
                // directory is created and the file is written relative to the working directory.
                if (!string.IsNullOrEmpty(path2) && !Directory.Exists(path2))
                {
                    Directory.CreateDirectory(path2);
                }

                // save the document
                dom.Save(path);

                // states we are not modified
                this.Modified = false;
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    public void Import(string path, string xpath = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            // create the XML document to read
            XmlDocument dom = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities the file
            // refers to.
            dom.XmlResolver = null;
            string xml = File.ReadAllText(path);
            // An empty file skips loading, leaves DocumentElement null and keeps the current
            // entries, though Modified is still reset below.
            if (!string.IsNullOrEmpty(xml))
            {
                dom.LoadXml(xml);
            }

            // import the nodes
            if (dom.DocumentElement != null)
            {
                Clear();
                XmlNode documentNode = dom.DocumentElement;
                // The optional xpath is evaluated from the root element; when it matches nothing
                // the whole root is imported, and either way the chosen node's own name is left
                // out of the keys.
                if (!string.IsNullOrEmpty(xpath))
                {
                    XmlNode subDocumentNode = documentNode.SelectSingleNode(xpath);
                    if (subDocumentNode != null)
                    {
                        documentNode = subDocumentNode;
                    }
                }
                // A repeated element path makes the dictionary Add throw; the catch then leaves
                // the store holding only the entries read before it, with Modified untouched.
                foreach (XmlNode node in documentNode.ChildNodes)
                {
                    Import(node, string.Empty);
                }
            }

            // states we are not modified
            this.Modified = false;
        }
        catch
        {
        }
    }

    public void Import(TextAsset textAsset)
    {
        if (null == textAsset)
        {
            return;
        }
        try
        {
            // create the XML document to read
            XmlDocument dom = new XmlDocument();
            dom.XmlResolver = null;
            dom.LoadXml(textAsset.text);

            // import the nodes
            if (dom.DocumentElement == null)
            {
                return;
            }
            Clear();
            foreach (XmlNode node in dom.DocumentElement.ChildNodes)
            {
                Import(node, string.Empty);
            }
        }
        catch
        {
        }
    }

    public string GetValue(StaticString key)
    {
        if (this.registers.ContainsKey(key))
        {
            return this.registers[key];
        }
        return null;
    }

    public T GetValue<T>(StaticString key)
    {
        if (this.registers.ContainsKey(key))
        {
            // Convert.ChangeType without a format provider parses with the current culture, so
            // reading a decimal value such as 1.5 as float depends on the machine's culture; an
            // unparseable value throws to the caller.
            return (T)Convert.ChangeType((object)this.registers[key], typeof(T));
        }
        return default(T);
    }

    public T GetValue<T>(StaticString key, T defaultValue)
    {
        if (this.registers.ContainsKey(key))
        {
            return (T)Convert.ChangeType((object)this.registers[key], typeof(T));
        }

        return defaultValue;
    }

    public T[] GetArrayValue<T>(StaticString path, string defaultValue)
    {
        string s;
        if (!TryGetValue(path, out s))
        {
            s = defaultValue;
        }
        // Example: a stored "2;4;8" read as int gives {2, 4, 8}; the default string is split the
        // same way, so it must be non-null when the key may be missing.
        string[] stringValues = s.Split(new char[]
				{
					';'
				});
        T[] array = new T[stringValues.Length];
        for (int i = 0; i < stringValues.Length; i++)
        {
            object objValue = Convert.ChangeType(stringValues[i], typeof(T));
            array[i] = (T)objValue;
        }
        return array;
    }

    /// <summary>
    /// Example: with "/A" = "1", SetValue("/A", "2") then SetValue("/A", "3") keeps "1" in
    /// oldValues; an empty value deletes the key instead, and a new key records no old value.
    /// </summary>
    public void SetValue(StaticString key, string value)
    {
        if (!string.IsNullOrEmpty((string)key))
        {
            if (this.registers.ContainsKey(key))
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (!this.oldValues.ContainsKey(key))
                    {
                        this.oldValues.Add(key, this.registers[key]);
                    }
                    this.registers[key] = value;
                    this.Modified = true;
                }
                else
                {
                    this.registers.Remove(key);
                }
            }
            else if (!string.IsNullOrEmpty(value))
            {
                this.registers.Add(key, value);
                this.Modified = true;
            }
        }
    }

    /// <summary>
    /// A key with no saved old value, such as one first added by SetValue, is removed; a key
    /// already deleted is not in registers, so nothing is restored.
    /// </summary>
    public void RestoreValue(StaticString key)
    {
        if (!string.IsNullOrEmpty((string)key))
        {
            if (this.registers.ContainsKey(key))
            {
                if (this.oldValues.ContainsKey(key))
                {
                    this.registers[key] = this.oldValues[key];
                    this.oldValues.Remove(key);
                }
                else
                {
                    this.registers.Remove(key);
                }
            }
        }
    }


    public bool TryGetValue(StaticString key, out string value)
    {
        return this.registers.TryGetValue(key, out value);
    }

    public bool TryGetValue<T>(StaticString key, out T value)
    {
        if (this.registers.ContainsKey(key))
        {
            value = (T)Convert.ChangeType((object)this.registers[key], typeof(T));
            return true;
        }
        value = default(T);
        return false;
    }

    public string[] FindAll(Predicate<KeyValuePair<StaticString, string>> match)
    {
        List<string> list = new List<string>();
        foreach (var kvp in this.registers)
        {            
            if (match(kvp))
            {
                list.Add(kvp.Value);
            }
        }
        return list.ToArray();
    }

    public T[] FindAll<T>(Predicate<KeyValuePair<StaticString, T>> match)
    {
        List<T> list = new List<T>();
        foreach (var kvp0 in this.registers)
        {
            // Every value is converted before the predicate runs, so one value that cannot become
            // T throws even if it would not have matched.
            KeyValuePair<StaticString, T> kvp = new KeyValuePair<StaticString, T>(kvp0.Key, (T)Convert.ChangeType((object)kvp0.Value, typeof(T)));
            if (match(kvp))
            {
                list.Add(kvp.Value);
            }
        }
        return list.ToArray();
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Builds keys by appending each element name to the path:
    /// &lt;Audio&gt;&lt;Volume&gt;5&lt;/Volume&gt;&lt;/Audio&gt; under the root yields key
    /// "/Audio/Volume" with value "5". Elements without children, and attributes, add nothing.
    /// </summary>
    private void Import(XmlNode node, string path)
    {
        Diagnostics.Assert(null != node);


        if (node.NodeType == XmlNodeType.Text)
        {
            this.registers.Add(path, node.Value);
        }
        else if (node.HasChildNodes)
        {
            path = path + '/' + node.Name ;
            foreach (XmlNode child in node.ChildNodes)
            {
                Import(child, path);
            }
        }
    }

    #endregion
}
