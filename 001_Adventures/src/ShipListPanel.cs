/*
 * Shows the ships of one fleet or one star-system hangar as a table of toggle rows, keeps a
 * multi-selection of them, and issues create-fleet, retrofit and scrap orders through the owning
 * empire. Init must run first to find the table and buttons by child name and to wire their
 * callbacks by method name. Bind then attaches to a fleet or hangar, subscribes to change events
 * and builds the rows. Those events only set a dirty flag, and FixedUpdate rebuilds on its next
 * tick. The selection holds indices that are at once positions in the ship list, row positions and
 * the toggles' OnSwitchData strings, so they hold only until the next Refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ShipListPanel : _Panel, IComparer<AGEcontrol>
{
	/// <summary>
	/// After Refresh, entry i matches table row i and buttons[i].
	/// </summary>
	List<Ship> ships = new List<Ship>();

	public AGEcontrol TooltipAnchor;
	public AGEtooltipAnchorMode TooltipAnchorMode;

	public delegate int CompareLine(Ship l, Ship r);

	/// <summary>
	/// Raised at the end of each Refresh that found a fleet or hangar to read.
	/// </summary>
	public event EventHandler Refreshed;

	private Transform shipItemPrefab;
	private AGEcontrol shipTable;
	private AGEcontrolButton retrofitButton;
	private AGEcontrolButton selectAllButton;
	private AGEcontrolButton createFleetButton;
	private AGEcontrolButton scrapButton;

    public AGEcontrol TitleControl;

	private Empire owner;
	private Fleet fleet;
	private StarSystem starSystem;
	private string containerName;
	/// <summary>
	/// Set by the change handlers and consumed by FixedUpdate, which calls Refresh.
	/// </summary>
	private bool dirty;
	/// <summary>
	/// Indices into ships, kept in the order they were added rather than in table order.
	/// </summary>
	private List<int> selectedShips = new List<int>();
	/// <summary>
	/// One toggle per filled row, indexed like ships. SelectAllButton_Activate, ShipItem_Toggle and
	/// the lock handler index it directly by ship index.
	/// </summary>
	private List<AGEcontrolToggle> buttons = new List<AGEcontrolToggle>();
	/// <summary>
	/// Last reason string written by Ship.CanRetrofit, which IsRetrofitEnabled matches to pick a
	/// tooltip.
	/// </summary>
	private string failures = string.Empty;
	private bool canModifyFleet;
	/// <summary>
	/// Receives OnShipSelectionChangeCB through SendMessage after each toggle click.
	/// </summary>
	private GameObject selectionChangeClient;
	//--------------------------------------------------------------------------------------------
	// sorting section

	private UnityEngine.Object lastSortingHeader;
	/// <summary>
	/// When true, Compare keeps the natural CompareTo order; when false, it reverses it.
	/// </summary>
	private bool descendingSorting = true;
	private AGEformTable shipFormTable;
	//--------------------------------------------------------------------------------------------
	//--------------------------------------------------------------------------------------------
	public int ShipsCount
	{
		get
		{
			if (this.ships != null)
			{
				return this.ships.Count;
			}
			else
			{
				return 0;
			}
		}
	}

	/// <summary>
	/// Returns a copy, so callers cannot change the selection through it.
	/// </summary>
	public int[] Selection
	{
		get { return this.selectedShips.ToArray(); }
	}

	/// <summary>
	/// Ships come back in selection order. For example, selecting row 4 and then row 1 with Shift
	/// yields ship 4 before ship 1.
	/// </summary>
	public Ship[] GetSelectedShips()
	{
		List<Ship> l = new List<Ship>();

		for (int i = 0; i < selectedShips.Count; i++)
		{
			l.Add(this.ships[this.selectedShips[i]]);
		}

		return l.ToArray();
	}

	public bool IsOneShipSelected(out Ship ship)
	{
		ship = null;
		if (this.selectedShips.Count == 1)
		{
			ship = this.ships[this.selectedShips[0]];
			return true;
		}
		return false;
	}

	public AGEcontrol GetShipTable()
	{
		return this.shipTable;
	}
	//--------------------------------------------------------------------------------------------
	public void Init(Transform shipItemModel, AGEcontrol titleControl, GameObject selectionChangeClient)
	{
		this.shipItemPrefab = shipItemModel;
		this.selectionChangeClient = selectionChangeClient;

		if (titleControl != null)
		{
			this.TitleControl = titleControl;
		}

		AGEcontrol[] childrens = this.GetComponentsInChildren<AGEcontrol>();
		for (int i = 0; i < childrens.Length; i++)
		{
			if (childrens[i].name.EndsWith("Table"))
			{
				this.shipTable = childrens[i].GetComponent<AGEcontrol>();
			}
			else if (childrens[i].name.Contains("Retrofit"))
			{
				this.retrofitButton = childrens[i].GetComponent<AGEcontrolButton>();
				this.retrofitButton.OnActivateObject = this.gameObject;
				this.retrofitButton.OnActivateMethod = "Retrofit_Activate";
			}
			else if (childrens[i].name.Contains("SelectAll"))
			{
				this.selectAllButton = childrens[i].GetComponent<AGEcontrolButton>();
				this.selectAllButton.OnActivateObject = this.gameObject;
				this.selectAllButton.OnActivateMethod = "SelectAllButton_Activate";
			}
			else if (childrens[i].name.Contains("CreateFleet"))
			{
				this.createFleetButton = childrens[i].GetComponent<AGEcontrolButton>();
				this.createFleetButton.OnActivateObject = this.gameObject;
				this.createFleetButton.OnActivateMethod = "CreateFleetButton_Activate";
			}
			else if (childrens[i].name.Contains("Scrap"))
			{
				this.scrapButton = childrens[i].GetComponent<AGEcontrolButton>();
				this.scrapButton.OnActivateObject = this.gameObject;
				this.scrapButton.OnActivateMethod = "ScrapButton_Activate";
			}
			else if(childrens[i].name.Contains("SortByName"))
			{
				AGEcontrolButton sortByName = childrens[i].GetComponent<AGEcontrolButton>();
				sortByName.OnActivateObject = this.gameObject;
				sortByName.OnActivateMethod = "OnSortByNameCB";
			}
			else if(childrens[i].name.Contains("SortByClass"))
			{
				AGEcontrolButton sortByClass = childrens[i].GetComponent<AGEcontrolButton>();
				sortByClass.OnActivateObject = this.gameObject;
				sortByClass.OnActivateMethod = "OnSortByClassCB";
			}
			else if(childrens[i].name.Contains("SortByHealth"))
			{
				AGEcontrolButton sortByHealth = childrens[i].GetComponent<AGEcontrolButton>();
				sortByHealth.OnActivateObject = this.gameObject;
				sortByHealth.OnActivateMethod = "OnSortByHealthCB";
			}
		}

		this.shipFormTable = this.shipTable.GetComponent<AGEformTable>();
		// The panel is its own comparer, so shipFormTable.Sort calls Compare below.
		this.shipFormTable.ChildrenComparer = this;
		
	}

	/// <summary>
	/// Unbind runs first so event subscriptions are removed before the rows are destroyed.
	/// </summary>
	public override void UnloadGame()
	{
		this.Unbind();
		this.shipTable.DestroyAllChildren();
		base.UnloadGame();
	}

	/// <summary>
	/// The selection is cleared before Refresh so indices from a previous binding cannot survive.
	/// SelectAllButton_Activate then selects every ship that is not stuck or locked.
	/// </summary>
	public void Bind(Fleet fleet, bool canModifyFleet)
	{
		this.canModifyFleet = canModifyFleet;
		this.owner = fleet.Empire;
		this.fleet = fleet;
		this.starSystem = null;
		AGEcontrol.Localiser.LocalizeString("%FleetContainerFormat", out this.containerName);
		// The localized format's "$Fleet" placeholder is replaced by the fleet's name to form
		// containerName, which Refresh later puts into the title.
		this.containerName = this.containerName.Replace("$Fleet", (string)fleet.Name);

		this.owner.DepartmentOfDefense.FleetsCollectionChanged += this.ShipCollectionChanged;
		this.selectedShips.Clear();
		this.Refresh();
		this.SelectAllButton_Activate();
	}

	/// <summary>
	/// With an unowned system, owner is null, so nothing is subscribed and Refresh returns before
	/// filling rows.
	/// </summary>
	public void Bind(StarSystem starSystem, bool canModifyFleet)
	{
		this.canModifyFleet = canModifyFleet;
		this.owner = starSystem.Empire;
		this.fleet = null;
		this.starSystem = starSystem;
		AGEcontrol.Localiser.LocalizeString("%HangarContainerFormat", out this.containerName);

		if (this.owner != null)
		{
			this.owner.DepartmentOfDefense.HangarCollectionChanged += this.ShipCollectionChanged;
			ConstructionQueue cq = this.owner.DepartmentOfIndustry.GetConstructionQueueByStarSystem(starSystem);
			if (cq != null)
			{
				cq.CollectionChanged += this.ConstructionQueue_CollectionChanged;
			}
		}
		this.selectedShips.Clear();
		this.Refresh();
		this.SelectAllButton_Activate();
	}

	/// <summary>
	/// Which events are removed depends on whether a fleet or a star system is bound, mirroring the
	/// two Bind overloads.
	/// </summary>
	public void Unbind()
	{
		this.buttons.Clear();
		this.ClearShipList();
		this.selectedShips.Clear();
		if (this.owner != null)
		{
			if (this.fleet != null)
			{
				this.owner.DepartmentOfDefense.FleetsCollectionChanged -= this.ShipCollectionChanged;
			}
			else if (this.starSystem != null)
			{
				this.owner.DepartmentOfDefense.HangarCollectionChanged -= this.ShipCollectionChanged;
				ConstructionQueue cq = this.owner.DepartmentOfIndustry.GetConstructionQueueByStarSystem(this.starSystem);
				if (cq != null)
				{
					cq.CollectionChanged -= this.ConstructionQueue_CollectionChanged;
				}
			}
		}
		this.owner = null;
		this.fleet = null;
		this.starSystem = null;
	}
	/// <summary>
	/// Rows without a ShipItem, or hidden rows, compare as smaller than visible ones, so they sort
	/// first and two of them compare equal. Visible rows compare by their Comparable value, which
	/// the sort callbacks below fill in.
	/// </summary>
	public int Compare(AGEcontrol x, AGEcontrol y)
	{
		ShipItem l = x.GetComponent<ShipItem>();
		ShipItem r = y.GetComponent<ShipItem>();

		if(null == l || false == x.Visible)
		{
			return (null == r || false == y.Visible) ? 0 : -1;
		}
		if(null == r || false == y.Visible)
		{
			return 1;
		}

		if(this.descendingSorting)
		{
			return l.Comparable.CompareTo(r.Comparable);
		}
		return -1 * l.Comparable.CompareTo(r.Comparable);
	}
	//--------------------------------------------------------------------------------------------
	//--------------------------------------------------------------------------------------------
	protected virtual void FixedUpdate()
	{
		if (this.dirty == true)
		{
			this.Refresh();
		}
	}
	//--------------------------------------------------------------------------------------------
	private void Refresh()
	{
		Diagnostics.Assert(null != this.shipTable);
		// Cleared first, so a change event raised during the rebuild schedules another one.
		this.dirty = false;
		// Also drops the LockChanged subscriptions, so ships kept across rebuilds are never
		// subscribed twice.
		this.ClearShipList();
		if (this.fleet != null)
		{
			// Retrieve ships
			if (this.fleet.Ships != null)
			{
				for (int i = 0; i < this.fleet.Ships.Length; i++)
				{
					if (this.fleet.Ships[i] != null)
					{
						this.ships.Add(this.fleet.Ships[i]);
						this.fleet.Ships[i].LockChanged += Ship_LockChangedEventHandler;
					}
				}
			}
		}
		else if (this.starSystem != null && this.owner != null)
		{
			// Retrieve ships
			Ship[] hangarShips = this.owner.DepartmentOfDefense.GetHangarByStarSystem(this.starSystem.Index);
			if (hangarShips != null)
			{
				for (int i = 0; i < hangarShips.Length; i++)
				{
					if (hangarShips[i] != null)
					{
						this.ships.Add(hangarShips[i]);
						hangarShips[i].LockChanged += Ship_LockChangedEventHandler;
					}
				}
			}
		}
		else
		{
			// With no source bound, the rows keep their old content and Refreshed is not raised.
			return;
		}

		// UPdate counter
		if (this.ships != null)
		{
			if (this.TitleControl != null)
			{
				if (this.ships.Count > 1)
				{
					AGEcontrol.Localiser.LocalizeString("%FleetCompositionPluralFormat", out this.TitleControl.Text);
				}
				else
				{
					AGEcontrol.Localiser.LocalizeString("%FleetCompositionSingleFormat", out this.TitleControl.Text);
				}
				// For example, 3 ships use the plural format, with "$Number" becoming "3" and
				// "$Fleet" becoming containerName.
				this.TitleControl.Text = this.TitleControl.Text.Replace("$Number", this.ships.Count.ToString());
				this.TitleControl.Text = this.TitleControl.Text.Replace("$Fleet", this.containerName);
			}

			// Rows are only ever added, never destroyed, and the extra rows are hidden in the loop
			// below.
			if (this.shipTable.GetChildrenControls().Count < this.ships.Count)
			{
				for (int i = this.shipTable.GetChildrenControls().Count; i < this.ships.Count; i++)
				{
					Transform newTransform = (Instantiate(this.shipItemPrefab as Transform) as Transform);
					newTransform.parent = this.shipTable.transform;
					newTransform.name = "Ship" + i;
					newTransform.GetComponent<AGEcontrol>().Init();
				}
			}
		}

		// Fill item
		this.buttons.Clear();
		List<AGEcontrol> children = this.shipTable.GetChildrenControls();
		this.shipTable.Position.height = 0f;
		for (int i = 0; i < children.Count; i++)
		{
			if (this.ships != null && i < this.ships.Count)
			{
				ShipItem draggedShip = children[i].GetComponent<ShipItem>();
				children[i].Visible = true;
				// Stuck or locked ships get a disabled, half-transparent row and are dropped from
				// the selection.
				if (this.ships[i].Tags.Contains("Stuck") || this.ships[i].Locked)
				{
					children[i].Enable = false;
					children[i].LocalAlpha = 0.5f;
					this.selectedShips.Remove(i);
				}
				else
				{
					children[i].Enable = true;
					children[i].LocalAlpha = 1f;
				}
				draggedShip.SetContent(this.ships[i]);
				AGEcontrolToggle button = draggedShip.ShipToggle;
				button.OnSwitchObject = this.gameObject;
				button.OnSwitchMethod = "ShipItem_Toggle";
				// The ship index travels as a string and is parsed back by ShipItem_Toggle and
				// Ship_LockChangedEventHandler.
				button.OnSwitchData = i.ToString();
				button.State = this.selectedShips.Contains(i);
				this.buttons.Add(button);

				// The tooltip key prefix depends on the evacuation tag, and the suffix is the row
				// index.
				if(draggedShip.SimShip.SimulationObject.Tags.Contains("ShipClassificationEvacuation"))
				{
					button.Tooltip = "EvacuationShip:" + i;
				}
				else
				{
					button.Tooltip = "Ship:" + i;
				}
				button.TooltipClientData = draggedShip.SimShip;
				button.TooltipAnchor = this.TooltipAnchor;
				button.TooltipAnchorMode = this.TooltipAnchorMode;
			}
			else
			{
				// Unused rows are hidden and their index is removed from the selection, so a
				// shrinking list cannot leave stale indices.
				children[i].Visible = false;
				children[i].Enable = false;
				this.selectedShips.Remove(i);
			}
		}
		if(null != this.Refreshed)
		{
			this.Refreshed (this, new System.EventArgs());
		}
		this.UpdateButtons();
	}

	private void ClearShipList()
	{
		if (this.ships != null)
		{
			for (int i = 0; i < this.ships.Count; i++)
			{
				if (this.ships[i] != null)
				{
					this.ships[i].LockChanged -= Ship_LockChangedEventHandler;
				}
			}
			this.ships.Clear();
		}
	}

	/// <summary>
	/// With Shift held, the clicked index is added or removed to match the toggle's new state.
	/// Without Shift, clicking the only selected ship keeps it on. Otherwise all other toggles are
	/// switched off and the click becomes the sole selection. For example, with {1, 4} selected, a
	/// plain click on row 2 leaves {2}.
	/// </summary>
	private void ShipItem_Toggle(GameObject button)
	{
		AGEcontrolToggle shipButton = button.GetComponent<AGEcontrolToggle>();
		int shipIndex = int.Parse(shipButton.OnSwitchData);
		if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
		{
			if (shipButton.State == true)
			{
				this.selectedShips.Add(shipIndex);
			}
			else
			{
				this.selectedShips.Remove(shipIndex);
			}
		}
		else
		{
			if (this.selectedShips.Count == 1 && this.selectedShips[0] == shipIndex)
			{
				shipButton.State = true;
			}
			else
			{
				for (int i = 0; i < this.selectedShips.Count; i++)
				{
					this.buttons[this.selectedShips[i]].State = false;
				}

				this.selectedShips.Clear();
				this.selectedShips.Add(shipIndex);
				shipButton.State = true;
			}
		}

		if (this.selectionChangeClient != null)
		{
			this.selectionChangeClient.SendMessage("OnShipSelectionChangeCB");
		}

		this.UpdateButtons();
	}

	/// <summary>
	/// Rechecks enablement because the button can be activated by method name. The new fleet gets
	/// an empty name, and the selection is cleared while the toggles keep their state until the
	/// next Refresh.
	/// </summary>
	private void CreateFleetButton_Activate()
	{
		if (this.IsCreateFleetEnabled() == false)
		{
			return;
		}
		if (this.fleet != null)
		{
			this.owner.DepartmentOfDefense.OrderCreateFleetFromFleet(string.Empty, this.fleet, this.GetSelectedShips(), null);
		}
		else if (this.starSystem != null)
		{
			this.owner.DepartmentOfDefense.OrderCreateFleetFromHangar(string.Empty, this.starSystem, this.GetSelectedShips(), null);
		}

		this.selectedShips.Clear();
		this.UpdateButtons();
	}

	private void Retrofit_Activate()
	{
		Ship[] fleetShips = this.GetSelectedShips();
		if (fleetShips.Length == 0)
		{
			return;
		}
		// Orders through the owner's empire, which serves both the fleet and the hangar view.
		this.owner.DepartmentOfDefense.OrderRetrofitFleet(fleetShips);
	}

	/// <summary>
	/// Selects every ship that is not stuck or locked. It needs buttons filled by a prior Refresh
	/// for every ship.
	/// </summary>
	private void SelectAllButton_Activate()
	{
		this.selectedShips.Clear();
		if (this.ships != null)
		{
			for (int i = 0; i < this.ships.Count; i++)
			{
				if (this.ships[i].Tags.Contains("Stuck") == false && this.ships[i].Locked == false)
				{
					this.buttons[i].State = true;
					this.selectedShips.Add(i);
				}
			}
		}
		this.UpdateButtons();
	}

	/// <summary>
	/// Only chooses the singular or plural confirmation text and names DoScrap as the method to
	/// call back on this object.
	/// </summary>
	private void ScrapButton_Activate()
	{
		if (this.selectedShips.Count > 1)
		{
			RequesterPanel.Instance.RequestOKCancel("%ScrapShipsConfirmationPlural", this.gameObject, "DoScrap");
		}
		else
		{
			RequesterPanel.Instance.RequestOKCancel("%ScrapShipsConfirmationSingle", this.gameObject, "DoScrap");
		}
	}

	/// <summary>
	/// Works on a copy of the selection. Each ship's destroy order carries a "TransferPopulation"
	/// tag.
	/// </summary>
	private void DoScrap()
	{
		DepartmentOfDefense defense = this.owner.DepartmentOfDefense;
		List<int> selectedShips = new List<int>(this.selectedShips);
		for (int i = 0; i < selectedShips.Count; i++)
		{
			Ship ship = this.ships[selectedShips[i]];
			defense.OrderDestroyShip(ship, new Tags("TransferPopulation"));
		}
		this.selectedShips.Clear();
		this.UpdateButtons();
	}

	/// <summary>
	/// Like the construction-queue handler below, it only marks the list for rebuild on the next
	/// FixedUpdate.
	/// </summary>
	private void ShipCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
		this.dirty = true;
	}

	private void ConstructionQueue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		this.dirty = true;
	}

	/// <summary>
	/// Reapplies the stuck or locked look to visible rows without a full rebuild. Hidden rows give
	/// -1 and are skipped. Unlocking re-enables a row but does not reselect its ship.
	/// </summary>
	private void Ship_LockChangedEventHandler(object sender, bool lockValue)
	{
		List<AGEcontrol> children = this.shipTable.GetChildrenControls();
		for (int i = 0; i < children.Count; i++)
		{
			ShipItem draggedShip = children[i].GetComponent<ShipItem>();
			int shipIndex = children[i].Visible ? int.Parse(draggedShip.ShipToggle.OnSwitchData) : -1;
			if (this.ships != null && shipIndex >= 0 && shipIndex < this.ships.Count)
			{
				children[i].Visible = true;
				if (this.ships[shipIndex].Tags.Contains("Stuck") || this.ships[shipIndex].Locked)
				{
					children[i].Enable = false;
					children[i].LocalAlpha = 0.5f;
					this.buttons[shipIndex].State = false;
					this.selectedShips.Remove(shipIndex);
				}
				else
				{
					children[i].Enable = true;
					children[i].LocalAlpha = 1f;
				}
			}
		}
	}

	/// <summary>
	/// The retrofit button may be absent, but the other three are used as Init found them.
	/// </summary>
	private void UpdateButtons()
	{
		if (this.retrofitButton != null)
		{
			this.retrofitButton.Enable = this.IsRetrofitEnabled();
		}

		this.selectAllButton.Enable = this.IsSelectAllEnabled();
		this.scrapButton.Enable = this.IsScrapEnabled();
		this.createFleetButton.Enable = this.IsCreateFleetEnabled();
	}

	/// <summary>
	/// Scrapping is blocked during an encounter at the hangar's system or the fleet's orbit.
	/// Otherwise it needs modify rights and at least one selected ship.
	/// </summary>
	private bool IsScrapEnabled()
	{
		if (this.starSystem != null && this.owner != null && this.starSystem.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		if (this.fleet != null && this.fleet.Orbit != null && this.fleet.Orbit.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		return this.canModifyFleet == true && this.selectedShips.Count > 0;
	}

	private bool IsSelectAllEnabled()
	{
		// For example, with 4 ships of which 1 is locked, select-all picks 3, and since 3 differs
		// from 4 the button stays enabled.
		return this.canModifyFleet == true && this.selectedShips.Count != this.ships.Count;
	}

	/// <summary>
	/// After the same encounter checks, the selected ships' command points must fit within the
	/// empire maximum on their own. For example, max 8 with ships of 3, 3 and 3 gives 5, 2 and then
	/// -1, so it returns false.
	/// </summary>
	private bool IsCreateFleetEnabled()
	{
		if (this.starSystem != null && this.owner != null && this.starSystem.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		if (this.fleet != null && this.fleet.Orbit != null && this.fleet.Orbit.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		if (this.canModifyFleet == true && this.selectedShips.Count > 0)
		{
			Ship[] fleetShips = this.GetSelectedShips();
			float commandPointsMax = this.owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
			for (int i = 0; i < fleetShips.Length; ++i)
			{
				commandPointsMax -= fleetShips[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
				if (commandPointsMax < 0)
				{
					return false;
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Besides returning the result, this resets the button's text and sets its tooltip. Ships are
	/// checked in selection order and the first failure stops the loop; a failure string matching
	/// none of the cases leaves the previous tooltip.
	/// </summary>
	private bool IsRetrofitEnabled()
	{
		if (this.starSystem != null && this.owner != null && this.starSystem.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		if (this.fleet != null && this.fleet.Orbit != null && this.fleet.Orbit.EncounterBits.AnyOn(this.owner.Bit))
		{
			return false;
		}
		bool valid = true;
		float cost;
		float fleetCost = 0f;
		AGEcontrol.Localiser.LocalizeString("%RetrofitTitle", out this.retrofitButton.Text);
		this.failures = string.Empty;
		Ship[] fleetShips = this.GetSelectedShips();
		if (fleetShips.Length > 0)
		{
			for (int i = 0; i < fleetShips.Length; i++)
			{
				if (fleetShips[i].CanRetrofit(out cost, out this.failures) == false)
				{
					valid = false;
					if (this.failures == "AffinityHarmony")
					{
						this.retrofitButton.Tooltip = "General:RetrofitInvalidHarmony";
					}
					else if (this.failures == "InvalidStarSystem")
					{
						this.retrofitButton.Tooltip = "General:RetrofitInvalidStarSystem";
					}
					else if (this.failures == "MissingDesignReference")
					{
						this.retrofitButton.Tooltip = "General:RetrofitMissingDesignReference";
					}
					else if (this.failures.Contains("Resource"))
					{
						this.retrofitButton.Tooltip = "General:RetrofitMissingResources";
					}
					break;
				}
				fleetCost += cost;
			}
			if (valid == true)
			{
				// For example, costs of 120.4 and 80.9 show "201" with the money symbol, and the
				// unfloored 201.3 is compared with the bank account.
				this.retrofitButton.Text += "\n" + Mathf.FloorToInt(fleetCost) + " " + AGEmanager.Instance.FetchSymbol("Money");
				if (fleetCost <= this.owner.DepartmentOfTheTreasury.BankAccount)
				{
					this.retrofitButton.Tooltip = "General:RetrofitValid";
				}
				else
				{
					valid = false;
					this.retrofitButton.Tooltip = "General:RetrofitInsufficientFunds";
				}
			}
		}
		else
		{
			// An empty selection disables the button but still shows the valid tooltip.
			valid = false;
			this.retrofitButton.Tooltip = "General:RetrofitValid";
		}

		return valid;
	}

	//-SORTING PART---------------------------------------------------------------

	private void SortTableBy(GameObject sender)
	{
		if (this.lastSortingHeader == sender)
		{
			this.descendingSorting = !this.descendingSorting;
		}
		else
		{
			this.descendingSorting = true;
			this.lastSortingHeader = sender;
		}
		this.shipFormTable.Sort();
	}

	private void OnSortByNameCB(GameObject sender)
	{
		for(int i = 0; i < this.shipTable.GetChildrenControls().Count; ++i)
		{
			ShipItem l = this.shipTable.GetChildrenControls()[i].GetComponent<ShipItem>();
            // Name sorting compares the design-name text shown in each row.
            l.Comparable = l.DesignName.Text;
        }
        this.SortTableBy(sender);
	}

	private void OnSortByClassCB(GameObject sender)
	{
        for (int i = 0; i < this.shipTable.GetChildrenControls().Count; ++i)
        {
			ShipItem l = this.shipTable.GetChildrenControls()[i].GetComponent<ShipItem>();
			// Class sorting compares the localized title of the hull.
			l.Comparable = AGEcontrol.Localiser.LocalizeString(l.SimShip.ShipDesign.Hull._GuiDatatableElement.Title);
		}
        this.SortTableBy(sender);

    }

	private void OnSortByHealthCB(GameObject sender)
	{
        for (int i = 0; i < this.shipTable.GetChildrenControls().Count; ++i)
        {
			ShipItem l = this.shipTable.GetChildrenControls()[i].GetComponent<ShipItem>();
			float health = l.SimShip.GetPropertyValue("Health");
			float maxHealth = l.SimShip.GetPropertyValue("MaxHealth");
			// For example, 30 of 60 health gives 0.5. A max health of zero or less is used as the
			// value itself.
			float relativeHealth = maxHealth > 0 ? health / maxHealth : maxHealth;
			l.Comparable = relativeHealth;
		}
        this.SortTableBy(sender);
    }
}
