using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A way to run a star system (food, industry, science ...): the weights that the system's AI
/// puts in its context while the system holds this assignation.
/// </summary>
[Serializable]
[XmlType("StarSystemAssignation")]
public class AIStarSystemAssignation : IDatatableElement
{
	#region Constructors
	public AIStarSystemAssignation()
	{
		this.Parameters = new List<AIParametersDatatableElement.AIParameter>();
	}
	#endregion

	#region Properties
	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	[XmlElement("Parameter")]
	public List<AIParametersDatatableElement.AIParameter> Parameters { get; set; }
	#endregion
}
