/*
 * A constant Vector3 whose components come from the X, Y and Z attributes.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class SetVector : ChannelOperation {
	private Vector3 value;
	
	public SetVector() {}


	[XmlAttribute("X")]
	public float XmlSerializableX {
		get { return this.value.x; }
		set { this.value.x = value; }
	}
	
	
	[XmlAttribute("Y")]
	public float XmlSerializableY {
		get { return this.value.y; }
		set { this.value.y = value; }
	}
	
	
	[XmlAttribute("Z")]
	public float XmlSerializableZ {
		get { return this.value.z; }
		set { this.value.z = value; }
	}

	
	/// <summary>
	/// Nothing to bind, because the value is fully defined by XML.
	/// </summary>
	public override void Load (IShot sequence)
	{
	}
	
	
	public override object GetCurrentValue ()
	{
		// Returned boxed, which matches the cast in VectorLerp.
		return this.value;
	}
}
