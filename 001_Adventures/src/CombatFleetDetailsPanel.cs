/*
 * Shows one item for each spawned ship of a battle fleet. InitFleetsContent hides all item
 * controls, copies the fleet's non-null ships into a shared list and sorts it. It then binds each
 * ship that has a simulation ship to a control and calls Refresh. Refresh and UpdateFleetsContent
 * only update those same controls from that list. Load must run first, because it creates the
 * list.
 */
using UnityEngine;

public class CombatFleetDetailsPanel : CollapsingPanel
{
    public AGEcontrol ItemsTable = null;
    public Transform ShipItemPrefab = null;
    public Transform SimulationShipItemPrefab = null;

    public Empire CurrentEmpire = null;

    /// <summary>
    /// Non-null ships from the last InitFleetsContent call, in sorted order; Refresh maps controls
    /// by position among the entries that have a simulation ship.
    /// </summary>
    System.Collections.Generic.List<BattleShip> battleShipCounts;

    public override void Load()
    {
        battleShipCounts = new System.Collections.Generic.List<BattleShip>();
    }
    public override void LoadGame()
    {
    }
    public override void UnloadGame()
    {
        Unbind();
        ItemsTable.DestroyAllChildren();
        base.UnloadGame();
    }

    public void Unbind()
    {
    }

    public override void Refresh()
    {
        base.Refresh();
        int visibleSlotCount = 0;
        // Walks the counted ships, skipping those InitFleetsContent skipped, so content stays
        // aligned with the controls set there.
        for (int i = 0; i < battleShipCounts.Count; i++)
        {
            if (battleShipCounts[i].BattleSimulationShip == null
                || battleShipCounts[i].BattleSimulationShip.Ship == null)
                continue;

            // if there are more ships then we have control items to visualize them.
            if (visibleSlotCount >= ItemsTable.GetChildrenControls().Count)
            {
                // Stops at the last control instead of indexing past the end of the table.
                Diagnostics.LogWarning("[CombatFleetDetailsPanel] Refresh : ShipItem table don't contains enough elements");
                break;
            }

            ShipItem item = ItemsTable.GetChildrenControls()[visibleSlotCount].GetComponent<ShipItem>();
            item.UpdateContent(battleShipCounts[i]);

            visibleSlotCount++;
        }
    }

    public void InitFleetsContent(BattleFleet fleet)
    {
        // Every control is hidden first, so slots left over from a larger earlier fleet don't
        // show.
        for (int i = 0; i < ItemsTable.GetChildrenControls().Count; i++)
        {
            ItemsTable.GetChildrenControls()[i].Visible = false;
        }
        battleShipCounts.Clear();
        // counts ship actually spawned
        for (int i = 0; i < fleet.BattleShips.Length; i++)
        {
            if (fleet.BattleShips[i] != null)
            {
                battleShipCounts.Add(fleet.BattleShips[i]);
            }
        }
        // sort battleShipCounts ordering by design model revision
        battleShipCounts.Sort((BattleShip left, BattleShip right) =>
        {
            if (left.BattleSimulationShip != null && left.BattleSimulationShip.Ship != null && right.BattleSimulationShip != null && right.BattleSimulationShip.Ship != null)
            {
                int serial = right.BattleSimulationShip.Ship.ShipDesign.Serial.CompareTo(left.BattleSimulationShip.Ship.ShipDesign.Serial);
                if (serial == 0)
                {
                    return right.BattleSimulationShip.Ship.ShipDesign.ModelRevision.CompareTo(left.BattleSimulationShip.Ship.ShipDesign.ModelRevision);
                }
                else
                {
                    return serial;
                }
            }
            return 0;
        });

        int itemIndex = 0;
        for (int i = 0; i < battleShipCounts.Count; i++)
        {
            if (battleShipCounts[i].BattleSimulationShip == null
                || battleShipCounts[i].BattleSimulationShip.Ship == null)
                continue;

            ShipItem item;
            // Existing controls are reused; extra ones come from SimulationShipItemPrefab and stay
            // in the table for later fleets.
            if (itemIndex >= ItemsTable.GetChildrenControls().Count)
            {
                Transform itemGameObject = Instantiate(SimulationShipItemPrefab) as Transform;
                itemGameObject.parent = ItemsTable.transform;
                itemGameObject.name = "Ship" + itemIndex;
                itemGameObject.GetComponent<AGEcontrol>().Init();
                item = itemGameObject.GetComponent<ShipItem>();
            }
            else
            {
                item = ItemsTable.GetChildrenControls()[itemIndex].GetComponent<ShipItem>();
            }

            item.AGEcontrol.Visible = true;
            item.SetContent(battleShipCounts[i]);
            // The tooltip key uses the list index i, not the slot index, so if the first list
            // entry was skipped, the first visible item gets Ship:1; ships tagged as evacuation
            // get the EvacuationShip key instead.
            if (battleShipCounts[i].BattleSimulationShip.Ship.SimulationObject.Tags.Contains("ShipClassificationEvacuation")) { item.AGEcontrol.Tooltip = "EvacuationShip:" + i; }
            else
                item.AGEcontrol.Tooltip = "Ship:" + i;
            // The ship itself goes along as tooltip data.
            item.AGEcontrol.TooltipClientData = battleShipCounts[i].BattleSimulationShip.Ship;
            itemIndex++;
        }

        Refresh();
    }

    /// <summary>
    /// Updates the existing items through Refresh; the ship list and controls stay as
    /// InitFleetsContent set them.
    /// </summary>
    public void UpdateFleetsContent(BattleFleet fleet)
    {
        Refresh();
    }
}
