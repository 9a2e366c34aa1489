using System.Collections.Generic;

/// <summary>
/// One volley of a weapon: its projectiles travel TurnBeforeReach turns, may be intercepted,
/// deflected (projectiles removed) and absorbed (damage removed) before the rest hits.
/// </summary>
public class BattleSimulation_Salvo
{
	#region Properties

	public float Absorbed { get; set; }

	public BattleSimulation_Weapon BattleSimulationWeapon { get; set; }

	/// <summary>
	/// What the salvo still deals: its living projectiles times the damage of each, less what was
	/// absorbed. It may go below zero while absorption is handed out.
	/// </summary>
	public float Damage
	{
		get { return this.LivingProjectiles * this.DamagePerProjectile - this.Absorbed; }
	}

	public float DamagePerProjectile { get; set; }

	public int Deflected { get; set; }

	public bool DoCriticalDamage { get; set; }

	public BattleSimulation_Ship Instigator
	{
		get { return this.BattleSimulationWeapon.BattleSimulationShip; }
	}

	public float InterceptionEvasion { get; set; }

	public bool IsIntercepted { get; set; }

	public int LivingProjectiles
	{
		get { return this.NumberPerSalvo - this.Deflected; }
	}

	public int NumberPerSalvo { get; set; }

	public int TurnBeforeReach { get; set; }

	public WeaponModule WeaponModule
	{
		get { return this.BattleSimulationWeapon.WeaponModule; }
	}

	public bool WillTouch { get; set; }

	#endregion

	#region Nested types

	/// <summary>
	/// Orders salvos by the index of the ship that fired them.
	/// </summary>
	public class CompareByInstigator : IComparer<BattleSimulation_Salvo>
	{
		public int Compare(BattleSimulation_Salvo left, BattleSimulation_Salvo right)
		{
			return left.Instigator.Index.CompareTo(right.Instigator.Index);
		}
	}

	#endregion
}
