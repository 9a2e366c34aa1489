/*
 * Resolves an actor's position through the shot's vector delegates and freezes it at Load. Orbital
 * interpolation also reads the live actor position without any offset.
 */
using UnityEngine;
using System.Xml.Serialization;
using System.Xml;
using System;

[System.Serializable]
public class SetActorPosition : ChannelOperation {
	protected Vector3 value;
	protected Shot.GetVector getPosition;
	protected Shot.GetVector getActorPosition;
	
	public SetActorPosition() {}
	
	
	[XmlAttribute]
	public string ActorName {
		get;
		set;
	}
	
	
	public Offset Offset {
		get;
		set;
	}
	
	
	public override void Load (IShot sequence)
	{
		if (this.Offset != null) {
			// With an Offset the stored position is shifted; getActorPosition below always uses
			// the plain position.
			this.getPosition = sequence.GetVectorDelegate(this.ActorName, "position", Dummy, this.Offset);
		} else {
			this.getPosition = sequence.GetVectorDelegate(this.ActorName, "position", Dummy);
		}
		this.getActorPosition = sequence.GetVectorDelegate (this.ActorName, "position", Dummy);
		// Sampled once here, so GetCurrentValue returns a load-time snapshot while
		// GetActorPosition reads live.
		this.value = this.getPosition (0);	
	}
	
	public override object GetCurrentValue ()
	{
		return this.value;
	}
	
	public object GetActorPosition ()
	{
		return this.getActorPosition (0);
	}
		
}
