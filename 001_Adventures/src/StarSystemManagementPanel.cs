/*
 * Shows an empire's star systems as a table of sortable rows, with one row per system. Show takes
 * the empire as its first parameter, adds row controls as needed and fills them through Refresh;
 * it then subscribes to hero, star-system and treasury events, which Hide unsubscribes again.
 * Header buttons call ChangeSortMethod by name. That method picks the direction, and SortTableBy
 * writes each row's Comparable for the chosen column, then asks the form table to sort. The table
 * uses this panel's Compare as its children comparer. The CurrentEmpire setter keeps the
 * PropertiesRefreshed subscription on exactly one empire and moves it when the empire changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using UnityEngine;

public class StarSystemManagementPanel : _Panel, IComparer<AGEcontrol>
{
	public AGEcontrol StarSystemTable;

	public UnityEngine.Object StarSystemManagementLinePrefab;

	public TabPanelController TabPanel;

	public AGEcontrolButton NameHeader;
	public AGEcontrolButton PopulationHeader;
	public AGEcontrolButton DustHeader;
	public AGEcontrolButton FoodHeader;
	public AGEcontrolButton ScienceHeader;
	public AGEcontrolButton IndustryHeader;
	public AGEcontrolButton ProductionHeader;
	public AGEcontrolButton SecurityHeader;
	public AGEcontrolButton ApprovalHeader;
	public AGEcontrolButton GovernorHeader;
	public AGEcontrolButton HangarHeader;
	public AGEcontrolButton AIHeader;

	public AGEcontrolButton AutoScrap;
	public AGEcontrolButton AutoMoon;
	public AGEcontrolButton AutoReduction;

    public delegate int CompareLine(StarSystemManagementLine l, StarSystemManagementLine r);

    /// <summary>
    /// Decides whether Load, LoadGame, UnloadGame, Show and Hide also drive TabPanel, so it must be
    /// set before Load.
    /// </summary>
    private bool tabMode = true;
    /// <summary>
    /// Passed to each row in Refresh; in this mode, rows whose governor cannot change assignation
    /// are disabled.
    /// </summary>
    private bool selectionMode;
    private Empire currentEmpire;
    /// <summary>
    /// Rows that are bound to a system in the last Refresh, in system order; Hide and the unused
    /// rows are not listed.
    /// </summary>
    private List<StarSystemManagementLine> starSystemLines = new List<StarSystemManagementLine>();
	/// <summary>
	/// Flipped by clicking the same header again, and reset to true when a different header is
	/// clicked.
	/// </summary>
	private bool descendingSorting = true;
	/// <summary>
	/// Null until a header is chosen; with null, SortTableBy sets no values and only re-sorts.
	/// </summary>
	private GameObject lastSortingHeader;
	private AGEformTable starSystemFormTable;

	public Empire CurrentEmpire
	{
		get
		{
			return this.currentEmpire;
		}
		// Unsubscribes from the old empire before subscribing to the new one, so assigning null
		// (as Hide does) leaves no subscription behind.
		private set
		{
			if(this.currentEmpire != null)
			{
				this.currentEmpire.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(CurrentEmpire_PropertiesRefreshed);
			}
			this.currentEmpire = value;
			if(this.currentEmpire != null)
			{
				this.currentEmpire.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(CurrentEmpire_PropertiesRefreshed);
			}
		}
	}
	public CompareLine CurrentLineComparer { get; set; }

    public void SetSelectionMode(bool mode)
    {
        this.selectionMode = mode;
    }

    public void SetTabMode(bool mode)
    {
        this.tabMode = mode;
    }

	#region _Panel

	public override void Load()
	{
		base.Load();
		this.starSystemFormTable = this.StarSystemTable.GetComponent<AGEformTable>();
		// The form table's Sort uses this panel's Compare to order the rows.
		this.starSystemFormTable.ChildrenComparer = this;

		if (this.tabMode)
			this.TabPanel.Load();
		else
			this.TabPanel.Hide();

		this.SecurityHeader.OnActivateMethod = "SortTableBy";
		this.SecurityHeader.OnActivateObject = this.gameObject;

		// The handler is named as a string and invoked on this panel's game object with the
		// clicked header as the argument.
		this.NameHeader.OnActivateMethod = "ChangeSortMethod";
		this.NameHeader.OnActivateObject = this.gameObject;
		this.PopulationHeader.OnActivateMethod = "ChangeSortMethod";
		this.PopulationHeader.OnActivateObject = this.gameObject;
		this.DustHeader.OnActivateMethod = "ChangeSortMethod";
		this.DustHeader.OnActivateObject = this.gameObject;
		this.FoodHeader.OnActivateMethod = "ChangeSortMethod";
		this.FoodHeader.OnActivateObject = this.gameObject;
		this.ScienceHeader.OnActivateMethod = "ChangeSortMethod";
		this.ScienceHeader.OnActivateObject = this.gameObject;
		this.IndustryHeader.OnActivateMethod = "ChangeSortMethod";
		this.IndustryHeader.OnActivateObject = this.gameObject;
		this.ProductionHeader.OnActivateMethod = "ChangeSortMethod";
		this.ProductionHeader.OnActivateObject = this.gameObject;
		this.SecurityHeader.OnActivateMethod = "ChangeSortMethod";
		this.SecurityHeader.OnActivateObject = this.gameObject;
		this.ApprovalHeader.OnActivateMethod = "ChangeSortMethod";
		this.ApprovalHeader.OnActivateObject = this.gameObject;
		this.GovernorHeader.OnActivateMethod = "ChangeSortMethod";
		this.GovernorHeader.OnActivateObject = this.gameObject;
		this.HangarHeader.OnActivateMethod = "ChangeSortMethod";
		this.HangarHeader.OnActivateObject = this.gameObject;
		this.AIHeader.OnActivateMethod = "ChangeSortMethod";
		this.AIHeader.OnActivateObject = this.gameObject;
		this.AutoScrap.OnActivateObject = this.gameObject;
	}

	public override void LoadGame()
	{
		base.LoadGame();

		if (this.tabMode)
			this.TabPanel.LoadGame();

		// Clearing the last header first makes ChangeSortMethod take its new-header branch, which
		// starts the sort by name in descending mode.
		this.lastSortingHeader = null;
		this.ChangeSortMethod(this.NameHeader.gameObject);
	}

	public override void UnloadGame()
	{
		base.UnloadGame();
		this.StarSystemTable.DestroyAllChildren();

		if (this.tabMode)
			this.TabPanel.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);

		Diagnostics.Assert(!(null == parameters), "[StarSystemManagementPanel] Show : Invalid null parameters.");
		Diagnostics.Assert(parameters.Length > 0, "[StarSystemManagementPanel] Show : Invalid parameters count. The paremeters must not be empty.");
		this.CurrentEmpire = parameters[0] as Empire;
		Diagnostics.Assert(null != this.CurrentEmpire, "[StarSystemManagementPanel] Show : Invalid first parameter. This must be an empire.");

		ReadOnlyCollection<StarSystem> StarSystems = this.CurrentEmpire.DepartmentOfTheInterior.StarSystems;

		// Row controls only grow to the system count; rows left over from larger empires are
		// hidden by Refresh.
		if (this.StarSystemTable.GetChildrenControls().Count < StarSystems.Count)
		{
			for (int index = this.StarSystemTable.GetChildrenControls().Count; index < StarSystems.Count; index++)
			{
				GameObject l = Instantiate(this.StarSystemManagementLinePrefab) as GameObject;
				l.transform.parent = this.StarSystemTable.transform;
				l.name = int.MaxValue.ToString();
				l.GetComponent<AGEcontrol>().Init();
			}
		}

		// Rows are filled before the event subscriptions below, so the first load does not depend
		// on those events.
		this.Refresh();

		if (this.tabMode)
			this.TabPanel.Show();

		this.CurrentEmpire.DepartmentOfEducation.MyHeroesCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
		this.CurrentEmpire.DepartmentOfTheInterior.StarSystemsCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfTheInterior_StarSystemsCollectionChanged);
		this.CurrentEmpire.DepartmentOfTheTreasury.BankAccountChanged += new EventHandler(this.DepartmentOfTheTreasury_BankAccountChanged);

		// Clears any row highlight left from the previous opening.
		for (int index = 0; index < this.StarSystemTable.GetChildrenControls().Count; index++)
		{
			this.StarSystemTable.GetChildrenControls()[index].GetComponent<StarSystemManagementLine>().LineHighlight.Visible = false;
		}
		if(StarSystemManagementLine.PreviousLineHighlight != null)
		{
			StarSystemManagementLine.PreviousLineHighlight.Visible = false;
		}

		this.AutoReduction.Enable = false;
		this.AutoMoon.Enable = false;

		// Each auto button is enabled only when its technology is available, and its tooltip
		// explains either the action or why it is unavailable.
		if (this.currentEmpire.DepartmentOfScience.IsElementAvailable("PlanetAnomalyReduction"))
		{
			this.AutoReduction.Enable = true;
			this.AutoReduction.Tooltip = "General:EmpireAutoReduction";
		}
		else
		{
			this.AutoReduction.Tooltip = "General:EmpireAutoReductionUnavailable";
		}

		if (this.currentEmpire.DepartmentOfScience.IsElementAvailable("MoonSurvey"))
		{
			this.AutoMoon.Enable = true;
			this.AutoMoon.Tooltip = "General:EmpireAutoMoonSurvey";
		}
		else
		{
			this.AutoMoon.Tooltip = "General:EmpireAutoMoonSurveyUnavailable";
		}

		// Turns on Unity's per-frame Update for this component; Hide turns it off again.
		this.enabled = true;
	}

	public override void Hide()
	{
		base.Hide();

		if (null != this.CurrentEmpire)
		{
			// These must mirror the subscriptions made in Show, or a hidden panel would keep
			// refreshing on empire events.
			this.CurrentEmpire.DepartmentOfTheTreasury.BankAccountChanged -= new EventHandler(this.DepartmentOfTheTreasury_BankAccountChanged);
			this.CurrentEmpire.DepartmentOfTheInterior.StarSystemsCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfTheInterior_StarSystemsCollectionChanged);
			this.CurrentEmpire.DepartmentOfEducation.MyHeroesCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
			this.CurrentEmpire = null;
		}

		List<AGEcontrol> children = this.StarSystemTable.GetChildrenControls();
		if (null != children)
		{
			for (int index = 0; index < children.Count; index++)
			{
				StarSystemManagementLine line = children[index].GetComponent<StarSystemManagementLine>();
				// Every row control is unloaded and hidden, including the ones that were unused.
				line.Unload();
				children[index].Visible = false;
			}
		}
		if (this.tabMode)
			this.TabPanel.Hide();

		this.enabled = false;
	}

	public void Refresh (){
		this.starSystemLines.Clear();
		// The table's parent must carry an AGEcontrolScrollView; the scroll returns to the top on
		// each refresh.
		StarSystemTable.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();
		
		//update the systems management panel
		List<AGEcontrol> children = this.StarSystemTable.GetChildrenControls();
		ReadOnlyCollection<StarSystem> systemsCol =  this.CurrentEmpire.DepartmentOfTheInterior.StarSystems;

		AGEmanager.Instance.FinalPassInit();
		for (int index = 0; index < children.Count; index++)
		{
			// Row i shows system i of the empire's list. Rows past the system count are unloaded
			// and hidden, so they sort as hidden rows in Compare.
			if (index < systemsCol.Count)
			{
				StarSystemManagementLine line = children[index].GetComponent<StarSystemManagementLine>();
				line.SetSelectionMode(this.selectionMode);
				line.Load(systemsCol[index], this.TabPanel);

				children[index].Visible = true;
				children[index].Enable = true;
				if(this.selectionMode && systemsCol[index].Hero != null)
				{
					if(!systemsCol[index].Hero.CanChangeAssignation)
					{
						children[index].Enable = false;
					}
				}
				this.starSystemLines.Add(line);
			}
			else
			{
				StarSystemManagementLine line = children[index].GetComponent<StarSystemManagementLine>();
				line.Unload();
				children[index].Visible = false;
			}
		}
		// Re-applies the last chosen column and direction to the new rows.
		this.RefreshSort();
	}

	public int Compare(AGEcontrol x, AGEcontrol y)
	{
		StarSystemManagementLine left = x.GetComponent<StarSystemManagementLine>();
		StarSystemManagementLine right = y.GetComponent<StarSystemManagementLine>();

		// Hidden rows or ones without a line compare as smaller, and two such rows compare as
		// equal.
		bool leftHidden = null == left || false == x.Visible;
		bool rightHidden = null == right || false == y.Visible;
		if (leftHidden && rightHidden)
		{
			return 0;
		}
		if (leftHidden)
		{
			return -1;
		}
		if (rightHidden)
		{
			return 1;
		}

		// The sign depends on whether the left value is a string: text columns keep the natural
		// order and the other columns are reversed. Example, descending: populations 5 and 8 give
		// -1 * (5 compared to 8) = 1, so 8 orders before 5, while names "A" and "B" give -1, so
		// "A" orders before "B". Switching the direction flips both.
		int comparison = 1;
		if(false == left.Comparable is string)
		{
			comparison = -1;
		}
		if(this.descendingSorting == true)
			return comparison * left.Comparable.CompareTo(right.Comparable);
		
		return comparison * -1 * left.Comparable.CompareTo(right.Comparable);
	}

	#endregion

	public void CurrentEmpire_PropertiesRefreshed(object sender)
	{
		for(int index = 0 ; index < this.starSystemLines.Count ; index++)
		{
			// Marks every bound row to rebuild its values, then re-sorts, since column values may
			// have changed.
			starSystemLines[index].IsDurty = true;
		}
		this.RefreshSort();
	}

	public void Update()
	{
		if (AGEcontrol.Visible)
		{
			this.TabPanel.Update();
			List<AGEcontrol> children = this.StarSystemTable.GetChildrenControls();
			for (int index = 0; index < children.Count; index++)
			{
				// Keeps each row as wide as the table's current width while the panel is visible.
				children[index].Position.width = this.StarSystemTable.GetPrivatePosition().width;
			}
		}
	}

	public void RefreshSort()
	{
		this.SortTableBy (this.lastSortingHeader);
	}

	private void OnAutoScrapCb(){
		ISessionService session = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != session);
		// Acts on the local player's empire from the session, not on CurrentEmpire.
		session.LocalPlayer.Empire.DepartmentOfIndustry.ProcessStarSystemImprovementScrap(null, true);
	}

    private void OnAutoMoonSurveyCb()
    {
        var session = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != session);
        session.LocalPlayer.Empire.DepartmentOfIndustry.OrderAutoMoonSurvey();
    }

    private void OnAutoAnomalyReductionCb()
    {
        var session = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != session);
        session.LocalPlayer.Empire.DepartmentOfIndustry.OrderAutoAnomalyReduction();
    }

    private void ChangeSortMethod(GameObject sender){
		// Clicking the current header reverses the order. Clicking another header switches to it
		// and starts descending.
		if(this.lastSortingHeader == sender){
			this.descendingSorting = !this.descendingSorting;
		} else {
			this.descendingSorting = true;
			this.lastSortingHeader = sender;
		}
		this.SortTableBy (sender);
	}

	private void SortTableBy(GameObject sender) {
		// Each branch stores one value per bound row in Comparable. A sender that matches no
		// header leaves the old values in place.
		if (sender == this.SecurityHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].SecurityValue.Image.name;
			}
		}
		else if (sender == this.NameHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].NameLabel.Text;
			}
		}
		else if (sender == this.PopulationHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue(SimulationObjectProperties.Population);
			}
		}
		else if (sender == this.DustHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue(SimulationObjectProperties.MoneyNet);
			}
		}
		else if (sender == this.FoodHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue(SimulationObjectProperties.Food);
			}
		}
		else if (sender == this.ScienceHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue(SimulationObjectProperties.ScienceNet);
			}
		}
		else if (sender == this.IndustryHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue(SimulationObjectProperties.Production);
			}
		}
		else if (sender == this.ProductionHeader.gameObject)
		{
			DepartmentOfIndustry indus = this.CurrentEmpire.DepartmentOfIndustry;
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = 0;
				
				// The value is the turns left on the first queued construction, rounded up, with
				// non-negative values raised to at least 1. For example, 2.3 gives 3, 0.4 gives 1
				// and 0 gives 1, while a negative result is kept. An empty queue gives 0.
				ConstructionQueue queue = indus.GetConstructionQueueByStarSystem(this.starSystemLines[index].StarSystem);
				if (queue.Length > 0)
				{
					Construction c = queue.Peek();

					int turns = Mathf.CeilToInt(queue.GetConstructionRemainingTurn(c));
					if (turns >= 0)
					{
						turns = Mathf.Max(1, turns);
					}
					
					this.starSystemLines[index].Comparable = turns;
				}
			}
		}
		else if (sender == this.ApprovalHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.GetPropertyValue("Approval");
			}
		}
		else if (sender == this.GovernorHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				// Systems without a governor use an empty string, which orders before any name.
				if(this.starSystemLines[index].StarSystem.Hero == null)
				{
					this.starSystemLines[index].Comparable = string.Empty;
				}
				else
				{
					this.starSystemLines[index].Comparable = this.starSystemLines[index].StarSystem.Hero.LastName 
						                                   + this.starSystemLines[index].StarSystem.Hero.FirstName;
				}
			}
		}
		else if (sender == this.HangarHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++)
			{
				// The value is the number of non-null hangar slots, or 0 when the system has no
				// hangar.
				Ship[] hangar = this.starSystemLines[index].StarSystem.Empire.DepartmentOfDefense.GetHangarByStarSystem(this.starSystemLines[index].StarSystem.Index);
				if (hangar == null)
				{
					this.starSystemLines[index].Comparable = 0;
				}
				else
				{
					int nbShips = 0;
					for (int slotIndex = 0; slotIndex < hangar.Length; slotIndex++)
					{
						if (hangar[slotIndex] != null)
						{
							nbShips++;
						}
					}
					this.starSystemLines[index].Comparable = nbShips;
				}
			}
		}
		else if (sender == this.AIHeader.gameObject)
		{
			for (int index = 0; index < this.starSystemLines.Count; index++) 
			{
				AI_System ai = this.starSystemLines[index].StarSystem.SystemAI as AI_System;
				this.starSystemLines[index].Comparable = ai.Assignation.Priority;
			}
		}
        // Sorting uses Compare, which reads the Comparable values written above.
        this.starSystemFormTable.Sort();
    }

	private void DepartmentOfEducation_HeroesCollectionChanged(object sender, CollectionChangeEventArgs args)
	{
		// A change to heroes or star systems rebuilds all rows, because the row-to-system mapping
		// and the row enable state may change.
		this.Refresh();
	}

	private void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, CollectionChangeEventArgs e)
	{
		this.Refresh();
	}

	private void DepartmentOfTheTreasury_BankAccountChanged(object sender, EventArgs args)
	{
		// A treasury change only re-sorts with the existing rows and column.
		this.RefreshSort();
	}
}
