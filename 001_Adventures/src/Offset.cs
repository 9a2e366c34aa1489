/*
 * An XML-serialisable 3D offset plus the space it is expressed in. X, Y and Z write straight into
 * the private vector field, which Vector3 exposes read-only.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

[System.Serializable]
public class  Offset {
	[System.Serializable]
	public enum Space {Global, Local, Unit }
	
	private Vector3 offset;
	
	/// <summary>
	/// Defaults to a zero offset in Local space.
	/// </summary>
	public Offset() {
		this.offset = Vector3.zero;
		this.CurrentSpace = Space.Local;
	}

	
	[XmlAttribute]
	public float X {
		get { return offset.x; }
		set { offset.x = value; }
	}
	
	
	
	[XmlAttribute]
	public float Y {
		get { return offset.y; }
		set { offset.y = value; }
	}
	

	[XmlAttribute]
	public float Z {
		get { return offset.z; }
		set { offset.z = value; }
	}

	
	[XmlAttribute("Space")]
	public Space CurrentSpace {
		get;
		set;
	}

	
	[XmlIgnore]
	public Vector3 Vector3 {
		get { return offset; }
	}

	
	public void Normalize() {
		this.offset.Normalize();
	}
}
