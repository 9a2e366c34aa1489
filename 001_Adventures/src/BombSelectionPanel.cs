/*
 * Offers the bomb types that the attacking empire's fleets at a target star system can use, and
 * reports the choice to FleetControlPanel.Instance.ConfirmBomb. Show takes the attacker, the
 * system and a category mask, subscribes to the galaxy's encounter event and the attacker's
 * fleet-by-system change event, then calls Refresh to build one button per available bomb type.
 * While the panel is open, an encounter involving the attacker closes it. A fleet change either
 * closes it, when the attacker can no longer bomb the system, or rebuilds the list. Hide
 * unsubscribes before hiding, so the handlers stop once the panel is closed.
 */
using System;
using UnityEngine;
using System.ComponentModel;
using System.Collections.Generic;

public class BombSelectionPanel : _ModalPanel
{
    /// <summary>
    /// This is a flags enum, so both categories combine into one mask: KillPopulation plus
    /// DestroyImprovements gives 3.
    /// </summary>
    [System.Flags]
    public enum BombCategories
    {
        None = 0,
        KillPopulation = 1 << 0,
        DestroyImprovements = 1 << 1,
    }

    #region Serializable fields

    public AGEcontrol BombButton0; // 'Cautious'
    public AGEcontrol BombButton1; // 'Punish'
    public AGEcontrol BombButton2; // 'Destroy'
    public AGEcontrol BombButton3; // 'Annihilation'

	public AGEcontrol BombTypeTable;
	public Transform BombTypePrefab;
    
    #endregion

    #region Properties

    public BombCategories EnabledBombCategories { get; set; }

    public int SelectedEmpireID { get; private set; }

    public static BombSelectionPanel Instance;

    #endregion

    private Empire attackerEmpire;
    private StarSystem starSystemToBomb;
    
    private HashSet<string> bombTypeItems;
    
    #region Methods

    public override void Load()
    {
        base.Load();
        Instance = this;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        for (int i = 0; i < BombTypeTable.GetChildrenControls().Count; i++)
        {
            BombTypeXp1 slot = BombTypeTable.GetChildrenControls()[i].GetComponent<BombTypeXp1>();
            slot.Clear();
        }
        BombTypeTable.DestroyAllChildren();
    }

    public override void Show(params object[] parameters)
    {
        base.Show();

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);

        // Expected parameters :
        // - Empire attackerEmpire
        // - StarSystem starSystemToAttack
        // - BombCategories bombCategories
        Diagnostics.Assert(parameters.Length == 3);

        // Parameters must come in this order: the attacker empire, the star system, and the
        // category mask as a boxed int.
        attackerEmpire = parameters[0] as Empire;
        starSystemToBomb = parameters[1] as StarSystem;
        // Refresh, called just below, recomputes EnabledBombCategories from the fleets, so this
        // passed-in value is replaced.
        EnabledBombCategories = (BombCategories)(int)parameters[2];

