using System;

/// <summary>
/// Follows the actor: the position is read again on each update.
/// </summary>
[Serializable]
public class KeepActorPosition : SetActorPosition
{
	public override void Update()
	{
		this.value = this.getPosition(0);
	}
}
