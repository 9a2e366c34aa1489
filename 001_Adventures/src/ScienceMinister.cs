/*
 * Collects technology-orientation requests that other ministers post on the AI blackboard and
 * forwards them to the empire AI as a single research orientation order. At EndProcess it first
 * drains the four alert messages into a pending list. It then posts that list as one order, unless
 * a previous order is still waiting on the blackboard; in that case the requests keep piling up
 * until a later turn.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ScienceMinister : Minister
{
	#region Fields

	/// <summary>
	/// Pending requests; filled from alerts and cleared only after an order carrying them has been
	/// posted.
	/// </summary>
	List<TechnoOrientation> currentTechnoOrientationRequest = new List<TechnoOrientation>();
	#endregion

	#region ctor
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="parent"></param>
	public ScienceMinister(AI_Master parent) : base(parent) { }
	#endregion

	#region Properties
	/// <summary>
	/// Gets the name of the Minister.
	/// </summary>
	/// <value>ScienceMinister.</value>
	public override string Name
	{
		get
		{
			return "ScienceMinister";
		}
	}
	#endregion

	#region Methods

	void ProcessTechnoNeeds()
	{
		ParseTechnoNeed_Alert(AI_Master.Message.ExplorationTechnoNeedAlert);
		ParseTechnoNeed_Alert(AI_Master.Message.DiplomacyTechnoNeedAlert);
		ParseTechnoNeed_Alert(AI_Master.Message.MilitaryTechnoNeedAlert);
		ParseTechnoNeed_Alert(AI_Master.Message.EconomyTechnoNeedAlert);
	}

	/// <summary>
	/// Copies every parameter of the alert, cast to TechnoOrientation, then removes the alert so
	/// the same message is read only once.
	/// </summary>
	void ParseTechnoNeed_Alert(StaticString messageTitle)
	{
		if (Parent.AIBlackboard.ContainsKey(messageTitle) == true)
		{
			AIMessage message = Parent.AIBlackboard[messageTitle];

			for (uint i = 0; i < message.GetParametersCount(); ++i)
			{
				TechnoOrientation param = message.GetParameter(i) as TechnoOrientation;
				currentTechnoOrientationRequest.Add(param);
			}
			Parent.AIBlackboard.Remove(messageTitle);
		}
	}

	void ProcessTechnoOrientationRequests()
	{
		// Only one order can wait under this key at a time; ToArray copies the pending list into
		// the message before the list is cleared.
		if (Empire.EmpireAI.AIBlackboard.ContainsKey("Order_ResearchOrientation") == false)
		{
			AIMessage aiMsg = new AIMessage(this, AI_Empire.Message.ResearchOrientationOrder, AIMessage.AIMessageType.Order, 1, 1, currentTechnoOrientationRequest.ToArray());
			Empire.EmpireAI.AIBlackboard.Add("Order_ResearchOrientation", aiMsg);
			currentTechnoOrientationRequest.Clear();
		}
	}

	/// <summary>
	/// Ends the process.
	/// </summary>
	public override IEnumerator EndProcess()
	{
		yield return base.EndProcess();
		ProcessTechnoNeeds();
		ProcessTechnoOrientationRequests();
		yield return null;
	}
	#endregion

	/// <summary>
	/// The names of the AI parameters that the ministers' technology needs go to.
	/// </summary>
	public static class TechnoNeedAlerts
	{
		public static readonly StaticString Diplomacy = "Diplomacy";
	}

	public class TechnoOrientation
	{
		public TechnoOrientation() { }
		public string AIParameterName { get; set; }
		public float Bonus { get; set; }
	}
}
