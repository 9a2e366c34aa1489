/*
 * Shows a floating drag indicator while ships are dragged out of a ShipListPanel, and turns a drop
 * into a ship-transfer order. A drag starts with one of the StartDrag overloads, which record the
 * source fleet or hangar and its empire and then hide the dragged rows. A drop calls a
 * ValidateDrag overload, which issues a fleet-to-fleet, hangar-to-fleet or fleet-to-hangar order
 * through the source empire's DepartmentOfDefense, or else falls back to CancelDrag, which shows
 * the hidden rows again. Each of these paths ends in Hide, which resets the drag state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShipDragPanel : _Panel
{
	public AGEcontrolLabel ShipIcon;
	public AGEcontrolLabel ShipNumber;
	public AGEcontrolLabel ShipPicto;

	// Drag'n Drop is in Progress
	public bool DragInProgress = false;
	public bool DragMoved = false;

	// Drag'n Drop last Info
	private List<ShipItem> draggedShipItems = null;
	/// <summary>
	/// Simulation ships handed to the transfer order, while draggedShipItems holds the table rows
	/// hidden during the drag so CancelDrag can show them again.
	/// </summary>
	private Ship[] draggedShips = null;
	private Fleet sourceFleet = null;
	private StarSystem sourceHangar = null;
	/// <summary>
	/// Taken from whichever source was recorded, and used both for the encounter checks and to
	/// issue the order.
	/// </summary>
	private Empire sourceEmpire = null;


	public override void Load()
	{
		base.Load();
		// The item list is created only here and is cleared rather than replaced afterwards, so
		// Hide and CancelDrag depend on Load having run.
		this.draggedShipItems = new List<ShipItem>();
	}

	public override void Hide()
	{
		base.Hide();

		this.DragInProgress = false;
		this.DragMoved = false;

		this.sourceEmpire = null;
		this.sourceHangar = null;
		this.sourceFleet = null;
		this.draggedShips = null;
		this.draggedShipItems.Clear();
	}

	public void StartDrag(Fleet source, ShipListPanel shipListPanel, ShipItem draggedShipUnselected)
	{
		Diagnostics.Assert(source != null, "Invalid source fleet for ShipDragPanel.StartDrag");
		Diagnostics.Assert(shipListPanel != null, "Invalid shipListPanel for ShipDragPanel.StartDrag");
		this.AGEcontrol.Visible = true;
		this.sourceFleet = source;
		this.sourceEmpire = source.Empire;
		this.InitializeDrag(shipListPanel, draggedShipUnselected);
	}

	public void StartDrag(StarSystem hangar, ShipListPanel shipListPanel, ShipItem draggedShipUnselected)
	{
		Diagnostics.Assert(hangar != null, "Invalid Hangar for ShipDragPanel.StartDrag");
		Diagnostics.Assert(shipListPanel != null, "Invalid shipListPanel for ShipDragPanel.StartDrag");
		this.AGEcontrol.Visible = true;
		this.sourceHangar = hangar;
		this.sourceEmpire = hangar.Empire;
		this.InitializeDrag(shipListPanel, draggedShipUnselected);
	}

	/// <summary>
	/// Checks run in order: an empty drag, an encounter in the target's orbit involving the source
	/// empire, then same empire and enough command points. A fleet source transfers only to a
	/// different fleet in the same orbit, and a hangar source is ordered without an orbit
	/// comparison.
	/// </summary>
	public void ValidateDrag(Fleet targetFleet)
	{
		if (this.draggedShips == null || this.draggedShips.Length == 0)
		{
			this.CancelDrag();
			return;
		}

		if (targetFleet.Orbit != null && targetFleet.Orbit.EncounterBits.AnyOn(this.sourceEmpire.Bit))
		{
			this.CancelDrag();
			return;
		}

		if (targetFleet.Empire == this.sourceEmpire && this.ValidateFleetCommandPoint(targetFleet, this.draggedShips))
		{
			if (this.sourceFleet != null && this.sourceFleet != targetFleet && this.sourceFleet.Orbit == targetFleet.Orbit)
			{
				this.sourceEmpire.DepartmentOfDefense.OrderTransferFromFleetToFleet(targetFleet, this.sourceFleet, this.draggedShips);
			}
			else if (this.sourceHangar != null)
			{
				this.sourceEmpire.DepartmentOfDefense.OrderTransferFromHangarToFleet(targetFleet, this.sourceHangar, this.draggedShips);
			}
			else
			{
				this.CancelDrag();
				return;
			}
		}
		else
		{
			this.CancelDrag();
			return;
		}

		// On success the rows stay hidden, because they are not made visible here.
		this.draggedShipItems.Clear();
		this.Hide();
	}

	/// <summary>
	/// An order is issued only when a fleet is dropped on a hangar of its own empire in the system
	/// that fleet orbits.
	/// </summary>
	public void ValidateDrag(StarSystem targetHangar)
	{
		if (targetHangar.EncounterBits.AnyOn(this.sourceEmpire.Bit))
		{
			this.CancelDrag();
			return;
		}
		if (targetHangar.Empire == this.sourceEmpire)
		{
			if (this.sourceFleet != null && targetHangar == this.sourceFleet.Orbit)
			{
				this.sourceEmpire.DepartmentOfDefense.OrderTransferFromFleetToHangar(this.sourceFleet, this.draggedShips);
			}
			else
			{
				this.CancelDrag();
				return;
			}
		}

		this.draggedShipItems.Clear();
		this.Hide();
	}

	public void CancelDrag()
	{
		for (int i = 0; i < this.draggedShipItems.Count; i++)
		{
			this.draggedShipItems[i].AGEcontrol.Visible = true;
		}

		this.draggedShipItems.Clear();
		this.Hide();
	}

	/// <summary>
	/// With no single item given, the current table selection is dragged. Otherwise only that one
	/// ship is dragged, whatever is selected.
	/// </summary>
	private void InitializeDrag(ShipListPanel shipListPanel, ShipItem draggedShipUnselected)
	{
		if (draggedShipUnselected == null)
		{
			this.draggedShips = shipListPanel.GetSelectedShips();
			List<AGEcontrol> children = shipListPanel.GetShipTable().GetChildrenControls();
			for (int i = 0; i < children.Count; i++)
			{
				ShipItem draggedShip = children[i].GetComponent<ShipItem>();
				AGEcontrolToggle shipToggle = draggedShip.ShipToggle;
				// Rows that Refresh hid for lack of a ship are skipped, as are unselected rows.
				if (draggedShip.AGEcontrol.Visible && shipToggle.State)
				{
					this.draggedShipItems.Add(draggedShip);
					draggedShip.AGEcontrol.Visible = false;
				}
			}
		}
		else
		{
			this.draggedShips = new Ship[1];
			this.draggedShips[0] = draggedShipUnselected.SimShip;
			this.draggedShipItems.Add(draggedShipUnselected);
			draggedShipUnselected.AGEcontrol.Visible = false;
		}

		// For example, three dragged rows hide the icon and show the pictogram with "x 3". An
		// empty drag also takes this branch and shows "x 0".
		if (this.draggedShipItems.Count == 1)
		{
			this.ShipIcon.Visible = true;
			this.ShipIcon.Image = this.draggedShipItems[0].ShipImage.Image;
			this.ShipPicto.Visible = false;
			this.ShipNumber.Visible = false;
		}
		else
		{
			this.ShipIcon.Visible = false;
			this.ShipPicto.Visible = true;
			this.ShipNumber.Visible = true;
			this.ShipNumber.Text = "x " + this.draggedShipItems.Count;
		}
	}

	/// <summary>
	/// Starts from the empire's maximum minus the target fleet's current points, then subtracts
	/// each ship. For example, max 10 and fleet 6 leave 4; ships of 2 and 3 go to 2 and then -1, so
	/// it returns false. Reaching exactly zero still passes.
	/// </summary>
	private bool ValidateFleetCommandPoint(Fleet targetFleet, Ship[] ships)
	{
		float commandPointsMax = targetFleet.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
		commandPointsMax -= targetFleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
		for (int i = 0; i < ships.Length; ++i)
		{
			commandPointsMax -= ships[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
			if (commandPointsMax < 0)
			{
				return false;
			}
		}
		return true;
	}
}
