using System;
using System.Xml;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class represents one mapping. It is used in the mapping collection.
/// </summary>
[XmlRoot("Mapping")]
[XmlType("Mapping")]
[Serializable]
public class XmlMapping
{
	public XmlMapping()
	{
	}

	[XmlAttribute("Category")]
	public string Category
	{
		get;
		set;
	}

	/// <summary>
	/// Only Node, Variation, GameObject and Fallback elements are read at the top level of a
	/// mapping.
	/// </summary>
	[XmlElement(Type = typeof(XmlNode), ElementName = "Node")]
	[XmlElement(Type = typeof(XmlVariationNode), ElementName = "Variation")]
	[XmlElement(Type = typeof(XmlGameObjectNode), ElementName = "GameObject")]
	[XmlElement(Type = typeof(XmlFallbackNode), ElementName = "Fallback")]
	public XmlNode[] Nodes
	{
		get;
		set;
	}

	// Utility function: internal method to prepare data once the deserialize process is done.
	internal void OnPostDeserialize()
	{
		// If we need a post process on the nodes.
		if (null != this.Nodes)
		{
			// Each top-level node runs its own post-deserialize step; a mapping with no nodes is
			// left as is.
			foreach (XmlNode node in this.Nodes)
			{
				node.OnPostDeserialize();
			}
		}
	}
}
