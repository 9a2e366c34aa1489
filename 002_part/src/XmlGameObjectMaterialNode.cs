/*
 * Defines the Material tag read by the mapping serializer, whose attributes feed the texture paths
 * built by the material add-in. Prefix and Suffix start empty, so a missing attribute adds nothing
 * to a path. Path and Shader start null.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class defines the Material tag used in macro.
/// </summary>
[XmlType("Material")]
[XmlRoot("Material")]
[Serializable]
public class XmlGameObjectMaterialNode : XmlNode
{
	public XmlGameObjectMaterialNode()
	{
		this.Type = "Material";
		this.Prefix = string.Empty;
		this.Suffix = string.Empty;
	}

	/// <summary>
	/// Child nodes are written as Node elements.
	/// </summary>
	[XmlElement(Type = typeof(XmlNode), ElementName = "Node")]
	public XmlNode[] Nodes
	{
		get;
		set;
	}

	[XmlAttribute("Path")]
	public string Path
	{
		get;
		set;
	}

	[XmlAttribute("Shader")]
	public string ShaderName
	{
		get;
		set;
	}

	[XmlAttribute("Prefix")]
	public string Prefix
	{
		get;
		set;
	}

	[XmlAttribute("Suffix")]
	public string Suffix
	{
		get;
		set;
	}
}
