using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

/// <summary>
/// The AI weights of a game element, named after it: the AI adds up each parameter's value times
/// the weight its context gives to that parameter's name.
/// </summary>
[Serializable]
[XmlType("AIParameters")]
public class AIParametersDatatableElement : IDatatableElement
{
	#region Constructors
	public AIParametersDatatableElement()
	{
		this.AIParameters = new List<AIParametersDatatableElement.AIParameter>();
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

	[XmlElement("AIParameter")]
	public List<AIParametersDatatableElement.AIParameter> AIParameters { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// A parameter the element does not have weighs 0.
	/// </summary>
	public float GetAIParameter(StaticString name)
	{
		for (int index = 0; index < this.AIParameters.Count; index++)
		{
			if (this.AIParameters[index].Name == name)
			{
				return this.AIParameters[index].Value;
			}
		}

		return 0f;
	}
	#endregion

	#region Nested types
	[Serializable]
	public class AIParameter
	{
		[XmlIgnore]
		public StaticString Name { get; private set; }

		[XmlIgnore]
		public float Value { get; private set; }

		[XmlAttribute("Name")]
		public string SerializableName
		{
			get { return this.Name; }
			set { this.Name = value; }
		}

		/// <summary>
		/// A value that does not parse counts as 0.
		/// </summary>
		[XmlAttribute("Value")]
		public string SerializableValue
		{
			get
			{
				return this.Value.ToString(CultureInfo.InvariantCulture);
			}

			set
			{
				float parsedValue;
				float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue);
				this.Value = parsedValue;
			}
		}
	}
	#endregion
}
