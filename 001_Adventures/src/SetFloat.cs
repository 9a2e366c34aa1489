/*
 * A constant float read from XML, returned boxed so that FloatLerp can unbox it.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class SetFloat : ChannelOperation {
	
	public SetFloat() {}
	
	
	[XmlAttribute]
	public float Value {
		get;
		set;
	}	
	
	
	public override object GetCurrentValue ()
	{
		return this.Value;
	}
}
