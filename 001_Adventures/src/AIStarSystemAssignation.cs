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

	/// <summary>
	/// Where the assignation comes when the star systems are sorted by assignation.
	/// </summary>
	[XmlAttribute]
	public int Priority { get; set; }

	[XmlElement("Parameter")]
	public List<AIParametersDatatableElement.AIParameter> Parameters { get; set; }
	#endregion
}
