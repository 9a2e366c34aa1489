using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the battle view shows fighting: a ship or a squadron of a battle fleet. A directed
/// entity is the one the cinematics film.
/// </summary>
public abstract class BattleEntity : _Behaviour
{
	protected bool directed;

	#region Properties

	public AlterationController AlterationController { get; protected set; }

	public Alteration_Status AlterationStatus { get; protected set; }

	public _AudioSource AudioSource { get; set; }

	public BattleFleet BattleFleet { get; set; }

	public bool Directed
	{
		get { return this.directed; }
		set { this.directed = value; }
	}

	#endregion

	#region Methods

	/// <summary>
	/// For each weapon of the attacking craft, where its shots land on this entity; null when
	/// the entity offers no impact.
	/// </summary>
	public abstract Dictionary<BattleSubShipWeapon, Transform> GetBestImpactsForSubShip(BattleSquadronSubShip subShip);

	public abstract float GetMaxHealthValue();

	#endregion
}
