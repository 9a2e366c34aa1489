using System;
using System.Xml.Serialization;

/// <summary>
/// The model of a hero: its names, its class descriptors, the attributes its panel shows and its
/// portrait. Heroes of the recruitment pool are made from it.
/// </summary>
[Serializable, XmlRoot(ElementName = "HeroProfile"), XmlType(TypeName = "HeroProfile")]
public class HeroProfile : IDatatableElement
{
	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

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

	[XmlAttribute("FirstName")]
	public string FirstName { get; set; }

	[XmlAttribute("LastName")]
	public string LastName { get; set; }

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

	[XmlIgnore]
	public string[] AttributesName { get; set; }

	/// <summary>
	/// The names, comma-separated.
	/// </summary>
	[XmlAttribute("Attributes")]
	public string XmlSerializableAttributesName
	{
		get
		{
			return (this.AttributesName != null) ? string.Join(",", this.AttributesName) : string.Empty;
		}

		set
		{
			this.AttributesName = string.IsNullOrEmpty(value) ? new string[0] : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	[XmlIgnore]
	public string[] Descriptors { get; set; }

	/// <summary>
	/// The names, comma-separated.
	/// </summary>
	[XmlAttribute("Descriptors")]
	public string XmlSerializableDescriptors
	{
		get
		{
			return (this.Descriptors != null) ? string.Join(",", this.Descriptors) : string.Empty;
		}

		set
		{
			this.Descriptors = string.IsNullOrEmpty(value) ? new string[0] : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// A new hero of this profile, available for recruitment, with the next hero id.
	/// </summary>
	public Hero CreateHero()
	{
		Hero hero = this.CreateDummy();
		if (hero != null)
		{
			hero.ID = ++Hero.LastID;
		}

		return hero;
	}

	/// <summary>
	/// A hero of this profile without an id, for a saved hero to be read into.
	/// </summary>
	public Hero CreateDummy()
	{
		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		Hero hero = new Hero();
		hero.HeroProfile = this;
		hero.FirstName = this.FirstName;
		hero.LastName = this.LastName;
		hero.SimulationObject = new SimulationObject("Hero");
		SimulationObjectDescriptor classDescriptor;
		if (descriptorDatatable.TryGetValue("ClassHero", out classDescriptor))
		{
			hero.SimulationObject.AddDescriptor(classDescriptor);
		}

		if (this.Descriptors != null)
		{
			for (int index = 0; index < this.Descriptors.Length; index++)
			{
				SimulationObjectDescriptor descriptor;
				if (descriptorDatatable.TryGetValue(this.Descriptors[index], out descriptor))
				{
					hero.SimulationObject.AddDescriptor(descriptor);
				}
				else
				{
					Diagnostics.LogWarning("[HeroProfile] CreateDummy: unknown descriptor '" + this.Descriptors[index] + "' in profile '" + this.Name + "'.");
				}
			}
		}

		hero.SimulationObject.RefreshProperties();
		return hero;
	}

	#endregion
}
