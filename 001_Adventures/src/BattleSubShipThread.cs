using UnityEngine;

/// <summary>
/// The fire of one weapon of a craft at its target for one salvo: where the shots leave from and
/// where they land.
/// </summary>
public class BattleSubShipThread
{
	#region Properties

	public BattleSubShipWeapon BattleSubShipWeapon { get; set; }

	public float ImpactOffsetRadius { get; set; }

	public Vector3 ImpactPosition
	{
		get { return (null != this.ImpactTransform) ? this.ImpactTransform.position : this.Target.transform.position; }
	}

	public Transform ImpactTransform { get; set; }

	public int ProjectilesInFlight { get; set; }

	public BattleSimulation_SubShipSalvo Salvo { get; set; }

	public Vector3 StartingDirection { get; set; }

	public Transform StartingTransform { get; set; }

	public BattleEntity Target { get; set; }

	#endregion

	#region Methods

	public void OnProjectileDestruction(ProjectileSubShip projectile, bool hit)
	{
		this.ProjectilesInFlight--;
	}

	#endregion
}
