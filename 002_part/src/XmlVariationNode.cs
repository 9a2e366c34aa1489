using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class define the Variation tag that can be used in macro.
/// </summary>
[XmlRoot("Variation")]
[XmlType("Variation")]
[Serializable]
public class XmlVariationNode : XmlNode
{
	public XmlVariationNode() : base()
	{
		this.Type = "Variation";
		this.Weights = string.Empty;
		// Any of these characters splits Weights, so "1,2;3" gives three weights. The setter
		// ignores an empty Separator attribute and keeps the default.
		this.Separators = ",;:/|";
	}

	[XmlAttribute("Weights")]
	public string Weights
	{
		get;
		set;
	}

	private string separators;
	[XmlAttribute("Separator")]
	public string Separators
	{
		get
		{
			return this.separators;
		}

		set
		{
			if (!string.IsNullOrEmpty(value))
			{
				this.separators = value;
			}
		}
	}
}
