using System;
using System.Xml.Serialization;

/// <summary>
/// A module that ship designs carry on their hull. Its weight counts against the hull's, some take
/// population to build, and its descriptors make the module's simulation object on the ship.
/// </summary>
[Serializable, XmlRoot("Module"), XmlType("Module")]
public class Module : BaseElement
{
	#region Fields

	/// <summary>
	/// The prerequisite failure of a module whose resources are missing.
	/// </summary>
	public static readonly BitField.Flag Failure_NoResource = (BitField.Flag)BaseElement.PrerequisitesFailMask.Resource;

	#endregion

	#region Properties

	/// <summary>
	/// The kind of module, shared by every module of the class.
	/// </summary>
	[XmlIgnore]
	public virtual StaticString ModuleFamily
	{
		get
		{
			return "Module";
		}
	}

	/// <summary>
	/// The family and the category, which together tell which modules replace one another.
	/// </summary>
	[XmlIgnore]
	public string FullCategory
	{
		get
		{
			return this.ModuleFamily + "/" + this.Category;
		}
	}

	[XmlAttribute("Category")]
	public string XmlSerializableCategory
	{
		get
		{
			return this.Category;
		}

		set
		{
			this.Category = value;
		}
	}

	[XmlAttribute("Level")]
	public int Level { get; set; }

	[XmlAttribute("Priority")]
	public float Priority { get; set; }

	[XmlAttribute("MilitaryPower")]
	public float MilitaryPower { get; set; }

	[XmlAttribute("MilitaryPowerInvasion")]
	public float MilitaryPowerInvasion { get; set; }

	[XmlAttribute("Weight")]
	public float Weight { get; set; }

	/// <summary>
	/// Weight added whatever the hull.
	/// </summary>
	[XmlAttribute("WeightFlat")]
	public float WeightFlat { get; set; }

	/// <summary>
	/// Weight as a share of the hull's maximum weight.
	/// </summary>
	[XmlAttribute("WeightPercent")]
	public float WeightPercent { get; set; }

	[XmlAttribute("SpecialSlotWeight")]
	public float SpecialSlotWeight { get; set; }

	[XmlAttribute("PopulationCost")]
	public int PopulationCost { get; set; }

	#endregion

	#region Methods

	/// <summary>
	/// The weight on the given ship: its own, plus the flat part, plus its share of the ship's
	/// maximum weight.
	/// </summary>
	public float GetWeight(Empire owner, SimulationObject context)
	{
		float weight = this.Weight + this.WeightFlat;
		if (context != null && this.WeightPercent != 0f)
		{
			weight += this.WeightPercent * context.GetPropertyValue(SimulationObjectProperties.MaxWeight, 0f);
		}

		return weight;
	}

	public float GetSpecialSlotWeight(Empire owner, SimulationObject context)
	{
		return this.SpecialSlotWeight;
	}

	public int GetPopulationCost(Empire owner, SimulationObject context)
	{
		return this.PopulationCost;
	}

	/// <summary>
	/// Gives the module's descriptors to the module's simulation object.
	/// </summary>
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
				Diagnostics.LogWarning("[Module] BuildSimulationObject: unknown descriptor '" + this.Descriptors[index] + "' in module '" + this.Name + "'.");
			}
		}
	}

	#endregion

	#region Nested types

	/// <summary>
	/// The path of a prefab under the resources.
	/// </summary>
	public class Prefab
	{
		[XmlAttribute("Path")]
		public string Path { get; set; }
	}

	/// <summary>
	/// A prefab for an alteration of the module; the one without an alteration is the default.
	/// </summary>
	public class AlterationPrefab
	{
		[XmlAttribute("Alteration")]
		public string Alteration { get; set; }

		[XmlAttribute("Path")]
		public string Path { get; set; }
	}

	public class AlterationPrefabs : System.Collections.Generic.List<AlterationPrefab>
	{
		/// <summary>
		/// The path for the alteration, else the default one; null when there is neither.
		/// </summary>
		public string Find(string alteration)
		{
			string defaultPath = null;
			for (int index = 0; index < this.Count; index++)
			{
				if (string.IsNullOrEmpty(this[index].Alteration))
				{
					defaultPath = this[index].Path;
				}
				else if (this[index].Alteration == alteration)
				{
					return this[index].Path;
				}
			}

			return defaultPath;
		}
	}

	#endregion
}
