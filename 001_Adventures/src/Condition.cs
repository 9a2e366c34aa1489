/*
 * Evaluates one numeric condition loaded from XML. A subclass fills CurrentValue for an empire,
 * ComputeTarget picks a threshold and scales it by a game-speed factor, and the chosen Operator
 * compares the two. Value is the threshold for the real check and for progress. Display and
 * notification checks use their own triggers, each with a variant for the local player's empire.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;
public class Condition
{
	#region Constants

	/// <summary>
	/// Registry paths of the per-victory speed factors. A missing entry reads as 0, which leaves
	/// the target unscaled.
	/// </summary>
	public static StaticString RE_TimeVictorySpeedFactor = new StaticString("/Game/VictoryConditions/TimeVictorySpeedFactor");
	public static StaticString RE_EconomicVictorySpeedFactor = new StaticString("/Game/VictoryConditions/EconomicVictorySpeedFactor");
	public static StaticString RE_DiplomaticVictorySpeedFactor = new StaticString("/Game/VictoryConditions/DiplomaticVictorySpeedFactor");
	#endregion

	#region Enums
	public enum Operator
	{
		Unknown = 0,

		Equal,
		Different,
		Greater,
		GreaterOrEqual,
		LessThan,
		LessThanOrEqual
	}

	/// <summary>
	/// Selects which threshold ComputeTarget uses.
	/// </summary>
	public enum CheckTriggerType
	{
		None = 0,
		Display = 1,
		Notification = 2
	}
	#endregion

	#region Members

	[XmlIgnore]
	public StaticString			Name
	{
		get;
		set;
	}

	[XmlAttribute("Name")]
	public String				XmlSerializableName
	{
		get
		{
			return Name;
		}
		set
		{
			Name = value;
		}
	}

	/// <summary>
	/// An unparseable Operator is logged and becomes Unknown, which sends every later
	/// CheckCondition to its default branch and a false result.
	/// </summary>
	[XmlAttribute("Operator")]
	public String				XmlSerializableOperator
	{
		get
		{
			return Operation.ToString();
		}
		set
		{
			try
			{
				Operation = (Operator)Enum.Parse(typeof(Operator), value);
			}
			catch
			{
				Operation = Operator.Unknown;
				Diagnostics.LogError("[AchievementConditionDatatableElement] Incorect Operator");
			}
		}
	}

	[XmlAttribute("Value")]
	public float				Value
	{
		get;
		set;
	}

	/// <summary>
	/// These triggers replace Value for display and notification checks. The Player variants apply
	/// when the checked empire is the local player's.
	/// </summary>
	[XmlAttribute("PlayerDisplayTrigger")]
	public float				PlayerDisplayTrigger
	{
		get;
		set;
	}

	[XmlAttribute("DisplayTrigger")]
	public float				DisplayTrigger
	{
		get;
		set;
	}

	[XmlAttribute("PlayerNotificationTrigger")]
	public float				PlayerNotificationTrigger
	{
		get;
		set;
	}

	[XmlAttribute("NotificationTrigger")]
	public float				NotificationTrigger
	{
		get;
		set;
	}

	/// <summary>
	/// When set, the condition is left out of both the sum and the count of the element's progress
	/// average.
	/// </summary>
	[XmlAttribute("ExcludeFromProgression")]
	public bool					ExcludeFromProgression
	{
		get;
		set;
	}

	[XmlIgnore]
	public Operator     		Operation
    {
        get;
        private set;
    }

	[XmlIgnore]
	public float				CurrentValue
	{
		get;
		protected set;
	}

	[XmlIgnore]
	public float				CurrentTarget
	{
		get;
		protected set;
	}
	#endregion


	/// <summary>
	/// Always measured against Value, because ComputeTarget gets false and so takes the None
	/// branch. Example: CurrentValue 50 against Value 100 with no speed factor gives 0.5, and
	/// values past the target clamp to 1.
	/// </summary>
	public float									GetProgression(Empire empire)
	{
		if (false == ComputeCurrentValue(empire))
		{
			Diagnostics.LogError("[Condition] CheckCondition : Can't compute current value");
		}

		if (false == ComputeTarget(false, false))
		{
			Diagnostics.LogError("[Condition] CheckCondition : Can't compute current target");
		}

		Diagnostics.Assert(0.0f != CurrentTarget);

		return Mathf.Clamp01(CurrentValue / CurrentTarget);
	}

	[Obsolete("Signature evolved. Use CheckCondition(Empire, Condition.CheckTriggerType)' Instead.")]
	public bool									CheckCondition(Empire empire, bool checkDiplayTrigger)
	{
		return CheckCondition(empire, checkDiplayTrigger ? Condition.CheckTriggerType.Display : Condition.CheckTriggerType.None);
	}

	/// <summary>
	/// A failure in either compute step is only logged; the comparison still runs on the properties
	/// as they stand. The local-player flag compares the given empire with the session's local
	/// player empire.
	/// </summary>
	public bool									CheckCondition(Empire empire, Condition.CheckTriggerType checkTriggerType)
	{
        if (false == ComputeCurrentValue(empire))
		{
			Diagnostics.LogError("[Condition] CheckCondition : Can't compute current value");
		}

		if (false == ComputeTarget(checkTriggerType, empire == _Services.GetService<ISessionService>().LocalPlayer.Empire))
		{
			Diagnostics.LogError("[Condition] CheckCondition : Can't compute current target");
		}

		switch (Operation)
		{
			case Operator.Equal:				return (CurrentValue == CurrentTarget);
			case Operator.Different:			return (CurrentValue != CurrentTarget);
			case Operator.Greater:				return (CurrentValue > CurrentTarget);
			case Operator.GreaterOrEqual:       return (CurrentValue >= CurrentTarget);
			case Operator.LessThan:				return (CurrentValue < CurrentTarget);
			case Operator.LessThanOrEqual:      return (CurrentValue <= CurrentTarget);
			default:							Diagnostics.LogError("[Condition] Not implemented operator"); return false;
		}
	}

	protected virtual bool						ComputeCurrentValue(Empire empire)
	{
		return true;
	}

	protected bool								ComputeTarget(bool checkDiplayTrigger, bool localEmpire)
	{
		return ComputeTarget(checkDiplayTrigger ? Condition.CheckTriggerType.Display : Condition.CheckTriggerType.None, localEmpire);
	}

	/// <summary>
	/// Only conditions named GameTurn, EconomicVictoryScore or DiplomaticVictoryProgress read a
	/// speed factor; for any other name the multiplier is 1. Example: Value 100 with a factor of
	/// 0.5 gives a target of 100 × 1.5 = 150. Always returns true.
	/// </summary>
	protected bool								ComputeTarget(Condition.CheckTriggerType checkTriggerType, bool localEmpire)
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(null != gameService.GameInfo);
		Diagnostics.Assert(null != gameService.GameInfo.Registry);

		Registry registry = gameService.GameInfo.Registry;

		// Speed multiplier
		float speedMultiplier = 0f;
		switch (Name)
		{
			case "GameTurn":
				speedMultiplier	= registry.GetValue<float>(RE_TimeVictorySpeedFactor, 0f);
				break;
			case "EconomicVictoryScore":
				speedMultiplier = registry.GetValue<float>(RE_EconomicVictorySpeedFactor, 0f);
				break;
			case "DiplomaticVictoryProgress":
				speedMultiplier = registry.GetValue<float>(RE_DiplomaticVictorySpeedFactor, 0f);
				break;
		}
		
		// Adding 1 turns the registry value into a multiplier, so a registry value of 0 means ×1.
		speedMultiplier += 1;

		switch (checkTriggerType)
		{
			case Condition.CheckTriggerType.None:
				CurrentTarget = Value;
				break;
			case Condition.CheckTriggerType.Display:
				CurrentTarget = (false == localEmpire ? DisplayTrigger : PlayerDisplayTrigger);
				break;
			case Condition.CheckTriggerType.Notification:
                CurrentTarget = (false == localEmpire ? NotificationTrigger : PlayerNotificationTrigger);
				break;
		}

		CurrentTarget *= speedMultiplier;

		return true;
	}
}
