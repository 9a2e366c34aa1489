/*
 * Loads datatable elements by searching a whole XML document for nodes named after element types,
 * instead of reading one list under a Datatable root. Each load registers T's XML type name in
 * XmlElementNameByType. It then deserializes every matching node anywhere in the document for
 * every registered type and node name. A missing element name is filled from the parent node's
 * Name attribute before AddElement stores the element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class DocumentDatatable<T> : Datatable<T> where T : IDatatableElement
{
    private Dictionary<Type, List<string>> xmlElementNameByType = new Dictionary<Type, List<string>>();

    /// <summary>
    /// Callers may register extra types and node names before loading; every registered type must
    /// be castable to T.
    /// </summary>
    public Dictionary<Type, List<string>> XmlElementNameByType
    {
        get
        {
            return xmlElementNameByType;
        }
    }

    /// <summary>
    /// Unlike the path overload, load and parse errors here are not caught and reach the caller.
    /// </summary>
    public override void Deserialize(TextAsset xmlAsset)
    {
        var doc = new XmlDocument();
        // With no resolver, the document loads without fetching external DTDs or entities.
        doc.XmlResolver = null;
        TextReader textReader = new StringReader(xmlAsset.text);
        doc.Load(textReader);

        DeserializeDocument(doc);
    }

    public override T[] Deserialize(string xmlPath)
    {
        try
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xmlPath);
            return DeserializeDocument(doc);
        }
        catch (Exception e)
        {
            Diagnostics.LogError("Datatable of type " + typeof(T).ToString() + " cannot open the file with path : " + xmlPath + " Exception : " + e.ToString());
            return null;
        }
    }

    private T[] DeserializeDocument(XmlDocument xmlDocument)
    {
        XmlTypeAttribute[] typeAttributes = (XmlTypeAttribute[])typeof(T).GetCustomAttributes(typeof(XmlTypeAttribute), false);
        // Without an XmlType attribute, the node name searched for is the type's full name.
        string typeName = typeof(T).ToString();
        if (typeAttributes.Length > 0)
        {
            typeName = typeAttributes[0].TypeName;
        }

        List<string> xmlElementNameList;
        if (XmlElementNameByType.TryGetValue(typeof(T), out xmlElementNameList))
        {
            // The type name is registered only once, so repeated loads do not search the same node
            // name several times; a second file's pass still re-reads every registered name.
            if (!xmlElementNameList.Contains(typeName))
            {
                xmlElementNameList.Add(typeName);
            }
        }
        else
        {
            XmlElementNameByType.Add(typeof(T), new List<string>() { typeName });
        }

        var elements = new List<T>();
        foreach (var pair in XmlElementNameByType)
        {
            foreach (string nodeName in pair.Value)
            {
                // The "//" path matches nodes at any depth, so nested elements are found too.
                var nodes = xmlDocument.SelectNodes("//" + nodeName);
                var root = new XmlRootAttribute(nodeName);
                var serializer = new XmlSerializer(pair.Key, root);
                foreach (XmlNode node in nodes)
                {
                    var nodeXmlReader = new XmlNodeReader(node);
                    var element = (T)serializer.Deserialize(nodeXmlReader);
                    nodeXmlReader.Close();
                    if (string.IsNullOrEmpty((string)element.Name))
                    {
                        XmlNode parentNode = node.ParentNode;
                        if (null != parentNode && null != parentNode.Attributes)
                        {
                            XmlAttribute nameAttribute = parentNode.Attributes["Name"];
                            if (null != nameAttribute)
                            {
                                element.Name = (StaticString)nameAttribute.Value;
                            }
                        }
                    }

                    elements.Add(element);
                    AddElement(element);
                }
            }
        }

        return elements.ToArray();
    }
}
