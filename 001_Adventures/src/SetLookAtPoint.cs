/*
 * Aims from an eye actor's position toward a fixed point given as X, Y and Z attributes. The
 * rotation is computed once in Load with the normalised UpVector, and KeepLookAtPoint reuses these
 * fields to re-aim on every Update.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class SetLookAtPoint : ChannelOperation {
	protected Vector3 target;
	protected Shot.GetVector sourcePosition;
	protected Quaternion value;
	
	
	public SetLookAtPoint() {
		this.UpVector = new Offset();
		this.UpVector.X = 0.0f;
		this.UpVector.Y = 1.0f;
		this.UpVector.Z = 0.0f;
	}
	
	
	[XmlElement("UpVector")]
	public Offset UpVector {
		get;
		set;
	}
	
	
	[XmlAttribute("X")]
	public float XmlSerializableX {
		get { return this.target.x; }
		set { this.target.x = value; }
	}
	

	[XmlAttribute("Y")]
	public float XmlSerializableY {
		get { return this.target.y; }
		set { this.target.y = value; }
	}
	

	[XmlAttribute("Z")]
	public float XmlSerializableZ {
		get { return this.target.z; }
		set { this.target.z = value; }
	}

	
	[XmlAttribute]
	public string EyePositionActorName {
		get;
		set;
	}
	

	public override void Load (IShot sequence)
	{
		this.sourcePosition = sequence.GetVectorDelegate (this.EyePositionActorName, "position", Dummy);
		this.UpVector.Normalize();
		// The eye position is sampled at load time, so a moving eye does not change this rotation.
		Vector3 lookAtDirection = this.target - this.sourcePosition(0);
		this.value = Quaternion.LookRotation (lookAtDirection, this.UpVector.Vector3);
	}

}
