/*
 * At game load, builds one card under FleetSortingTable for each entry of the fleet sorting
 * datatable, and destroys the cards at unload. Show makes every card visible and refreshes it from
 * its own FleetSorting. It then wires each card to call OnFleetSortingChoiceCB on the GameObject
 * passed as the first parameter. OnCloseCB hides the panel.
 */
using Cyrotor;
using System;
using UnityEngine;

public class FleetSortingChoicePanel : _ModalPanel
{
	public AGEcontrol Title;
	public AGEcontrol FleetSortingTable;
	public Transform FleetSortingCardPrefab;

	private bool consultation;

	public int PhaseNumber { get; private set; }

	public float DustAmount { get; set; }

	public override void LoadGame()
	{
		base.LoadGame();
		IFleetSortingDatatable datatable = _Datatables.GetDatatable<IFleetSortingDatatable>();
		Diagnostics.Assert(null != datatable);
		FleetSorting[] allfleetsortings = datatable.GetValues();
		for (int i = 0; i < allfleetsortings.Length; i++)
		{
			Transform newFleetSortingCard = UnityEngine.Object.Instantiate(this.FleetSortingCardPrefab) as Transform;
			newFleetSortingCard.parent = this.FleetSortingTable.transform;
			// Two-digit padding names the cards FleetSortingCard00, FleetSortingCard01 and onward,
			// in datatable order.
			newFleetSortingCard.name = "FleetSortingCard" + i.ToString("D2");
			newFleetSortingCard.GetComponent<AGEcontrol>().Init();
			FleetSortingCard newCardbox = newFleetSortingCard.GetComponent<FleetSortingCard>();
			newCardbox.Init();
			newCardbox.SetContent(allfleetsortings[i]);
		}
	}

	public override void UnloadGame()
	{
		this.FleetSortingTable.DestroyAllChildren();
		base.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show();
		// parameters[0] must exist. A value that is not a GameObject becomes null through the as
		// cast and is still handed to every card.
		GameObject control = parameters[0] as GameObject;
		for (int i = 0; i < FleetSortingTable.GetChildrenControls().Count; i++)
		{
			FleetSortingCard choiceFleetSortingCard = FleetSortingTable.GetChildrenControls()[i].GetComponent<FleetSortingCard>();
			choiceFleetSortingCard.AGEcontrol.Visible = true;
			choiceFleetSortingCard.SetContent(choiceFleetSortingCard.FleetSorting);
			choiceFleetSortingCard.SetInteraction(true, false, "OnFleetSortingChoiceCB", control);
		}
	}

	public void OnCloseCB(GameObject obj)
	{
		this.Hide();
	}
}
