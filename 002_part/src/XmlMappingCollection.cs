/*
 * Loads Mapping elements from an XML file and groups them by their Category attribute, so that all
 * mappings for one category can be fetched together.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class is the future mapping manager.
/// </summary>
public class XmlMappingCollection
{
	public XmlMappingCollection()
	{
	}

	public void Deserialize(string path)
	{
		// optional: check if the path is good.
		if (null == path) 
		{
			throw new ArgumentNullException();
		}

		// A missing file is not an error; the collection is left unchanged.
		if (File.Exists(path) == false)
		{
			return;
		}

		XmlDocument document = new XmlDocument();
		// With no resolver, external DTDs and entities are not fetched while the file loads.
		document.XmlResolver = null;
		document.Load(path);

		XmlNodeList nodes = document.SelectNodes("/Mappings/Mapping");

		// Each Mapping is deserialized on its own, so one that fails is logged and the others
		// still load.
		foreach (XmlElement element in nodes)
		{
			Deserialize(element);
		}
	}

	public void Deserialize(XmlElement element)
	{
		if (null == element)
		{
			throw new ArgumentNullException();
		}

		// The extra types let the serializer read the derived node classes.
		XmlSerializer serializer = new XmlSerializer(typeof(XmlMapping), this.types);
		TextReader textReader = new StringReader(element.OuterXml);

		try
		{
			if (null != serializer && null != textReader)
			{
				XmlMapping mapping = serializer.Deserialize(textReader) as XmlMapping;
				mapping.OnPostDeserialize();
				// Mappings without a Category or without nodes are dropped. The rest are appended
				// to their category's list in document order.
				if (!string.IsNullOrEmpty(mapping.Category) && null != mapping.Nodes)
				{
					List<XmlMapping> mappingNodes;
					if (!this.mappings.TryGetValue(mapping.Category, out mappingNodes))
					{
						mappingNodes = new List<XmlMapping>();
						this.mappings.Add(mapping.Category, mappingNodes);
					}

					mapping.OnPostDeserialize();
					mappingNodes.Add(mapping);
				}
			}
		}
		catch (Exception e)
		{
			Diagnostics.LogError("[XmlMappingCollection] Deserialize: deserialization failed.", e.Message);
		}
		finally
		{
			textReader.Close();
		}
	}

	public XmlMapping[] Resolve(string category)
	{
		List<XmlMapping> items;
		if (!string.IsNullOrEmpty(category) && this.mappings.TryGetValue(category, out items))
		{	
			// Returns a new array, so callers can't change the stored list. An empty or unknown
			// category gives null.
			return items.ToArray();
		}

		return null;
	}


	private Dictionary<string, List<XmlMapping>> mappings = new Dictionary<string, List<XmlMapping>>();

	private Type[] types = new Type[] {
		typeof(XmlNode),
		typeof(XmlGameObjectNode),
		typeof(XmlGameObjectMaterialNode),
		typeof(XmlGameObjectTransformNode),
		typeof(XmlVariationNode)
	};
}
