/*
 * Runs the military screen for one empire: it lists ship designs, shows fleets and their ships,
 * adds, removes, customizes and upgrades designs, and moves ships between fleets by drag and drop.
 * Load builds the ship list, fleet management and drag panels once from prefabs, and LoadGame and
 * UnloadGame reset them for each game. Show binds the empire passed as its first parameter and
 * subscribes to two collection events of its DepartmentOfDefense; Hide and UnloadGame unsubscribe
 * them. SelectedShip or SelectedShipDesign decides what DesignOverviewPanel shows, which arrow is
 * visible and the state of the upgrade button. Design toggles carry their list index as text, so
 * RefreshDesigns must rebuild the table whenever the design list changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MilitaryScreen : _Screen
{
    /// <summary>
    /// Load uses the Xp1 variant of this pair, and of the fleet line pair below, when
    /// DLC.ExpansionPack.Activated is true.
    /// </summary>
    public Transform FleetManagementPrefab;
    public Transform FleetManagementPrefabXp1;

    public Transform FleetLineAdvancedPrefab;
    public Transform FleetLineAdvancedPrefabXp1;

    public DesignOverviewPanel DesignOverviewPanel;

    public Transform ShipListAdvancedPrefab;
    /// <summary>
    /// Used as the tooltip anchor of every design toggle, so design tooltips open beside this
    /// panel.
    /// </summary>
    public AGEcontrol DesignListPanel;
    public Transform ShipItemPrefab;
    /// <summary>
    /// Holds one ShipItem child per available design; child i shows design i, and RefreshDesigns
    /// only adds children, hiding the ones it no longer needs.
    /// </summary>
    public AGEcontrol DesignsTable;
    public Transform ShipDesignItemPrefab;
    public AGEcontrolButton RetrofitFleetButton;
    public AGEcontrolButton MergeFleetButton;
    public AGEcontrolButton RenameFleetButton;
    public AGEcontrolButton DisbandFleetButton;
    public AGEcontrolButton AddDesignButton;
    public AGEcontrolButton RemoveDesignButton;
    public AGEcontrolButton UpgradeShipDesignButton;
    public AGEcontrol DesignGroup;
    /// <summary>
    /// ArrowRight is shown while a single ship is selected and ArrowBottom while a design is
    /// selected; they are never both shown by the handlers here.
    /// </summary>
    public AGEcontrol ArrowRight;
    public AGEcontrol ArrowBottom;

    public Transform ShipDragPrefab;
    /// <summary>
    /// Set when a drag is armed on a ShipItem whose toggle was off, and null when the pressed item
    /// was already selected; it is passed to StartDrag.
    /// </summary>
    private ShipItem draggedShipUnselected = null;

    public HeroChoicePanel HeroChoiceScreen;

    /// <summary>
    /// Points at the last screen whose Load ran.
    /// </summary>
    public static MilitaryScreen Instance = null;

    public Empire Empire { get; private set; }

    protected Ship SelectedShip { get; private set; }

    protected ShipDesign SelectedShipDesign { get; private set; }

    private FleetManagementPanel fleeManagementPanel;
    private ShipListPanel shipListPanel;
    private ShipDragPanel shipDragPanel;
    /// <summary>
    /// Mouse position at the end of the previous Update while the screen was visible; a change from
    /// it turns an armed drag into a moving one.
    /// </summary>
    private Vector2 previousMousePosition = Vector2.zero;

    public override void Load()
    {
        base.Load();
        Instance = this;

        // Buttons call their callback by method name on this gameObject, so these strings must
        // match the method names below.
        AddDesignButton.OnActivateObject = gameObject;
        AddDesignButton.OnActivateMethod = "OnAddDesignCB";

        RemoveDesignButton.OnActivateObject = gameObject;
        RemoveDesignButton.OnActivateMethod = "OnRemoveDesignCB";

        // The ship list is built first because the fleet management panel's Init takes it as an
        // argument.
        Transform child = MonoBehaviour.Instantiate(ShipListAdvancedPrefab) as Transform;
        child.parent = this.transform;
        child.name = "2_ShipListAdvancedPanel";
        child.GetComponent<AGEcontrol>().Init();
        shipListPanel = child.GetComponent<ShipListPanel>();
        shipListPanel.Init(ShipItemPrefab, null, this.gameObject);
        shipListPanel.TooltipAnchor = shipListPanel.AGEcontrol;
        shipListPanel.TooltipAnchorMode = AGEtooltipAnchorMode.TopLeft;

        if (DLC.ExpansionPack.Activated)
        {
            child = MonoBehaviour.Instantiate(FleetManagementPrefabXp1) as Transform;
        }
        else
        {
            child = MonoBehaviour.Instantiate(FleetManagementPrefab) as Transform;
        }
        child.parent = this.transform;
        child.name = "1_FleetManagementPanel";
        child.GetComponent<AGEcontrol>().Init();
        fleeManagementPanel = child.GetComponent<FleetManagementPanel>();

        if (DLC.ExpansionPack.Activated)
        {
            fleeManagementPanel.Init(FleetLineAdvancedPrefabXp1, false, shipListPanel, RetrofitFleetButton, MergeFleetButton, DisbandFleetButton, RenameFleetButton);
        }
        else
        {
            fleeManagementPanel.Init(FleetLineAdvancedPrefab, false, shipListPanel, RetrofitFleetButton, MergeFleetButton, DisbandFleetButton, RenameFleetButton);
        }

        // Built last so it is the final child of this screen's transform.
        child = MonoBehaviour.Instantiate(ShipDragPrefab) as Transform;
        Diagnostics.Assert(null != child, "[ShipDragPanel] Load : Invalid null ShipListGameObject.");
        child.parent = this.transform;
        child.name = "ZZ_ShipDragPanel";
        shipDragPanel = child.GetComponent<ShipDragPanel>();
        shipDragPanel.AGEcontrol.Init();
        shipDragPanel.Load();

        // Static field, so every FleetLine shares this one hero choice panel.
        FleetLine.HeroChoicePanel = this.HeroChoiceScreen;

        DesignOverviewPanel.Load();
    }

    public override void OnResolutionChanged(Resolution resolution)
    {
        // Nothing is rebuilt if no game is loaded; otherwise the panels are fully unloaded and
        // reloaded, with a final AGE init pass in between.
        if (this.IsGameLoaded)
        {
            this.UnloadGame();
            AGEmanager.Instance.FinalPassInit();
            this.LoadGame();
        }
    }

    public override void LoadGame()
    {
        base.LoadGame();

        Diagnostics.Log("Loading Military Screen with resolution " + Screen.width.ToString() + "x" + Screen.height.ToString());

        DesignOverviewPanel.LoadGame();
        shipListPanel.LoadGame();
        fleeManagementPanel.LoadGame();

        // Clears any design kept from a previous game, so the first Show opens with no design
        // selected.
        SelectedShipDesign = null;

        AGEmanager.Instance.QuickUpdate(this.AGEcontrol);
    }

    public override void UnloadGame()
    {
        fleeManagementPanel.UnloadGame();
        shipListPanel.UnloadGame();

        DesignOverviewPanel.UnloadGame();
        // Removes every design item, so the next RefreshDesigns creates them again from the
        // prefab.
        DesignsTable.DestroyAllChildren();

        // Empire is null if Show never ran, so this guard skips removing handlers that were never
        // added.
        if (this.Empire != null)
        {
            this.Empire.DepartmentOfDefense.AvailableShipDesignsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_AvailableShipDesignsCollectionChanged);
            this.Empire.DepartmentOfDefense.FleetsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_FleetsCollectionChanged);
        }

        // A new empire is bound on the next Show.
        Empire = null;

        SelectedShip = null;
        SelectedShipDesign = null;

        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        AGEmanager.Instance.FinalPassInit();
        base.Show();
        Diagnostics.Assert(!(null == parameters), "[EmpireManagementScreen] Show: invalid null parameters.");
        Diagnostics.Assert(parameters.Length > 0, "[EmpireManagementScreen] Show: invalid parameters count; the paremeters must not be empty.");

        // The as cast yields null for a first parameter of any other type, which the assertion
        // below reports.
        this.Empire = parameters[0] as Empire;

        Diagnostics.Assert(null != Empire, "[EmpireManagementScreen] Show: invalid first parameter, some empire instance expected.");

        fleeManagementPanel.Bind(this.Empire);
        fleeManagementPanel.Show();

        // Every Show adds these handlers and Hide or UnloadGame removes them, so each Show must be
        // followed by one of those before the next Show to keep a single subscription.
        this.Empire.DepartmentOfDefense.AvailableShipDesignsCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_AvailableShipDesignsCollectionChanged);
        this.Empire.DepartmentOfDefense.FleetsCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_FleetsCollectionChanged);

        shipListPanel.Hide();
        shipDragPanel.Hide();

        // The remembered design may no longer be in the list as the same object; a design with the
        // same Model takes its place, and with no such match the selection is cleared.
        if (SelectedShipDesign != null && !Empire.DepartmentOfDefense.AvailableShipDesigns.Contains(SelectedShipDesign))
        {
            bool found = false;
            for (int i=0; i<Empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
            {
                ShipDesign sd = Empire.DepartmentOfDefense.AvailableShipDesigns[i];
                if (sd.Model == SelectedShipDesign.Model)
                {
                    SelectedShipDesign = sd;
                    found = true;
                    break;
                }
            }
            if (!found)
                SelectedShipDesign = null;
        }
        if (SelectedShipDesign != null)
        {
            DesignGroup.Visible = true;
            ArrowBottom.Visible = true;
            ArrowRight.Visible = false;
            DesignOverviewPanel.Show(Empire, SelectedShipDesign);
            CheckUpgradeShipDesignValidity();
        }
        else
        {
            DesignOverviewPanel.Hide();
        }

        // Runs before the animation loop so the table already holds one item per design.
        RefreshDesigns();

        // Animate the ship designs
        for (int j = 0; j < DesignsTable.GetChildrenControls().Count; j++)
        {
            // Staggers the fade-in by a tenth of the animation length per item: with Duration 0.5,
            // item 0 starts at once and item 3 after 0.15.
            AGEmodifierAlpha alphaModifier = DesignsTable.GetChildrenControls()[j].GetComponent<AGEmodifierAlpha>();
            alphaModifier.StartDelay = j * 0.1f * alphaModifier.Duration;
            alphaModifier.StartAnimation();
        }

        // Configure the control banner
        ControlBanner.Instance.Configure(true, true, "%MilitaryScreenTitle", this.gameObject);
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialMilitaryView, null, null);
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialMilitaryViewContinued, null, null);
    }

    public override void Hide(bool instant)
    {
        // The arrows are hidden only on an instant hide; otherwise they keep their state.
        base.Hide(instant);
        shipDragPanel.Hide();

        DesignOverviewPanel.Hide();
        // Handlers, the fleet binding and the fleet selection are released only when an empire was
        // bound by Show.
        if (this.Empire != null)
        {
            this.Empire.DepartmentOfDefense.AvailableShipDesignsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_AvailableShipDesignsCollectionChanged);
            this.Empire.DepartmentOfDefense.FleetsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfDefense_FleetsCollectionChanged);
            fleeManagementPanel.Unbind();
            fleeManagementPanel.Hide();
            Fleet.UnselectAll();
        }

        if (instant)
        {
            ArrowBottom.Visible = false;
            ArrowRight.Visible = false;
        }
    }

    public void DepartmentOfDefense_FleetsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
    {
        // The panel is marked dirty, and the ship selection is read again from the ship list
        // because the fleets behind it changed.
        fleeManagementPanel.Dirty = true;
        OnShipSelectionChangeCB();
    }

    public void OnCloseCB(GameObject button)
    {
        IViewService viewService = _Services.GetService<IViewService>();
        // With no view service no view change is posted, but the viewport tab is still hidden.
        if (null != viewService)
        {
            viewService.PostViewChangeBack("GalaxyView");
        }

        // global:: names the DesignOverviewPanel type rather than this class's field of the same
        // name.
        if (global::DesignOverviewPanel.ShipDesignViewportTabInstance != null)
        {
            global::DesignOverviewPanel.ShipDesignViewportTabInstance.Hide();
        }
    }

    public void OnAddDesignCB(GameObject button)
    {
        var availableDesigns = Empire.DepartmentOfDefense.AvailableShipDesigns;

        // A maximum of -1 means no limit. With a maximum of 5 and 4 designs a new one is created;
        // with 5 designs the player gets the limit message instead.
        if ((Empire.DepartmentOfDefense.MaximumNumberOfAvailableShipDesigns) > (availableDesigns.Count) ||
            (Empire.DepartmentOfDefense.MaximumNumberOfAvailableShipDesigns) == -1)
        {
            IViewService viewService = _Services.GetService<IViewService>();
            ShipDesign newDesign = Empire.DepartmentOfDefense.CreateShipDesign();

            // The new design starts on the hull of the selected design, if one is selected.
            if (SelectedShipDesign != null)
            {
                newDesign.SwapHull(SelectedShipDesign.Hull.Name);
            }

            // The current view is backed up before moving to the design view.
            viewService.BackupView();
            viewService.PostViewChange("ShipDesignView", Empire, newDesign);
        }
        else
        {
            // $Count in the localized title is replaced by the design limit.
            RequesterPanel.Instance.RequestOK(AGEcontrol.Localiser.LocalizeString("%MaximumShipDesignsTitle").Replace("$Count", Empire.DepartmentOfDefense.MaximumNumberOfAvailableShipDesigns.ToString()), null);
        }
    }

    public void OnRemoveDesignCB(GameObject button)
    {
        if (SelectedShipDesign != null)
        {
            // On OK the requester calls DoRemoveDesign by name on this gameObject.
            RequesterPanel.Instance.RequestOKCancel("%RemoveDesignConfirmation", gameObject, "DoRemoveDesign");
        }
    }

    public void OnSelectDesignCB(GameObject button)
    {
        List<ShipDesign> availableDesigns = Empire.DepartmentOfDefense.AvailableShipDesigns;

        AGEcontrolToggle toggle = button.GetComponent<AGEcontrolToggle>();
        // Turns on only the toggle that was clicked and turns off every other one; the design
        // index is parsed from OnSwitchData as written by RefreshDesigns.
        for (int i = 0; i < DesignsTable.GetChildrenControls().Count; i++)
        {
            ShipItem shipItem = DesignsTable.GetChildrenControls()[i].GetComponent<ShipItem>();
            if (shipItem.ShipToggle != toggle)
            {
                shipItem.ShipToggle.State = false;
                continue;
            }
            else
            {
                shipItem.ShipToggle.State = true;
                SelectedShipDesign = availableDesigns[int.Parse(shipItem.ShipToggle.OnSwitchData)];

                CheckUpgradeShipDesignValidity();
                Select(SelectedShipDesign);
            }
        }
        // The arrows move to the design side even if no toggle matched.
        ArrowBottom.Visible = true;
        ArrowRight.Visible = false;
    }

    public void OnShipSelectionChangeCB()
    {
        Ship ship = null;
        // When the list reports one selected ship it becomes the selection; otherwise the overview
        // is hidden only if a ship was selected, so a selected design's overview is left alone.
        if (shipListPanel.IsOneShipSelected(out ship))
        {
            SelectedShip = ship;
            Select(SelectedShip);
            ArrowBottom.Visible = false;
            ArrowRight.Visible = true;
        }
        else if (null != SelectedShip)
        {
            SelectedShip = null;
            DesignOverviewPanel.Hide();
        }
    }

    public void OnUpgradeShipDesignCB(GameObject button)
    {
        Diagnostics.Assert(this.Empire != null);

        // The order is placed only for a selected design, but the button is always set to its
        // disabled "not queued" state afterwards.
        if (SelectedShipDesign != null)
        {
            Empire.DepartmentOfIndustry.OrderUpgradeShipDesignUnderConstruction(SelectedShipDesign);
        }

        UpgradeShipDesignButton.Enable = false;
        UpgradeShipDesignButton.LocalAlpha = 0.5f;
        AGEcontrol.Localiser.LocalizeString("%UpgradeShipDesignNotQueuedTitle", out UpgradeShipDesignButton.Text);
        UpgradeShipDesignButton.Tooltip = "General:UpgradeShipDesignNotQueued";
    }

    public void OnCustomizeDesignCB(GameObject button)
    {
        // Opens the design that the overview panel currently holds, not SelectedShipDesign.
        IViewService viewService = _Services.GetService<IViewService>();
        viewService.BackupView();
        viewService.PostViewChange("ShipDesignView", Empire, DesignOverviewPanel.ShipDesign);
    }

    /// <summary>
    /// Drag state machine: pressing on a ShipItem with a ship arms a drag, the first frame the
    /// mouse moves starts it from the first selected fleet, and releasing over an enabled FleetLine
    /// validates it, any other release cancels it.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (GetComponent<AGEcontrol>().Visible && shipDragPanel != null)
        {
            if (Input.GetMouseButtonDown(0) == true && shipDragPanel.DragInProgress == false)
            {
                if (AGEcontrol.ActiveControl != null)
                {
                    ShipItem shipItem = null;
                    // The pressed control sits inside the ShipItem, so the item is looked up on
                    // its parent control.
                    if (AGEcontrol.ActiveControl.GetParentControl() != null)
                    {
                        shipItem = AGEcontrol.ActiveControl.GetParentControl().GetComponent<ShipItem>();
                    }
                    if (shipItem != null && shipItem.SimShip != null)
                    {
                        if (shipItem.ShipToggle.State == true)
                            draggedShipUnselected = null;
                        else
                            draggedShipUnselected = shipItem;
                        // Init a drag.
                        shipDragPanel.DragInProgress = true;
                        shipDragPanel.DragMoved = false;
                    }
                }
            }
            else if (Input.GetMouseButtonUp(0) == true && shipDragPanel.DragInProgress == true)
            {
                shipDragPanel.DragInProgress = false;
                if (null != AGEcontrol.ActiveControl)
                {
                    // The fleet line is looked up on the parent transform of the control under the
                    // mouse at release.
                    FleetLine fleetLine = AGEcontrol.ActiveControl.transform.parent.GetComponent<FleetLine>();
                    if (null != fleetLine && fleetLine.SelectionButton.Enable == true)
                    {
                        // Drag and drop succeed : stop it.
                        shipDragPanel.ValidateDrag(fleetLine.Fleet);
                        fleeManagementPanel.StopDrag();
                        return;
                    }
                }
                // Failed : Cancel drag operation.
                shipDragPanel.CancelDrag();
                fleeManagementPanel.StopDrag();
            }
            else if (shipDragPanel.DragInProgress == true)
            {
                if (false == shipDragPanel.DragMoved)
                {
                    // Compared with the position stored at the end of the last visible frame, so a
                    // press with no movement never starts the drag.
                    if (previousMousePosition.x != Input.mousePosition.x ||
                       previousMousePosition.y != Input.mousePosition.y)
                    {
                        shipDragPanel.DragMoved = true;
                        // The ships are dragged from the first entry of Fleet.SelectedFleets.
                        Fleet fleet = Fleet.SelectedFleets[0];
                        shipDragPanel.StartDrag(fleet, shipListPanel, draggedShipUnselected);
                        fleeManagementPanel.StartDrag(fleet);
                    }
                }
                if (shipDragPanel.DragMoved)
                {
                    // dragged moved : update drag.
                    shipDragPanel.AGEcontrol.Position.x = Input.mousePosition.x + 5f;
                    // Input.mousePosition counts y up from the bottom while the panel position
                    // counts down from the top: with a 1080-pixel-high screen and mouse y at 200,
                    // y is 880; x is offset by 5.
                    shipDragPanel.AGEcontrol.Position.y = Screen.height - Input.mousePosition.y;
                }
            }
            // Updated on every visible frame, whether or not a drag is in progress.
            previousMousePosition = Input.mousePosition;
        }
    }

    private bool IsRemoveDesignEnable()
    {
        return (SelectedShipDesign != null);
    }

    /// <summary>
    /// Enables the upgrade button only when automatic upgrade is off, the design's ModelRevision is
    /// above 1 and ships of it are under construction; every case sets its own label and tooltip.
    /// Example: revision 3 with 4 ships queued gives an enabled button whose label has $ShipCount
    /// replaced by 4.
    /// </summary>
    private void CheckUpgradeShipDesignValidity()
    {
        // Without a design or empire the button keeps whatever state it had.
        if (SelectedShipDesign == null || Empire == null)
        {
            return;
        }

        UpgradeShipDesignButton.Enable = false;

        // Tooltip on UpgradeShipDesignButton
        string label;
        string tooltip;
        IGameOptionsService options = _Services.GetService<IGameOptionsService>();
        Diagnostics.Assert(null != options);

        if (options.AutoUpgradeShipDesign == true)
        {
            AGEcontrol.Localiser.LocalizeString("%UpgradeShipDesignAutoTitle", out label);
            tooltip = "General:UpgradeShipDesignAuto";
        }
        else
        {
            if (SelectedShipDesign.ModelRevision > 1)
            {
                int numberOfShipToUpgrade = 0;

                if (Empire.DepartmentOfIndustry.IsShipDesignUnderConstruction(SelectedShipDesign, out numberOfShipToUpgrade))
                {
                    UpgradeShipDesignButton.Enable = true;
                    AGEcontrol.Localiser.LocalizeString("%UpgradeShipDesignTitle", out label);
                    label = label.Replace("$ShipCount", numberOfShipToUpgrade.ToString());
                    tooltip = "General:UpgradeShipDesign";
                }
                else
                {
                    AGEcontrol.Localiser.LocalizeString("%UpgradeShipDesignNotQueuedTitle", out label);
                    tooltip = "General:UpgradeShipDesignNotQueued";
                }
            }
            else
            {
                AGEcontrol.Localiser.LocalizeString("%UpgradeShipDesignNewModelTitle", out label);
                tooltip = "General:UpgradeShipDesignNewModel";
            }
        }
        // A disabled button is drawn at half opacity.
        if (UpgradeShipDesignButton.Enable == false)
        {
            UpgradeShipDesignButton.LocalAlpha = 0.5f;
        }
        else
        {
            UpgradeShipDesignButton.LocalAlpha = 1.0f;
        }
        UpgradeShipDesignButton.Text = label;
        UpgradeShipDesignButton.Tooltip = tooltip;
    }

    private void RefreshDesigns()
    {
        // Grows the table to the design count and hides surplus items: 3 items and 5 designs adds
        // Design3 and Design4; 5 items and 2 designs hides items 2 to 4.
        List<ShipDesign> availableDesigns = Empire.DepartmentOfDefense.AvailableShipDesigns;

        // Create if needed
        for (int i = DesignsTable.GetChildrenControls().Count; i < availableDesigns.Count; i++)
        {
            Transform designItem = MonoBehaviour.Instantiate(ShipDesignItemPrefab) as Transform;
            designItem.parent = DesignsTable.transform;
            designItem.name = "Design" + i;
            designItem.GetComponent<AGEcontrol>().Init();
        }

        // Update
        for (int i = 0; i < DesignsTable.GetChildrenControls().Count; i++)
        {
            AGEcontrol designAGE = DesignsTable.GetChildrenControls()[i];

            if (i < availableDesigns.Count)
            {
                designAGE.Visible = true;

                ShipItem designItem = designAGE.GetComponent<ShipItem>();
                designItem.SetContent(availableDesigns[i]);
                // Only the item holding the same object as SelectedShipDesign is toggled on.
                designItem.ShipToggle.State = (availableDesigns[i] == SelectedShipDesign) ? true : false;
                designItem.ShipToggle.OnSwitchMethod = "OnSelectDesignCB";
                designItem.ShipToggle.OnSwitchObject = gameObject;
                // The list index as text is what OnSelectDesignCB parses back to find the design.
                designItem.ShipToggle.OnSwitchData = i.ToString();
                designItem.ShipToggle.Tooltip = "ShipDesign:" + availableDesigns[i].Serial;
                designItem.ShipToggle.TooltipAnchor = DesignListPanel;
                designItem.ShipToggle.TooltipAnchorMode = AGEtooltipAnchorMode.MiddleLeft;
                // The empire is passed to the tooltip as client data along with the design's
                // serial.
                designItem.ShipToggle.TooltipClientData = Empire;
            }
            else
            {
                designAGE.Visible = false;
            }
        }
    }

    /// <summary>
    /// The design group is shown only for a ShipDesign; for a Ship the overview is shown without
    /// it.
    /// </summary>
    private void Select(object selection)
    {
        DesignGroup.Visible = selection is ShipDesign;
        DesignOverviewPanel.Show(Empire, selection);
    }

    private void DepartmentOfDefense_AvailableShipDesignsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        RefreshDesigns();
    }

    private void DoRemoveDesign()
    {
        // The destroy order is placed first, then the selection and overview are cleared and the
        // table is rebuilt.
        Empire.DepartmentOfDefense.OrderDestroyShipDesign(SelectedShipDesign);
        SelectedShipDesign = null;
        DesignOverviewPanel.Hide();
        RefreshDesigns();
    }

    public MilitaryScreen()
        : base()
    { }
}
