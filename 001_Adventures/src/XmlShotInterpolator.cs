/*
 * XML form of an Interpolator element with From and To held as strings. Type and Curve start
 * empty, and an empty Type matches the factory's key for the plain interpolator.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;


[System.Serializable]
[XmlType("Interpolator")]
public class XmlShotInterpolator  {
	
	public XmlShotInterpolator ()
	{
		this.Type = string.Empty;
		this.Curve = string.Empty;
	}
		
	
	[XmlAttribute]
	public string From {
		get;
		set;
	}
	

	[XmlAttribute]
	public string To {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public string Type {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public string Curve {
		get;
		set;
	}	
}
