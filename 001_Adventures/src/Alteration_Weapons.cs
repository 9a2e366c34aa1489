/*
 * Switches a battle ship's weapons component on or off from enable, disable and destruction
 * events, at the highest priority.
 */
using UnityEngine;

public class Alteration_Weapons : Alteration
{
	public class Events
	{
		public static StaticString Enable = "Weapons.Enable";
		public static StaticString Disable = "Weapons.Disable";
	}

	readonly StaticString name = "Alteration_Weapons";

	#region Public

	public Alteration_Weapons()
	{
		Priority = HighestPriority;
	}

	public override StaticString Name
	{
		get
		{
			return name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (Alteration.Events.ShipEnable == eventName ||
			Events.Enable == eventName)
		{
			bool enabled = true;
			// An Enable event may carry one boxed bool; without it, weapons are enabled.
			if (1 <= parameters.Length)
			{
				enabled = (bool)parameters[0];
			}
			BattleShip.BattleShipWeapons.enabled = enabled;
		}
		else if (Alteration.Events.ShipDestruction == eventName ||
			Alteration.Events.ShipDisable == eventName ||
			Events.Disable == eventName)
		{
			BattleShip.BattleShipWeapons.enabled = false;
		}
		return Alteration.Response.Pass;
	}
	#endregion
}
