using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class defines the Transform node used in macro.
/// </summary>
[XmlType("Transform")]
[XmlRoot("Transform")]
[Serializable]
public class XmlGameObjectTransformNode : XmlNode
{
	public XmlGameObjectTransformNode()
	{
		this.Type = "Transform";
		// Defaults to 1, so a Transform without UniformScale leaves the scale unchanged.
		this.UniformScale = 1.0F;
	}

	[XmlAttribute("UniformScale")]
	public float UniformScale
	{
		get;
		set;
	}
}
