using UnityEngine;

/// <summary>
/// A slot of a battle formation, held by one ship until released.
/// </summary>
public class BattleFormationNode_Position
{
	#region Fields

	private readonly Vector3 position;

	#endregion

	public BattleFormationNode_Position(string shipSize, Vector3 position)
	{
		this.ShipSize = shipSize;
		this.position = position;
		this.IsFree = true;
	}

	#region Properties

	public bool IsFree { get; set; }

	public string ShipSize { get; private set; }

	#endregion

	#region Methods

	public Vector3 GetPosition()
	{
		return this.position;
	}

	public void Release()
	{
		this.IsFree = true;
	}

	#endregion
}
