using UnityEngine;

/// <summary>
/// A transform of the battle that the cinematics may film (the fleets, their center, a squadron,
/// the entity of a battle event), under the name the shots give their actors.
/// </summary>
public class RealizationActor : IDatatableElement
{
	public RealizationActor(string name, Transform transform, bool isRightSided)
	{
		this.Name = name;
		this.Transform = transform;
		this.IsRightSided = isRightSided;
	}

	#region Properties

	public bool IsRightSided { get; private set; }

	public StaticString Name { get; set; }

	public Transform Transform { get; private set; }

	#endregion
}
