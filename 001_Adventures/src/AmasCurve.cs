using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// A named constraint curve of the Amas: it maps an agent's value, brought to [0;1], to the
/// agent's criticity. The curve goes through the keys, in order of time.
/// </summary>
[Serializable]
[XmlType("AmasCurve")]
public class AmasCurve : IDatatableElement
{
	#region Fields
	private AnimationCurve animationCurve;
	#endregion

	#region Constructors
	public AmasCurve()
	{
		this.Keys = new List<AmasCurve.Key>();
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

	[XmlElement("Key")]
	public List<AmasCurve.Key> Keys { get; set; }

	/// <summary>
	/// Built from the keys the first time it is asked for.
	/// </summary>
	[XmlIgnore]
	public AnimationCurve curve
	{
		get
		{
			if (this.animationCurve == null)
			{
				Keyframe[] keyframes = new Keyframe[this.Keys.Count];
				for (int index = 0; index < this.Keys.Count; index++)
				{
					keyframes[index] = new Keyframe(this.Keys[index].Time, this.Keys[index].Value, this.Keys[index].InTangent, this.Keys[index].OutTangent);
				}

				this.animationCurve = new AnimationCurve(keyframes);
			}

			return this.animationCurve;
		}
	}
	#endregion

	#region Nested types
	[Serializable]
	public class Key
	{
		[XmlAttribute]
		public float Time { get; set; }

		[XmlAttribute]
		public float Value { get; set; }

		[XmlAttribute]
		public float InTangent { get; set; }

		[XmlAttribute]
		public float OutTangent { get; set; }
	}
	#endregion
}
