using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A named, typed bundle of property descriptors and property modifier descriptors. Adding it to a
/// SimulationObject creates the properties, tags the object with the descriptor's name and routes
/// the modifiers along their paths. In a datatable it reads as:
/// &lt;SimulationDescriptor Name="..." Type="..."&gt;
///   &lt;SimulationPropertyDescriptors&gt;&lt;SimulationPropertyDescriptor Name="..." Value="..."/&gt;...
///   &lt;SimulationModifierDescriptors&gt;&lt;SimulationModifierDescriptor TargetProperty="..." Path="..." Value="..." OperationType="..."/&gt;...
/// </summary>
[Serializable]
[XmlType("SimulationDescriptor")]
public class SimulationObjectDescriptor : IDatatableElement
{
	#region Constructors

	public SimulationObjectDescriptor()
	{
		this.Name = StaticString.Empty;
		this.Type = StaticString.Empty;
		this.Serializable = true;
		this.PropertyDescriptors = new List<SimulationObjectPropertyDescriptor>();
		this.PropertyModifierDescriptors = new List<SimulationObjectPropertyModifierDescriptor>();
	}

	public SimulationObjectDescriptor(StaticString name, StaticString type) : this()
	{
		this.Name = name;
		this.Type = type;
	}

	#endregion

	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlIgnore]
	public StaticString Type { get; set; }

	/// <summary>
	/// Only serializable descriptors are saved (by name) with the object that holds them.
	/// </summary>
	[XmlAttribute]
	public bool Serializable { get; set; }

	[XmlArray("SimulationPropertyDescriptors")]
	[XmlArrayItem("SimulationPropertyDescriptor")]
	public List<SimulationObjectPropertyDescriptor> PropertyDescriptors { get; set; }

	[XmlArray("SimulationModifierDescriptors")]
	[XmlArrayItem("SimulationModifierDescriptor")]
	public List<SimulationObjectPropertyModifierDescriptor> PropertyModifierDescriptors { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get
		{
			return (this.Name != null) ? this.Name.ToString() : string.Empty;
		}

		set
		{
			this.Name = new StaticString(value);
		}
	}

	[XmlAttribute("Type")]
	public string XmlSerializableType
	{
		get
		{
			return (this.Type != null) ? this.Type.ToString() : string.Empty;
		}

		set
		{
			this.Type = new StaticString(value);
		}
	}

	#endregion
}
