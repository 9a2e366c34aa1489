using System;
using System.Xml.Serialization;

/// <summary>
/// The hull of a ship design: its size and variation, the weight of modules it can carry, the
/// command points it takes in a fleet, and the descriptors of the ship's simulation object.
/// </summary>
[Serializable, XmlRoot("Hull"), XmlType("Hull")]
public class Hull : BaseElement
{
	#region Properties

	[XmlAttribute("ShipSize")]
	public string ShipSize { get; set; }

	[XmlAttribute("Variation")]
	public string Variation { get; set; }

	[XmlAttribute("CommandPoint")]
	public float CommandPoint { get; set; }

	[XmlAttribute("MaxWeight")]
	public float MaxWeight { get; set; }

	[XmlAttribute("MilitaryPower")]
	public float MilitaryPower { get; set; }

	#endregion

	#region Methods

	public void BuildSimulationObject(SimulationObject simulationObject)
	{
		Diagnostics.Assert(simulationObject != null);
		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		if (this.Descriptors == null)
		{
			return;
		}

		for (int index = 0; index < this.Descriptors.Length; index++)
		{
			SimulationObjectDescriptor descriptor;
			if (descriptorDatatable.TryGetValue(this.Descriptors[index], out descriptor))
			{
				simulationObject.AddDescriptor(descriptor);
			}
			else
			{
				Diagnostics.LogWarning("[Hull] BuildSimulationObject: unknown descriptor '" + this.Descriptors[index] + "' in hull '" + this.Name + "'.");
			}
		}
	}

	#endregion
}
