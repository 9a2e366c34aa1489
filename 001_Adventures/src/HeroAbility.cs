using System;
using System.Xml.Serialization;

/// <summary>
/// An ability a hero learns with ability points, once the abilities it depends on are learned. Its
/// descriptors go to the hero's simulation object.
/// </summary>
[Serializable, XmlRoot(ElementName = "HeroAbility"), XmlType(TypeName = "HeroAbility")]
public class HeroAbility : IDatatableElement
{
	#region Fields

	private AIParametersDatatableElement aiParameters;

	#endregion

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

	[XmlAttribute("AbilityPointCost")]
	public int AbilityPointCost { get; set; }

	/// <summary>
	/// How much the AI values the ability for each kind of hero; read from the AI parameters
	/// datatable on first use, blank when it has none.
	/// </summary>
	[XmlIgnore]
	public AIParametersDatatableElement AIParameters
	{
		get
		{
			if (this.aiParameters == null)
			{
				IAIParametersDatatable datatable = _Datatables.GetDatatable<IAIParametersDatatable>();
				if (datatable != null)
				{
					this.aiParameters = datatable.GetValue(this.Name);
				}

				if (this.aiParameters == null)
				{
					this.aiParameters = new AIParametersDatatableElement();
					this.aiParameters.Name = this.Name;
				}
			}

			return this.aiParameters;
		}
	}

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

	[XmlIgnore]
	public string[] AbilitiesDependencies { get; set; }

	/// <summary>
	/// The names, comma-separated.
	/// </summary>
	[XmlAttribute("Dependencies")]
	public string XmlSerializableAbilitiesDependencies
	{
		get
		{
			return (this.AbilitiesDependencies != null) ? string.Join(",", this.AbilitiesDependencies) : string.Empty;
		}

		set
		{
			this.AbilitiesDependencies = string.IsNullOrEmpty(value) ? new string[0] : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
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
}
