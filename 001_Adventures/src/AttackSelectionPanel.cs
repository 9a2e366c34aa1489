/*
 * Lets the player pick which empire to attack from a modal row of slots, one slot per candidate
 * empire. Show reuses the existing slot children and creates more from the prefab only when the
 * list is longer than the pool. It then fills the first N slots and hides and clears the rest.
 * Clicking a slot's button reaches OnSelectEmpireCB, which passes the chosen empire to
 * FleetControlPanel.Instance.ConfirmAttack and closes the panel. Hide and UnloadGame both clear
 * slot contents, but only UnloadGame destroys the slot objects.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class AttackSelectionPanel : _ModalPanel
{

    #region Serializable fields

    public AGEcontrol EmpiresTable;
    public Transform EmpireAttackSlotPrefab;

    #endregion

    public int SelectedEmpireID { get; private set; }

    public static AttackSelectionPanel Instance;

    #region Methods

    public override void Load()
    {
        base.Load();
        // Load publishes this panel as the static Instance so FleetControlPanel-side code can open
        // it.
        Instance = this;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        for (int i = 0; i < EmpiresTable.GetChildrenControls().Count; i++)
        {
            EmpireAttackSlot slot = EmpiresTable.GetChildrenControls()[i].GetComponent<EmpireAttackSlot>();
            slot.Clear();
        }
        EmpiresTable.DestroyAllChildren();
    }

    public override void Show(params object[] parameters)
    {
        SelectedEmpireID = -1;

        List<Empire> empires = parameters[0] as List<Empire>;
        Diagnostics.Assert(empires != null, "Invalid first parameter : must be a list of empires");
        // Starting at the current child count means slots are only ever added here. With 2
        // existing slots and 4 empires, this creates Target02 and Target03.
        for (int i = EmpiresTable.GetChildrenControls().Count; i < empires.Count; i++)
        {
            Transform newSlot = (Instantiate(EmpireAttackSlotPrefab) as Transform);
            newSlot.parent = EmpiresTable.transform;
            newSlot.name = "Target" + i.ToString("D2");
            newSlot.GetComponent<AGEcontrol>().Init();
            newSlot.GetComponent<AGEcontrol>().Visible = false;
            // slotWidth takes the prefab's width whenever a slot is created; otherwise the field
            // default of 136 stays.
            slotWidth = newSlot.GetComponent<AGEcontrol>().Position.width;
        }

        int numSlots = 0;
        for (int i = 0; i < EmpiresTable.GetChildrenControls().Count; i++)
        {
            EmpireAttackSlot slot = EmpiresTable.GetChildrenControls()[i].GetComponent<EmpireAttackSlot>();
            if (i < empires.Count)
            {
                slot.AGEcontrol.Visible = true;
                numSlots++;
                slot.SetContent(empires[i].Player, "OnSelectEmpireCB", gameObject);
            }
            else
            {
                slot.AGEcontrol.Visible = false;
                slot.Clear();
            }
        }              

        // Width is slot width times the number of visible slots, and an offset of minus half the
        // width centres it. Three slots at 136 give a width of 408 and an offset of -204.
        contentPanel.Position.width = slotWidth * numSlots;
        contentPanel.GetComponent<AGEformAnchor>().PixelOffsetLeft = -contentPanel.Position.width / 2;

        base.Show();
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
        for (int i = 0; i < EmpiresTable.GetChildrenControls().Count; i++)
        {
            EmpireAttackSlot slot = EmpiresTable.GetChildrenControls()[i].GetComponent<EmpireAttackSlot>();
            slot.Clear();
        }

    }

    public void OnSelectEmpireCB(GameObject obj)
    {
        AGEcontrolButton selectionButton = obj.GetComponent<AGEcontrolButton>();
        for (int i = 0; i < EmpiresTable.GetChildrenControls().Count; i++)
        {
            EmpireAttackSlot slot = EmpiresTable.GetChildrenControls()[i].GetComponent<EmpireAttackSlot>();
            if (slot.SelectionButton == selectionButton)
            {
                // The empire comes from the button's OnActivateDataObject, which SetContent filled
                // in Show.
                FleetControlPanel.Instance.ConfirmAttack(selectionButton.OnActivateDataObject as Empire);
                Hide(false);
            }
        }
    }

    public void OnCancelCB(GameObject obj)
    {
        Hide(false);
    }

    float slotWidth = 136;
    #endregion
}
