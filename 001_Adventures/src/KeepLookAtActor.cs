using System;
using UnityEngine;

/// <summary>
/// Keeps looking at the actor from the eye actor: the rotation is computed again on each update.
/// </summary>
[Serializable]
public class KeepLookAtActor : SetLookAtActor
{
	public override void Update()
	{
		Vector3 worldUp = this.BasedOnTargetUpVector ? this.actorUp(0) : this.UpVector.Vector3;
		this.value = Quaternion.LookRotation(this.actorPosition(0) - this.localPosition(0), worldUp);
	}
}
