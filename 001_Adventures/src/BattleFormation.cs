using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The slots of a formation handed out to the ships of a fleet: a ship takes the first free slot
/// of its size, else any free slot; once every slot is taken, the formation repeats behind itself.
/// </summary>
public class BattleFormation
{
	#region Fields

	private readonly List<BattleFormationNode_Position> positions = new List<BattleFormationNode_Position>();

	#endregion

	public BattleFormation(Formation formation)
	{
		Diagnostics.Assert(null != formation);
		this.Formation = formation;
	}

	#region Properties

	public Formation Formation { get; private set; }

	/// <summary>
	/// The depth (z) of the rearmost slot held by a ship.
	/// </summary>
	public float MostBackwardPosition
	{
		get { return this.GetDepth(false); }
	}

	/// <summary>
	/// The depth (z) of the foremost slot held by a ship.
	/// </summary>
	public float MostForwardPosition
	{
		get { return this.GetDepth(true); }
	}

	#endregion

	#region Methods

	public BattleFormationNode_Position GetPosition(string shipSize)
	{
		BattleFormationNode_Position position = this.positions.Find(match => match.IsFree && match.ShipSize == shipSize);
		if (null == position)
		{
			position = this.positions.Find(match => match.IsFree);
		}
		if (null == position)
		{
			position = this.CreatePosition(shipSize);
		}
		if (null != position)
		{
			position.IsFree = false;
		}
		return position;
	}

	/// <summary>
	/// The slots are created a layer at a time, each layer one formation depth behind the last.
	/// </summary>
	private BattleFormationNode_Position CreatePosition(string shipSize)
	{
		Formation.Node[] nodes = this.Formation.Nodes;
		if (0 == nodes.Length)
		{
			return null;
		}

		float minZ = float.MaxValue;
		float maxZ = float.MinValue;
		for (int index = 0; index < nodes.Length; index++)
		{
			minZ = Mathf.Min(minZ, nodes[index].Z);
			maxZ = Mathf.Max(maxZ, nodes[index].Z);
		}
		int layer = this.positions.Count / nodes.Length;
		Vector3 back = Vector3.back * layer * (maxZ - minZ + 1f);
		for (int index = 0; index < nodes.Length; index++)
		{
			this.positions.Add(new BattleFormationNode_Position(nodes[index].ShipSize, nodes[index].Position + back));
		}

		BattleFormationNode_Position position = this.positions.Find(match => match.IsFree && match.ShipSize == shipSize);
		return (null != position) ? position : this.positions.Find(match => match.IsFree);
	}

	private float GetDepth(bool forward)
	{
		float depth = forward ? float.MinValue : float.MaxValue;
		for (int index = 0; index < this.positions.Count; index++)
		{
			if (!this.positions[index].IsFree)
			{
				float z = this.positions[index].GetPosition().z;
				depth = forward ? Mathf.Max(depth, z) : Mathf.Min(depth, z);
			}
		}
		return (forward ? float.MinValue : float.MaxValue) == depth ? 0f : depth;
	}

	#endregion
}
