using System;
using System.Xml.Serialization;

/// <summary>
/// Plays the card's visual effect on every ship of the target fleet, after a delay.
/// </summary>
[Serializable]
[XmlType("Effect")]
public class BattleAction_Effect : BattleAction
{
	#region Properties

	[XmlAttribute("Delay")]
	public float Delay { get; set; }

	[XmlAttribute("Prefab")]
	public string Prefab { get; set; }

	#endregion

	#region Methods

	public override void Start(BattleFleet[] battleFleets, BattleCard battleCard, BattlePhase battlePhase)
	{
		base.Start(battleFleets, battleCard, battlePhase);

		// Only a battle shown in the view has ships to play the effect on.
		BattleFleet battleFleet;
		if (!this.TryResolveTarget(out battleFleet))
		{
			return;
		}

		foreach (BattleShip battleShip in battleFleet.BattleShips)
		{
			if (null != battleShip && !battleShip.Destroyed)
			{
				battleShip.StartCoroutine(battleShip.CoroutineBattleEffects(this.BattleFleets, this, this.Delay));
			}
		}
	}

	#endregion
}