        // Bind reads attackerEmpire, so the fields must be assigned before it runs.
        Bind();
        Refresh();
    }

    public override void Hide(bool instant)
    {
        Unbind();
        base.Hide(instant);
    }

    public void OnCancelCB(GameObject obj)
    {
        Hide(false);
    }

    public void OnSelectBombCB(GameObject obj)
    {
        string BombType = string.Empty;
        
        BombType = obj.GetComponent<AGEcontrolButton>().OnActivateData;
        FleetControlPanel.Instance.ConfirmBomb(starSystemToBomb, BombType);

        Hide(false);
    }

    private void Bind()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        // The encounter event is hooked only when a game is set. Unbind repeats the same checks so
        // it detaches what was attached.
        if (gameService.IsGameSet)
        {
            gameService.Game.Galaxy.EncounterRegistered += Galaxy_EncounterRegistered;
        }

        if (attackerEmpire != null)
        {
			attackerEmpire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged += DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
        }
    }
    
    private void Unbind()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        if (gameService.IsGameSet)
        {
            gameService.Game.Galaxy.EncounterRegistered -= Galaxy_EncounterRegistered;
        }

        if (attackerEmpire != null)
        {
            // If the defense department is already gone, there is no fleet subscription left to
            // detach.
            if (attackerEmpire.DepartmentOfDefense == null)
                return;

			attackerEmpire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged -= DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
        }
    }

    private void Refresh()
    {
        // update each bomb types and their text
        bombTypeItems = new HashSet<string>();
        // The mask and the set are rebuilt from scratch on each refresh, so categories that no
        // fleet still provides drop out.
        EnabledBombCategories = BombCategories.None;

        Fleet[] targetFleets = attackerEmpire.DepartmentOfDefense.GetFleetByStarSystem(starSystemToBomb);

        for (int j = 0; j < targetFleets.Length; j++)
        {
            // A fleet counts as able to bomb when the property is above float.Epsilon. The HashSet
            // keeps each type once even when several fleets provide it.
            if (targetFleets[j].GetPropertyValue(SimulationObjectProperties.HasBombKillPopulation) > float.Epsilon)
            {
                EnabledBombCategories |= BombCategories.KillPopulation;
                bombTypeItems.Add("KillPopulation");
            }

            if (targetFleets[j].GetPropertyValue(SimulationObjectProperties.HasBombDestroyImprovements) > float.Epsilon)
            {
                EnabledBombCategories |= BombCategories.DestroyImprovements;
                bombTypeItems.Add("DestroyImprovements");
            }           
        }

		string[] bombTypeItemsArray = new string[bombTypeItems.Count];
        bombTypeItems.CopyTo(bombTypeItemsArray);

		
		// The slot pool only grows. Slots left over from an earlier, larger refresh are hidden and
		// cleared by the next loop.
		for (int i = BombTypeTable.GetChildrenControls().Count; i < bombTypeItems.Count; i++)
        {
            Transform newTypeSlot = (Instantiate(BombTypePrefab) as Transform);
            newTypeSlot.parent = BombTypeTable.transform;
            newTypeSlot.name = "BombType" + i.ToString();
            newTypeSlot.GetComponent<AGEcontrol>().Init();
            newTypeSlot.GetComponent<AGEcontrol>().Visible = false;
            slotWidth = newTypeSlot.GetComponent<AGEcontrol>().Position.width;
        }
		
		int nBombTypes = 0;
        for (int i = 0; i < BombTypeTable.GetChildrenControls().Count; i++)
        {
            BombTypeXp1 slot = BombTypeTable.GetChildrenControls()[i].GetComponent<BombTypeXp1>();
			if (i < bombTypeItems.Count)
            {
                slot.AGEcontrol.Visible = true;
                nBombTypes++;
                // Each button gets the bomb type name as its activation data; OnSelectBombCB reads
                // it back and passes it to ConfirmBomb.
                slot.SetContent(bombTypeItemsArray[i], "OnSelectBombCB", gameObject);
            }
            else
            {
                slot.AGEcontrol.Visible = false;
                slot.Clear();
            }
        }     

		// Width covers the slots plus the gaps between them. Two types at 169 with a margin of 4
		// give 169*2 + 4 = 342, centred with an offset of -171.
		float newWidth = slotWidth * nBombTypes + (nBombTypes - 1) * margin;
		contentPanel.Position.width = newWidth;
		BombTypeTable.Position.width = newWidth;
		contentPanel.GetComponent<AGEformAnchor>().PixelOffsetLeft = -contentPanel.Position.width / 2;		
		
		base.Show();		
		
    }

    private void Galaxy_EncounterRegistered(Empire attacker, Empire defender, StarSystem orbit)
    {
        if (attackerEmpire == attacker || attackerEmpire == defender)
        {
            Hide(false);
        }
    }

    private void DepartmentOfDefense_FleetsByStarSystemCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        string errorMsg = string.Empty;
        // CanBombSystem decides between closing the panel and rebuilding the buttons for the new
        // fleet layout.
        if (!attackerEmpire.DepartmentOfDefense.CanBombSystem(starSystemToBomb, out errorMsg))
        {
            Hide(false);
        }
        else
        {
            Refresh();
        }
    }

    float slotWidth = 169;
    float margin = 4f;
    #endregion
}
