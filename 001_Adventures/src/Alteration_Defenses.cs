/*
 * Switches the ship's defense component on and off in response to ship and weapon events, runs at
 * the highest priority and always lets the event pass on.
 */
using UnityEngine;

public class Alteration_Defenses : Alteration
{
	private readonly StaticString name = new StaticString(typeof(Alteration_Defenses).Name);

	public Alteration_Defenses()
	{
		this.Priority = HighestPriority;
	}

	public override StaticString Name
	{
		get
		{
			return this.name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (eventName == Alteration.Events.ShipEnable || eventName == Alteration_Weapons.Events.Enable)
		{
			// Enable events may carry a bool as their first parameter; without one the defenses
			// are switched on, and a non-bool first parameter makes the cast throw.
			bool enabled = true;
			if (1 <= parameters.Length)
			{
				enabled = (bool)parameters[0];
			}
			this.BattleShip.BattleShipDefenses.enabled = enabled;
		}
		else if (eventName == Alteration.Events.ShipDestruction || eventName == Alteration.Events.ShipDisable || eventName == Alteration_Weapons.Events.Disable)
		{
			this.BattleShip.BattleShipDefenses.enabled = false;
		}
		return Alteration.Response.Pass;
	}

	public class Events
	{
		public static StaticString Enable = "Defenses.Enable";

		public static StaticString Disable = "Defenses.Disable";
	}
}
