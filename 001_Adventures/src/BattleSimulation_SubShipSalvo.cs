/// <summary>
/// The shots of a squadron on a ship or on another squadron for one round. Shots that touch deal
/// their damage, less those a kinetic defense returns to the squadron and what is absorbed.
/// </summary>
public class BattleSimulation_SubShipSalvo
{
	#region Properties

	public float Absorbed { get; set; }

	public BattleSimulation_SubShip BattleSimulationSubShip { get; set; }

	public float Damage
	{
		get { return (this.ShotsThatTouchCount - this.ShotsThatAreReturnedCount) * this.DamagePerShot - this.Absorbed; }
	}

	public float DamagePerShot { get; set; }

	public BattleSimulation_SubShip Instigator
	{
		get { return this.BattleSimulationSubShip; }
	}

	public float ReturnedDamage
	{
		get { return this.ShotsThatAreReturnedCount * this.DamagePerShot; }
	}

	public int ShotsCount { get; set; }

	public int ShotsThatAreReturnedCount { get; set; }

	public int ShotsThatTouchCount { get; set; }

	#endregion
}
