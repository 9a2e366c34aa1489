/*
 * A timed keyframe: XML supplies its Time, Name and one polymorphic Operation. Load binds that
 * operation to a shot, Update forwards each frame, and CompareTo lets keys sort by Time.
 */
using System;
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class Key : IComparable { 
	
	public Key() {}
	
	
	[XmlAttribute]
	public float Time {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public string Name {
		get;
		set;
	}
	
	
	/// <summary>
	/// Each XmlElement pairs an element name with the concrete operation class that the serializer
	/// creates for it.
	/// </summary>
	[XmlElement(Type = typeof(SetFloat), ElementName = "SetFloat")]
	[XmlElement(Type = typeof(SetVector), ElementName = "SetVector")]
	[XmlElement(Type = typeof(SetLookAtActor), ElementName = "SetLookAtActor")]
	[XmlElement(Type = typeof(KeepActorPosition), ElementName = "KeepActorPosition")]
	[XmlElement(Type = typeof(KeepLookAtPoint), ElementName = "KeepLookAtPoint")]
	[XmlElement(Type = typeof(KeepLookAtActor), ElementName = "KeepLookAtActor")]
	[XmlElement(Type = typeof(SetLookAtPoint), ElementName = "SetLookAtPoint")]
	[XmlElement(Type = typeof(SetActorPosition), ElementName = "SetActorPosition")]
	public ChannelOperation Operation {
		get;
		set;
	}
		
	
	/// <summary>
	/// A missing Operation is only logged, so the key stays unbound.
	/// </summary>
	public void Load(IShot shot) {
		if (this.Operation != null) {
			this.Operation.Load(shot);
		} else {
			Diagnostics.LogError("[Key] Load : The key "+ this.Name + " has no operation defined.");
		}
	}
	
	
	public void Update() {
		this.Operation.Update();
	}

	
	/// <summary>
	/// Orders by Time; anything that is not a Key compares equal.
	/// </summary>
	public int CompareTo (object obj)
	{
		if (obj is Key) {
			return this.Time.CompareTo((obj as Key).Time);
		}
        return 0;
	}
}
