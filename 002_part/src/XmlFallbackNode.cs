using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class defines the Fallback tag used in macro.
/// </summary>
[XmlRoot("Fallback")]
[XmlType("Fallback")]
[Serializable]
public class XmlFallbackNode : XmlNode
{
	/// <summary>
	/// While the traversal already has a current object, a Fallback node and its children are
	/// skipped.
	/// </summary>
	public XmlFallbackNode()
	{
		this.Type = "Fallback";
	}
}
