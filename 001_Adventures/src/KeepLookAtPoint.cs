/*
 * Each Update re-aims at the fixed target from the eye's current position, whereas SetLookAtPoint
 * aims only once, in Load.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class KeepLookAtPoint : SetLookAtPoint {
	
	public KeepLookAtPoint ()
	{
	}
	

	public override void Update ()
	{
		Vector3 lookAtDirection = target - sourcePosition(0);
		value = Quaternion.LookRotation (lookAtDirection, UpVector.Vector3);
	}
	
	
	
}
