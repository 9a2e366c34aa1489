/*
 * Computes CurrentValue for conditions identified by Name, reading colonization, the turn counter,
 * victory scores or technology state. It returns false for a null empire or an unknown name, and
 * Condition then logs the failure.
 */
using System;
using System.Xml.Serialization;
using static Scoring;

[System.Serializable]
[XmlRoot("CustomCondition")]
[XmlType("CustomCondition")]
public class CustomCondition : Condition
{
	#region Functions
	protected override bool						ComputeCurrentValue(Empire empire)
	{
		base.ComputeCurrentValue(empire);

		if (null == empire)
		{
			Diagnostics.LogError("[CustomCondition] ComputeCurrentValue : empire is null");
			return false;
		}

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(null != gameService.GameInfo);

		VictoryController VictoryController = gameService.Game.VictoryController;
		Diagnostics.Assert(null != VictoryController);

		switch (Name)
		{
			case "GalaxyColonizationPercent":
				CurrentValue = gameService.Game.Galaxy.ColonizationPercent;
				break;

			case "GameTurn":
				// The turn is offset by one, so at Turn 0 the value is 1.
				CurrentValue = gameService.GameInfo.Turn + 1;
				break;

			case "DiplomaticVictoryProgress":
				Diagnostics.Assert(VictoryController.DiplomaticTarget > 0, "[CustomCondition] ComputeCurrentValue : Diplomatic target must be positive");

				// Score divided by the controller's target, so reaching the target gives 1. The
				// assert expects a positive target.
				CurrentValue = empire.GetPropertyValue(ScoreNames.DiplomaticVictoryScore) / VictoryController.DiplomaticTarget;
				break;

			case "EconomicVictoryProgress":
				Diagnostics.Assert(VictoryController.EconomicTarget > 0, "[CustomCondition] ComputeCurrentValue : Economic target must be positive");

                CurrentValue = empire.GetPropertyValue(ScoreNames.EconomicVictoryScore) / VictoryController.EconomicTarget;
				break;

			case "WonderVictoryResearch":
				// Becomes 1 once the technology is unlocked and 0 before that, so a Value of 1
				// with GreaterOrEqual passes on unlock.
				CurrentValue = empire.DepartmentOfScience.IsTechnologyUnlocked("TechE30") ? 1 : 0;
				break;

			default:
				Diagnostics.LogError("[CustomCondition] ComputeCurrentValue : Not implemented condition");
				return false;
		}

		return true;
	}
	#endregion
}
