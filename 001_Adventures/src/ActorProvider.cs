using System;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// An actor a shot films, named in the shot's data and bound to a transform of the battle when
/// the shot is played.
/// </summary>
[Serializable]
public class ActorProvider
{
	#region Properties

	[XmlIgnore]
	public Transform ActorTransform { get; set; }

	[XmlIgnore]
	public bool IsRightSided { get; set; }

	[XmlAttribute]
	public string Name { get; set; }

	#endregion
}
