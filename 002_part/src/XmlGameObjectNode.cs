using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class defines a GameObject tag used in macro.
/// </summary>
[XmlType("GameObject")]
[XmlRoot("GameObject")]
[Serializable]
public class XmlGameObjectNode : XmlNode
{
	/// <summary>
	/// Without a Prefab attribute the add-in creates no object, so the children are not visited.
	/// </summary>
	public XmlGameObjectNode()
	{
		this.Type = "GameObject";
		this.Prefab = null;
	}

	[XmlAttribute("Prefab")]
	public string Prefab
	{
		get;
		set;
	}
}
