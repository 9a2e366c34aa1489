/*
 * At game load, builds one card under FleetTargetingTable for each entry of the fleet targeting
 * datatable, and destroys the cards at unload. Show makes every card visible and refreshes it from
 * its own FleetTargeting. It then wires each card to call OnFleetTargetingChoiceCB on the
 * GameObject passed as the first parameter, along with the current PhaseNumber. OnCloseCB hides
 * the panel.
 */
using Cyrotor;
using System;
using UnityEngine;

public class FleetTargetingChoicePanel : _ModalPanel
{
	public AGEcontrol Title;
	public AGEcontrol FleetTargetingTable;
	public Transform FleetTargetingCardPrefab;

	private bool consultation;

	public int PhaseNumber { get; set; }

	public float DustAmount { get; set; }

	public override void LoadGame()
	{
		base.LoadGame();
		IFleetTargetingDatatable datatable = _Datatables.GetDatatable<IFleetTargetingDatatable>();
		Diagnostics.Assert(null != datatable);
		FleetTargeting[] allfleettargetings = datatable.GetValues();
		for (int i = 0; i < allfleettargetings.Length; i++)
		{
			Transform newFleetTargetingCard = UnityEngine.Object.Instantiate(this.FleetTargetingCardPrefab) as Transform;
			newFleetTargetingCard.parent = this.FleetTargetingTable.transform;
			// Two-digit padding names the cards FleetTargetingCard00, FleetTargetingCard01 and
			// onward, in datatable order.
			newFleetTargetingCard.name = "FleetTargetingCard" + i.ToString("D2");
			newFleetTargetingCard.GetComponent<AGEcontrol>().Init();
			FleetTargetingCard newCardbox = newFleetTargetingCard.GetComponent<FleetTargetingCard>();
			newCardbox.Init();
			newCardbox.SetContent(allfleettargetings[i]);
		}
	}

	public override void UnloadGame()
	{
		this.FleetTargetingTable.DestroyAllChildren();
		base.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show();
		// parameters[0] must exist. A value that is not a GameObject becomes null through the as
		// cast and is still handed to every card.
		GameObject control = parameters[0] as GameObject;
		for (int i = 0; i < FleetTargetingTable.GetChildrenControls().Count; i++)
		{
			FleetTargetingCard choiceFleetTargetingCard = FleetTargetingTable.GetChildrenControls()[i].GetComponent<FleetTargetingCard>();
			choiceFleetTargetingCard.AGEcontrol.Visible = true;
			choiceFleetTargetingCard.SetContent(choiceFleetTargetingCard.FleetTargeting);
			// PhaseNumber is read when Show runs, so it must be set before showing; every card
			// receives the same value.
			choiceFleetTargetingCard.SetInteraction(true, false, "OnFleetTargetingChoiceCB", control, this.PhaseNumber);
		}
	}

	public void OnCloseCB(GameObject obj)
	{
		this.Hide();
	}
}
