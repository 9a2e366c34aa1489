using UnityEngine;

/// <summary>
/// A behaviour of a battle ship that reacts to the ship's events. The AlterationController sends
/// each event to its alterations by descending Priority; an answer of Stop ends the dispatch.
/// </summary>
public abstract class Alteration : _Behaviour
{
	public const int HighestPriority = int.MaxValue;

	#region Properties

	public abstract StaticString Name { get; }

	public int Priority { get; set; }

	public BattleShip BattleShip { get; private set; }

	#endregion

	#region Methods

	public virtual Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		return Alteration.Response.Pass;
	}

	public virtual void OnAlterationAdded()
	{
	}

	public virtual void OnAlterationRemoved()
	{
	}

	protected override void Awake()
	{
		base.Awake();
		this.BattleShip = this.GetComponent<BattleShip>();
	}

	#endregion

	#region Nested types

	public enum Response
	{
		Pass,
		Stop,
	}

	public class Events
	{
		public static StaticString ShipDestroy = "Ship.Destroy";
		public static StaticString ShipDestroySimulation = "Ship.DestroySimulation";
		public static StaticString ShipDestruction = "Ship.Destruction";
		public static StaticString ShipDisable = "Ship.Disable";
		public static StaticString ShipEnable = "Ship.Enable";
		public static StaticString ShipHeal = "Ship.Heal";
		public static StaticString ShipHealthChanged = "Ship.HealthChanged";
		public static StaticString ShipMove = "Ship.Move";
		public static StaticString ShipRepairDamage = "Ship.RepairDamage";
		public static StaticString ShipTakeDamage = "Ship.TakeDamage";
	}

	#endregion
}
