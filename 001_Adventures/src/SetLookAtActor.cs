/*
 * Computes a rotation that looks from one actor's eye position toward another actor's position,
 * optionally offset. Delegates are bound in Load; the rotation is computed lazily on the first
 * GetCurrentValue and then cached.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class SetLookAtActor : ChannelOperation {
	
	protected Shot.GetVector actorPosition;
	protected Shot.GetVector localPosition;
	protected Shot.GetVector actorUp;
	protected Quaternion value;
	
	
	/// <summary>
	/// UpVector defaults to world Y, but BasedOnTargetUpVector starts true, so the target actor's
	/// own up is used unless XML sets it to false.
	/// </summary>
	public SetLookAtActor() {
		this.UpVector = new Offset();
		this.UpVector.X = 0.0f;
		this.UpVector.Y = 1.0f;
		this.UpVector.Z = 0.0f;
		this.BasedOnTargetUpVector = true;
	}

	
	
	[XmlAttribute]
	public string ActorName {
		get;
		set;
	}
	

	[XmlAttribute]
	public string EyePositionActorName {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public bool BasedOnTargetUpVector {
		get;
		set;
	}
	

	public Offset Offset {
		get;
		set;
	}
	
	
	[XmlElement("UpVector")]
	public Offset UpVector {
		get;
		set;
	}

	
	public override void Load (IShot sequence)
	{
		if (this.Offset != null) {
			this.actorPosition = sequence.GetVectorDelegate(this.ActorName, "position", Dummy, this.Offset);
		} else {
			this.actorPosition = sequence.GetVectorDelegate(this.ActorName, "position", Dummy);
		}
		this.localPosition = sequence.GetVectorDelegate(this.EyePositionActorName, "position", Dummy);
		this.UpVector.Normalize();
		this.actorUp = sequence.GetVectorDelegate(this.ActorName, "up", Dummy);
		// Identity marks the value as not yet computed, so GetCurrentValue aims afresh after each
		// Load; a result that is itself identity gets recomputed on every call.
		this.value = Quaternion.identity;
	}
	

	public override object GetCurrentValue ()
	{
		if (this.value == Quaternion.identity) {
			Vector3 worldUp = this.UpVector.Vector3;
			if (this.BasedOnTargetUpVector == true) {
				worldUp = this.actorUp(0); 	
			}
			// Runs from eye to target: an eye at (0,0,0) and a target at (5,0,0) turn forward
			// toward +X.
			Vector3 targetVector = this.actorPosition(0) - this.localPosition(0);
			this.value = Quaternion.LookRotation (targetVector, worldUp);
		}
		return this.value;
	}
}
