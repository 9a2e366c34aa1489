/*
 * Lists the bound empire's fleets as reusable table lines and lets the player select, sort, merge,
 * disband, rename and retrofit them. When exactly one fleet is selected, it also shows a ship
 * list. Bind subscribes to selection and hero changes, and Refresh subscribes to per-fleet
 * changes; these handlers set Dirty or update a single line. FixedUpdate then runs Refresh, which
 * rebuilds the fleet list, fills or creates lines, hides extras, recomputes the action buttons and
 * re-sorts. Sorting has two steps: SortTableBy writes a Comparable key into each visible line, and
 * the table orders lines through this class's Compare. Button and toggle callbacks are named by
 * strings that must match the method names here.
 */
using Cyrotor;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FleetManagementPanel : _Panel, IComparer<AGEcontrol>
{
	#region Fields
	public AGEcontrolButton NameHeader;
	public AGEcontrolButton CommandHeader;
	public AGEcontrolButton PowerHeader;
	public AGEcontrolButton InvasionPowerHeader;
	public AGEcontrolButton HealthHeader;
	public AGEcontrolButton HeroHeader;
	public AGEcontrolButton MoveHeader;
	public AGEcontrolButton MissionHeader;
	public AGEcontrolScrollView FleetScrollview;
	public AGEcontrol FleetTable;
	/// <summary>
	/// Set by Bind and the event handlers to ask for a Refresh on the next FixedUpdate; Refresh
	/// clears it first.
	/// </summary>
	public bool Dirty;

	private AGEcontrolButton retrofitButton;
	private AGEcontrolButton mergeButton;
	private AGEcontrolButton disbandButton;
	private AGEcontrolButton renameButton;
	private AGEformTable fleetFormTable;
	/// <summary>
	/// Receives the failure code from the last CanRetrofit call in IsRetrofitEnabled.
	/// </summary>
	private string failures = string.Empty;
	private Transform fleetLinePrefab;
	/// <summary>
	/// Non-null department fleets in department order; entry i is shown by the line whose Index is
	/// i, and each entry carries this panel's PropertiesRefreshed and LockChanged handlers.
	/// </summary>
	private List<Fleet> fleets;
	private Empire empire;
	private DepartmentOfDefense departmentOfDefense;
	/// <summary>
	/// When true, lines show a selection button instead of the selection toggle.
	/// </summary>
	private bool simpleSelectMode;
	private ShipListPanel shipListPanel;
	/// <summary>
	/// Direction flag read by Compare; it is true by default and after switching to a new header.
	/// </summary>
	private bool descendingSorting = true;
	/// <summary>
	/// Header whose keys RefreshSort reapplies; Bind resets it to the name header.
	/// </summary>
	private GameObject lastSortingHeader;
	/// <summary>The increment to apply on a sorting device to avoid having two fleets with the same sorting device (useful for power or command sorting).</summary>
	private float sortDelta = 0.001f;
	#endregion

	/// <summary>
	/// Must run before Bind, because it creates the fleets list and makes this panel the table's
	/// comparer. Each action button calls back into this GameObject by the method name given as a
	/// string.
	/// </summary>
	public void Init(Transform fleetLinePrefab, bool simpleSelectionMode, ShipListPanel shipList, AGEcontrolButton retrofitButton, AGEcontrolButton mergeButton, AGEcontrolButton disbandButton, AGEcontrolButton renameButton)
	{
		this.simpleSelectMode = simpleSelectionMode;
		this.shipListPanel = shipList;
		this.fleetLinePrefab = fleetLinePrefab;
		this.fleetFormTable = this.FleetTable.GetComponent<AGEformTable>();
		this.fleetFormTable.ChildrenComparer = this;
		this.retrofitButton = retrofitButton;
		this.retrofitButton.OnActivateObject = base.gameObject;
		this.retrofitButton.OnActivateMethod = "RetrofitButton_Activate";
		this.mergeButton = mergeButton;
		this.mergeButton.OnActivateObject = base.gameObject;
		this.mergeButton.OnActivateMethod = "MergeButton_Activate";
		this.disbandButton = disbandButton;
		this.disbandButton.OnActivateObject = base.gameObject;
		this.disbandButton.OnActivateMethod = "DisbandButton_Activate";
		this.renameButton = renameButton;
		this.renameButton.OnActivateObject = base.gameObject;
		this.renameButton.OnActivateMethod = "RenameButton_Activate";
		this.fleets = new List<Fleet>();
	}

	public override void UnloadGame()
	{
		// Unbinds before destroying the lines, so no fleet keeps a handler pointing at this panel.
		this.Unbind();
		this.FleetTable.DestroyAllChildren();
		base.UnloadGame();
	}

	#region Binding
	/// <summary>
	/// Clears the static fleet selection, subscribes to selection and hero changes, and marks the
	/// panel dirty so the next FixedUpdate builds the lines. Per-fleet handlers are attached later,
	/// in Refresh. Sorting restarts on the name header in the default direction.
	/// </summary>
	public void Bind(Empire empire)
	{
		Diagnostics.Assert(empire != null, "[FleetListPanel] Bind : Invalid null empire.");
		Fleet.UnselectAll();
		this.empire = empire;
		this.departmentOfDefense = this.empire.DepartmentOfDefense;
		Fleet.SelectedFleetsCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(this.Fleet_SelectedFleetsCollectionChanged);
		this.empire.DepartmentOfEducation.MyHeroesCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
		this.FleetScrollview.ResetUp();
		this.Dirty = true;
		lastSortingHeader = this.NameHeader.gameObject;
		descendingSorting = true;
	}

	/// <summary>
	/// Detaches the handlers that Bind and Refresh attached and empties the fleet list. Removing a
	/// handler that was never added does nothing in C#, so this can also run when nothing is bound.
	/// </summary>
	public void Unbind()
	{
		if (this.empire != null)
		{
			this.empire.DepartmentOfEducation.MyHeroesCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
			this.empire = null;
			this.departmentOfDefense = null;
		}
		if (this.fleets != null && this.fleets.Count > 0)
		{
			for (int i = 0; i < this.fleets.Count; i++)
			{
				this.fleets[i].PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(this.FleetListPanel_PropertiesRefreshed);
				this.fleets[i].LockChanged -= new Fleet.LockChangedEventHandler(this.Fleet_LockChangedEventHandler);
			}
			this.fleets.Clear();
		}
		Fleet.SelectedFleetsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(this.Fleet_SelectedFleetsCollectionChanged);
	}

	/// <summary>
	/// Reads each visible line's own fleet. Only fleets in the same orbit as the dragged fleet,
	/// other than the dragged fleet itself, stay clickable. All other lines are dimmed to half
	/// alpha.
	/// </summary>
	public void StartDrag(Fleet selection)
	{
		List<AGEcontrol> lineControls = this.FleetTable.GetChildrenControls();
		for (int i = 0; i < lineControls.Count; i++)
		{
			if (!lineControls[i].Visible)
			{
				continue;
			}
			FleetLine fleetLine = lineControls[i].GetComponent<FleetLine>();
			fleetLine.SelectionToggle.Visible = false;
			fleetLine.SelectionButton.Visible = true;
			// If the dragged fleet has no orbit, no line matches, so every visible line is
			// disabled and dimmed.
			if (selection.Orbit != null && fleetLine.Fleet.Orbit == selection.Orbit && fleetLine.Fleet != selection)
			{
				fleetLine.SelectionButton.Enable = true;
			}
			else
			{
				fleetLine.SelectionButton.Enable = false;
				fleetLine.AGEcontrol.LocalAlpha = 0.5f;
			}
		}
	}

	public void StopDrag()
	{
		// Restores all lines, hidden ones included, to toggle mode at full alpha, which undoes
		// StartDrag.
		for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
		{
			FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
			fleetLine.SelectionToggle.Visible = true;
			fleetLine.SelectionButton.Visible = false;
			fleetLine.AGEcontrol.LocalAlpha = 1f;
		}
	}
	#endregion

	#region Sorting
	/// <summary>
	/// Invisible lines or lines without a FleetLine sort first; two such lines compare as equal.
	/// </summary>
	public int Compare(AGEcontrol x, AGEcontrol y)
	{
		FleetLine leftLine = x.GetComponent<FleetLine>();
		FleetLine rightLine = y.GetComponent<FleetLine>();

		if (null == leftLine || !x.Visible)
		{
			return (null == rightLine || !y.Visible) ? 0 : -1;
		}

		if (null == rightLine || !y.Visible)
		{
			return 1;
		}

		// String keys keep their natural order and every other key type is negated. So with
		// descendingSorting true, names run A to Z while numbers run high to low: keys 5 and 3
		// give -1 * 1 = -1, which puts 5 first. Turning descendingSorting off flips both.
		int leftRightCoef = 1;
		if (!(leftLine.Comparable is string))
		{
			leftRightCoef = -1;
		}

		if (this.descendingSorting)
		{
			return leftRightCoef * leftLine.Comparable.CompareTo(rightLine.Comparable);
		}
		else
		{
			return leftRightCoef * -1 * leftLine.Comparable.CompareTo(rightLine.Comparable);
		}
	}

	public void RefreshSort()
	{
		// Rebuilds the keys for the last chosen header from the current line contents, then sorts.
		SortTableBy(this.lastSortingHeader);
	}
	#endregion

	#region Triggers
	protected virtual void FixedUpdate()
	{
		// Merges any number of change events into at most one Refresh per fixed step, and waits
		// until an empire is bound.
		if (this.Dirty && this.empire != null)
		{
			this.Refresh();
		}
	}

	private void Fleet_SelectedFleetsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		this.Dirty = true;
	}

	private void FleetListPanel_PropertiesRefreshed(object sender)
	{
		// A change to a fleet's properties scrolls the list back to the top as well as scheduling
		// a refresh.
		this.FleetScrollview.ResetUp();
		this.Dirty = true;
	}

	private void DepartmentOfEducation_HeroesCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
		this.Dirty = true;
	}

	private void Refresh()
	{
		// Cleared first, so a change raised while refreshing schedules another pass instead of
		// being lost.
		this.Dirty = false;

		// Sorts the children with AGEcontrol.NameComparer before the lines are reassigned. Line
		// names are zero padded, e.g. Fleet002 and Fleet010, so comparing them as strings matches
		// creation order.
		this.fleetFormTable.ChildrenComparer = AGEcontrol.NameComparer;
		this.fleetFormTable.Sort();
		// Handlers are removed before the list is rebuilt and added again afterwards, so no fleet
		// ends up holding a second copy of the same handler.
		for (int i = 0; i < this.fleets.Count; i++)
		{
			this.fleets[i].PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(this.FleetListPanel_PropertiesRefreshed);
			this.fleets[i].LockChanged -= new Fleet.LockChangedEventHandler(this.Fleet_LockChangedEventHandler);
		}

		this.fleets.Clear();
		for (int i = 0; i < this.departmentOfDefense.Fleets.Count; i++)
		{
			if (this.departmentOfDefense.Fleets[i] != null)
			{
				this.fleets.Add(this.departmentOfDefense.Fleets[i]);
			}
		}

		for (int i = 0; i < this.fleets.Count; i++)
		{
			this.fleets[i].PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(this.FleetListPanel_PropertiesRefreshed);
			this.fleets[i].LockChanged += new Fleet.LockChangedEventHandler(this.Fleet_LockChangedEventHandler);
		}

		// Creates lines only for the shortfall: with 3 existing lines and 5 fleets, Fleet003 and
		// Fleet004 are added. Lines are never destroyed here; surplus lines are hidden below.
		for (int i = this.FleetTable.GetChildrenControls().Count; i < this.fleets.Count; i++)
		{
			Transform fleetLine = UnityEngine.Object.Instantiate(this.fleetLinePrefab) as Transform;
			fleetLine.parent = this.FleetTable.transform;
			fleetLine.name = "Fleet" + i.ToString("D3");
			fleetLine.GetComponent<AGEcontrol>().Init();
			fleetLine.GetComponent<FleetLine>().Init();
		}

		int visibleLineCount = 0;
		List<AGEcontrol> childrenFleetLines = this.FleetTable.GetChildrenControls();
		// Every entry is non-null after the filtering above, so visibleLineCount advances with i
		// and line i shows fleet i.
		for (int i = 0; i < this.fleets.Count; i++)
		{
			if (this.fleets[i] != null)
			{
				FleetLine line = childrenFleetLines[visibleLineCount].GetComponent<FleetLine>();
				line.AGEcontrol.Visible = true;
				line.AGEcontrol.Position.width = this.FleetTable.GetPrivatePosition().width;
				line.SetContent(this.fleets[i]);
				// Index is the tie-breaker used by the sort keys in SortTableBy.
				line.Index = i;
				if (this.simpleSelectMode)
				{
					line.SelectionButton.Visible = true;
					line.SelectionToggle.Visible = false;
				}
				else
				{
					line.SelectionButton.Visible = false;
					line.SelectionToggle.Visible = true;
					line.SelectionToggle.OnSwitchObject = base.gameObject;
					line.SelectionToggle.OnSwitchMethod = "OnLineToggleCB";
					// Switch and double-click data carry the fleet index as text, while the
					// callbacks find their line by matching the toggle instead.
					line.SelectionToggle.OnSwitchData = i.ToString();
					line.SelectionToggle.State = Fleet.IsFleetSelected(line.Fleet);
					line.SelectionToggle.OnDoubleClickObject = base.gameObject;
					line.SelectionToggle.OnDoubleClickMethod = "OnLineDoucleClickCB";
					line.SelectionToggle.OnDoubleClickData = i.ToString();
				}
				// Locked fleets get an unchecked, disabled, half-transparent toggle.
				// Fleet_LockChangedEventHandler applies the same state when the lock changes
				// between refreshes.
				if (this.fleets[i].Locked)
				{
					line.SelectionToggle.State = false;
					line.SelectionToggle.Enable = false;
					line.SelectionToggle.LocalAlpha = 0.5f;
				}
				else
				{
					line.SelectionToggle.Enable = true;
					line.SelectionToggle.LocalAlpha = 1f;
				}
				visibleLineCount++;
			}
		}

		for (int i = visibleLineCount; i < childrenFleetLines.Count; i++)
		{
			childrenFleetLines[i].Visible = false;
		}

		// Button states depend on the current static selection, which is why a selection change
		// marks the panel dirty.
		this.mergeButton.Enable = this.IsMergeEnabled();
		this.renameButton.Enable = this.IsRenameEnabled();
		this.retrofitButton.Enable = this.IsRetrofitEnabled();
		this.disbandButton.Enable = this.IsDisbandEnabled();

		if (this.shipListPanel != null)
		{
			// The ship list appears only when exactly one fleet is selected. Formation editing is
			// allowed only when that fleet is unlocked, in orbit, and its orbit has no encounter
			// bit set for this empire.
			if (Fleet.SelectedFleets.Length == 1)
			{
				bool canFormation = true;
				if (Fleet.SelectedFleets[0].Locked)
				{
					canFormation = false;
				}
				else if (Fleet.SelectedFleets[0].Orbit == null)
				{
					canFormation = false;
				}
				else if (Fleet.SelectedFleets[0].Orbit != null && Fleet.SelectedFleets[0].Orbit.EncounterBits.AnyOn(this.empire.Bit))
				{
					canFormation = false;
				}
				this.shipListPanel.Bind(Fleet.SelectedFleets[0], canFormation);
				this.shipListPanel.Show();
			}
			else
			{
				this.shipListPanel.Hide();
			}
		}

		// Runs after IsRetrofitEnabled, so this tooltip replaces whatever tooltip that method
		// chose.
		if (this.empire != null && this.empire.SimulationObject.Tags.Contains("AffinityHarmony"))
		{
			this.retrofitButton.Tooltip = "General:RetrofitInvalidHarmony";
		}
		// Puts this panel back as the comparer before re-sorting by the last header.
		this.fleetFormTable.ChildrenComparer = this;
		this.RefreshSort();
	}

	private void ChangeSortMethod(GameObject sender)
	{
		// Clicking the active header flips the direction; clicking another header switches to it
		// in the default direction.
		if (this.lastSortingHeader == sender)
		{
			descendingSorting = !descendingSorting;
		}
		else
		{
			descendingSorting = true;
			lastSortingHeader = sender;
		}
		SortTableBy(sender);
	}

	private void SortTableBy(GameObject sender)
	{
		// Numeric keys add sortDelta times the line index as a tie-breaker: two fleets with
		// command 4 at indices 2 and 5 get 4.002 and 4.005. A sender that matches no header leaves
		// the keys unchanged, but the table is still re-sorted.
		if (sender == this.NameHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					fleetLine.Comparable = fleetLine.TitleLabel.Text;
				}
			}
		}
		else if (sender == this.CommandHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					fleetLine.Comparable = fleetLine.Fleet.GetPropertyValue(SimulationObjectProperties.CommandPoint) + (sortDelta * fleetLine.Index);
				}
			}
		}
		else if (sender == this.PowerHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					// Power is truncated to int before the tie-breaker is added: 120.7 at index 3
					// becomes 120.003.
					fleetLine.Comparable = (int)fleetLine.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower) + (sortDelta * fleetLine.Index);
				}
			}
		}
		else if (sender == this.InvasionPowerHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					fleetLine.Comparable = (int)fleetLine.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion) + (sortDelta * fleetLine.Index);
				}
			}
		}
		else if (sender == this.HealthHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					// The health key is the HP label anchor's PercentTop, not a fleet property.
					fleetLine.Comparable = fleetLine.HPPointsLabel.GetComponent<AGEformAnchor>().PercentTop + (sortDelta * fleetLine.Index);
				}
			}
		}
		else if (sender == this.HeroHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					// A fleet without a hero gets "ZZ" plus its index; a fleet with a hero uses
					// the last name followed by the first name. Both keys are strings, so Compare
					// keeps them in string order.
					if (fleetLine.Fleet.Hero == null)
					{
						fleetLine.Comparable = "ZZ" + fleetLine.Index;
					}
					else
					{
						fleetLine.Comparable = fleetLine.Fleet.Hero.LastName + fleetLine.Fleet.Hero.FirstName;
					}
				}
			}
		}
		else if (sender == this.MoveHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					// Label text and index are joined as text, so text "4" at index 2 gives "42",
					// and Compare orders these keys as strings.
					fleetLine.Comparable = fleetLine.MovePointsLabel.Text + fleetLine.Index;
				}
			}
		}
		else if (sender == this.MissionHeader.gameObject)
		{
			for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
			{
				if (this.FleetTable.GetChildrenControls()[i].Visible)
				{
					FleetLine fleetLine = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
					fleetLine.Comparable = fleetLine.MissionValueLabel.Text + fleetLine.Index;
				}
			}
		}

		this.fleetFormTable.Sort();
	}

	private void OnLineToggleCB(GameObject button)
	{
		// Finds the line whose toggle sent the event. With Ctrl held, that fleet's selection
		// flips; otherwise it becomes the only selected fleet. Refresh reapplies the toggle states
		// on the next pass.
		FleetLine line = null;
		for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
		{
			line = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
			if (line.SelectionToggle == button.GetComponent<AGEcontrolToggle>())
			{
				break;
			}
		}

		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
		{
			if (Fleet.IsFleetSelected(line.Fleet))
			{
				Fleet.UnselectFleet(line.Fleet);
			}
			else
			{
				Fleet.SelectFleet(line.Fleet);
			}
		}
		else
		{
			Fleet.UnselectAll();
			Fleet.SelectFleet(line.Fleet);
		}
	}

	private void OnLineDoucleClickCB(GameObject button)
	{
		// Moves the galaxy camera to the fleet's galaxy object at zoom key 0 and posts a return to
		// the GalaxyView. Nothing happens if the galaxy fleet manager does not track that fleet
		// under its empire.
		FleetLine line = null;
		for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
		{
			line = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
			if (line.SelectionToggle == button.GetComponent<AGEcontrolToggle>())
			{
				Diagnostics.Log("Focusing view on fleet " + line.Fleet.Name);
				if (GalaxyFleetManager.Instance != null && GalaxyFleetManager.Instance.GalaxyFleets.ContainsKey(line.Fleet.Empire) && GalaxyFleetManager.Instance.GalaxyFleets[line.Fleet.Empire].ContainsKey(line.Fleet))
				{
					GalaxyView.Instance.GalaxyViewController.WantedPosition = GalaxyFleetManager.Instance.GalaxyFleets[line.Fleet.Empire][line.Fleet].transform.position;
					GalaxyView.Instance.GalaxyViewController.CurrentZoomKey = 0;
					IViewService viewService = _Services.GetService<IViewService>();
					if (viewService != null)
					{
						viewService.PostViewChangeBack("GalaxyView");
					}
				}
				break;
			}
		}
	}

	private void DisbandButton_Activate()
	{
		// If any selected fleet has no orbit, the scrap confirmation text is shown instead. Either
		// way, confirming calls DoDisband by name on this GameObject.
		bool isInFleet = false;
		foreach (var fleet in Fleet.SelectedFleets)
		{
			if (fleet.Orbit == null)
			{
				isInFleet = true;
				break;
			}
		}
		if (isInFleet)
		{
			RequesterPanel.Instance.RequestOKCancel("%DisbandFleetAndScrapConfirmation", base.gameObject, "DoDisband");
		}
		else
		{
			RequesterPanel.Instance.RequestOKCancel("%DisbandFleetConfirmation", base.gameObject, "DoDisband");
		}
	}

	private void DoDisband()
	{
		// The selection is read before UnselectAll, and each fleet in that array is then ordered
		// to disband.
		Fleet[] fleetsToDisband = Fleet.SelectedFleets;
		Fleet.UnselectAll();
		for (int i = 0; i < fleetsToDisband.Length; i++)
		{
			this.departmentOfDefense.OrderDisbandFleet(fleetsToDisband[i]);
		}
	}

	private void RenameButton_Activate()
	{
		// Only the first non-null selected fleet gets a rename request.
		Fleet[] fleetsToRename = Fleet.SelectedFleets;
		for (int i = 0; i < fleetsToRename.Length; i++)
		{
			if (fleetsToRename[i] != null)
			{
				RenamePanel.Instance.RequestRenameFleet(fleetsToRename[i]);
				break;
			}
		}
	}

	private void MergeButton_Activate()
	{
		// The first selected fleet is the destination and every later one is a source; afterwards
		// only the destination stays selected. With fewer than two selected fleets, nothing
		// happens.
		Fleet[] fleetsToMerge = Fleet.SelectedFleets;
		if (fleetsToMerge.Length <= 1)
		{
			return;
		}
		Fleet mergeDestination = fleetsToMerge[0];
		List<Fleet> mergeSource = new List<Fleet>();
		for (int index = 1; index < fleetsToMerge.Length; index++)
		{
			mergeSource.Add(fleetsToMerge[index]);
		}
		this.departmentOfDefense.OrderMergeFleets(mergeDestination, mergeSource.ToArray());
		Fleet.UnselectAll();
		Fleet.SelectFleet(mergeDestination);
	}

	private void RetrofitButton_Activate()
	{
		Fleet[] fleetsToRetrofit = Fleet.SelectedFleets;
		for (int i = 0; i < fleetsToRetrofit.Length; i++)
		{
			if (fleetsToRetrofit[i] != null)
			{
				this.departmentOfDefense.OrderRetrofitFleet(fleetsToRetrofit[i]);
			}
		}
	}

	private bool IsMergeEnabled()
	{
		// Every selected fleet must be in orbit with no encounter bit for this empire, and all
		// must share the first fleet's orbit. The running command total must also stay within the
		// empire maximum: with a maximum of 10 and fleets of 4, 3 and 5, the total reaches 12 at
		// the third fleet and the result is false. A single valid selected fleet yields true.
		Fleet[] selectedFleets = Fleet.SelectedFleets;

		if (selectedFleets.Length == 0)
		{
			return false;
		}
		for (int i = 0; i < Fleet.SelectedFleets.Length; i++)
		{
			if (Fleet.SelectedFleets[i] != null)
			{
				if (Fleet.SelectedFleets[i].Orbit == null)
				{
					return false;
				}
				if (Fleet.SelectedFleets[i].Orbit.EncounterBits.AnyOn(this.empire.Bit))
				{
					return false;
				}
			}
		}

		//The first fleet is the one we will add the other fleet command to
		for (int i = 1; i < selectedFleets.Length; i++)
		{
			if (selectedFleets[i].Orbit != selectedFleets[0].Orbit)
			{
				return false;
			}
		}

		Fleet firstFleet = selectedFleets[0];
		float maxCommandPoint = firstFleet.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
		float requiredCommandPoint = firstFleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
		for (int i = 1; i < selectedFleets.Length; i++)
		{
			Fleet fleetToMerge = selectedFleets[i];
			requiredCommandPoint += fleetToMerge.GetPropertyValue(SimulationObjectProperties.CommandPoint);
			if (requiredCommandPoint > maxCommandPoint)
			{
				return false;
			}
		}
		return true;
	}

	private bool IsRenameEnabled()
	{
		Fleet[] selectedFleets = Fleet.SelectedFleets;
		if (selectedFleets.Length >= 1)
		{
			int fleetCount = 0;
			for (int i = 0; i < selectedFleets.Length; i++)
			{
				if (selectedFleets[i] != null)
				{
					fleetCount++;
				}
			}
			if (fleetCount == 1)
			{
				return true;
			}
		}
		return false;
	}

	private bool IsRetrofitEnabled()
	{
		// Resets the button text to the localized title on each call, so the cost line is never
		// appended twice. The loop stops at the first fleet that cannot retrofit and picks a
		// tooltip from its failure code; a code matching no branch leaves the previous tooltip.
		// Otherwise costs are summed and checked against the treasury: 120.4 plus 80.9 gives
		// 201.3, shown as 201, and a balance of 200 means insufficient funds. An empty selection
		// returns false with the valid tooltip.
		bool result = true;
		float fleetCost = 0f;
		float totalCost = 0f;
		AGEcontrol.Localiser.LocalizeString("%RetrofitTitle", out this.retrofitButton.Text);
		if (Fleet.SelectedFleets.Length > 0)
		{
			for (int index = 0; index < Fleet.SelectedFleets.Length; index++)
			{
				if (!Fleet.SelectedFleets[index].CanRetrofit(out fleetCost, out failures))
				{
					result = false;
					if (failures == "AffinityHarmony")
					{
						this.retrofitButton.Tooltip = "General:RetrofitInvalidHarmony";
					}
					else if (failures == "InvalidStarSystem")
					{
						this.retrofitButton.Tooltip = "General:RetrofitInvalidStarSystem";
					}
					else if (failures == "MissingDesignReference")
					{
						this.retrofitButton.Tooltip = "General:RetrofitMissingDesignReference";
					}
					else if (failures.Contains("Resource"))
					{
						this.retrofitButton.Tooltip = "General:RetrofitMissingResources";
					}
					break;
				}
				else
				{
					totalCost += fleetCost;
				}
			}
			if (result)
			{
				this.retrofitButton.Text = this.retrofitButton.Text + "\n" + Mathf.FloorToInt(totalCost).ToString() + " " + AGEmanager.Instance.FetchSymbol("Money");
				if (totalCost <= this.empire.DepartmentOfTheTreasury.BankAccount)
				{
					this.retrofitButton.Tooltip = "General:RetrofitValid";
				}
				else
				{
					result = false;
					this.retrofitButton.Tooltip = "General:RetrofitInsufficientFunds";
				}
			}
		}
		else
		{
			result = false;
			this.retrofitButton.Tooltip = "General:RetrofitValid";
		}
		return result;
	}

	private bool IsDisbandEnabled()
	{
		// Applies the same orbit and encounter checks as merge, but requires no shared orbit and
		// no command limit.
		Fleet[] selectedFleets = Fleet.SelectedFleets;

		if (selectedFleets.Length == 0)
		{
			return false;
		}
		for (int i = 0; i < Fleet.SelectedFleets.Length; i++)
		{
			if (Fleet.SelectedFleets[i] != null)
			{
				if (Fleet.SelectedFleets[i].Orbit == null)
				{
					return false;
				}
				if (Fleet.SelectedFleets[i].Orbit.EncounterBits.AnyOn(this.empire.Bit))
				{
					return false;
				}
			}
		}
		return true;
	}

	private void Fleet_LockChangedEventHandler(object sender, bool lockValue)
	{
		// Updates only the matching line, without a full Refresh. Locking also removes the fleet
		// from the selection; unlocking re-enables the toggle but leaves it unchecked.
		Fleet fleet = sender as Fleet;
		if (fleet == null)
		{
			return;
		}

		for (int i = 0; i < this.FleetTable.GetChildrenControls().Count; i++)
		{
			FleetLine line = this.FleetTable.GetChildrenControls()[i].GetComponent<FleetLine>();
			if (line.Fleet == fleet)
			{
				if (lockValue)
				{
					line.SelectionToggle.State = false;
					line.SelectionToggle.Enable = false;
					line.SelectionToggle.LocalAlpha = 0.5f;
					Fleet.UnselectFleet(fleet);
				}
				else
				{
					line.SelectionToggle.Enable = true;
					line.SelectionToggle.LocalAlpha = 1f;
				}
			}
		}
	}
	#endregion
}
