/*
 * Builds the hover tooltip for one galaxy fleet, or for all of one empire's fleets orbiting a star
 * system. SetTooltipContent picks a path by tooltip class and fills the owner line through
 * DisplayEmpire and the count title through DisplayFleetsTitle. It then makes sure enough row
 * controls exist with ReserveFleetLines, fills or hides them with DisplayFleetLines, and sizes the
 * tooltip from the visible rows. Rows are pooled children of FleetsTable: they are added as needed
 * while shown and all destroyed on Hide. InitTooltip must run first, since every display path
 * reads the cached session service.
 */
using System;
using UnityEngine;

public class FleetTooltip : SimpleTooltip {

#region constantes

    /// <summary>
    /// Fleets past this many fold into one summary row. With 20 fleets, rows 0–14 show fleets and
    /// row 15 reports the other 5.
    /// </summary>
    public const int MaxDisplayedFleets = 15;

#endregion

#region attributs

	public AGEcontrol TitleArea;
	public AGEcontrol OwnerTitle;
	public AGEcontrol FleetTitle;
	public AGEcontrol FleetsTable;
	public Transform FleetLinePrefab;
    public Transform FleetLinePrefabXp1;

    protected OrbitCursorTarget currentOrbit;

    /// <summary>
    /// Cached in InitTooltip and used to compare empires against the local player's empire.
    /// </summary>
    private ISessionService sessionService;

    /// <summary>
    /// Scratch values overwritten on each call; plural and status become parts of the localisation
    /// key built in DisplayFleetsTitle.
    /// </summary>
    private String plural = String.Empty;
    private String status = String.Empty;

    private String colorKey = String.Empty;

    /// <summary>
    /// Length limit for the faction and leader names in the owner title; longer names are cut by
    /// AGEutils.TruncateString with '.' passed in.
    /// </summary>
    public const int MaxLeaderChars = 12;

#endregion

#region AGEscreen methods

	public override void InitTooltip( float fadeDuration ) {
		base.InitTooltip( fadeDuration );
		// Must be cached before SetTooltipContent, whose empire comparisons dereference it.
		this.sessionService = _Services.GetService<ISessionService>();
	}
	
	public override void Hide() {
		base.Hide();
		// Dropping the pooled rows makes ReserveFleetLines rebuild them from index 0 on the next
		// show.
		this.FleetsTable.DestroyAllChildren();
        this.currentOrbit = null;
	}
	
	public override void RegisterClasses() {
		// These two strings are the tooltipClass values SetTooltipContent branches on.
		base.SupportedClasses.Add("Fleet");
        base.SupportedClasses.Add("FleetOrbit");
    }

    public override void SetTooltipContent( String tooltipClass , String content , System.Object clientData ) {
        // With null clientData the content is left as it was, and only the size below is
        // recomputed from the rows currently visible.
        if (clientData != null) {
            if (tooltipClass == "Fleet") {
                GalaxyFleetCursorTarget cursorTarget = clientData as GalaxyFleetCursorTarget;
                GalaxyFleet fleetComponent = cursorTarget.GetComponent<GalaxyFleet>();
                Fleet fleet = fleetComponent.Fleet;
                Empire empire = fleet.Empire;
                this.DisplayEmpire(empire);
                // A one-element array lets the single fleet go through the same title and row code
                // as an orbit.
                Fleet[] fleets = new Fleet[] { fleet };
                this.DisplayFleetsTitle(empire, fleets.Length);
                this.ReserveFleetLines(fleets.Length);
                this.DisplayFleetLines(fleets);
            } else if (tooltipClass == "FleetOrbit") {
                OrbitCursorTarget cursorTarget = clientData as OrbitCursorTarget;
                StarSystem starSystem = cursorTarget.StarSystem;
                Empire empire = cursorTarget.Owner;
                this.DisplayEmpire(empire);
                // Null when the owner has no fleet at this system; the count then stays 0 and no
                // fleet rows are filled.
                var fleetIndex = empire.DepartmentOfDefense.GetFleetByStarSystem(starSystem.Index);
                int orbitingFleetCount = 0;
                if (fleetIndex != null) {
                    orbitingFleetCount = fleetIndex.Length;
                    this.DisplayFleetsTitle(empire, fleetIndex.Length);
                }
                // Fleets beyond the cap share one summary row, so fleets never need more than 16
                // rows.
                if (orbitingFleetCount > MaxDisplayedFleets) {
                    orbitingFleetCount = MaxDisplayedFleets + 1;
                }
                bool displayReserveController = false;
                // The hangar row is added only when the local player owns both the hovered fleets
                // and the system. With 20 fleets the count goes 20 → 16 → 17, putting the hangar
                // on row 16; with 3 fleets it becomes 4, putting the hangar on row 3.
                if (empire == this.sessionService.LocalPlayer.Empire && starSystem.Empire == this.sessionService.LocalPlayer.Empire) {
                    orbitingFleetCount++;
                    displayReserveController = true;
                }
                this.ReserveFleetLines(orbitingFleetCount);
                if (fleetIndex != null) {
                    // This hides every row past the fleets, including the reserved hangar row, so
                    // the hangar row must be filled and shown afterwards.
                    this.DisplayFleetLines(fleetIndex);
                }
                if (displayReserveController) {
                    Ship[] hangar = empire.DepartmentOfDefense.GetHangarByStarSystem(starSystem.Index);
                    int shipCount = 0;
                    float militaryPower = 0.0f;
                    float invasionPower = 0.0f;
                    if (hangar != null) {
                        // Null slots are skipped, so they neither count as ships nor add power.
                        for (int index = 0; index < hangar.Length; index++) {
                            if (hangar[index] != null) {
                                shipCount += 1;
                                militaryPower += hangar[index].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                                invasionPower += hangar[index].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
                            }
                        }
                    }
                    // The hangar row is the last reserved row.
                    this.FleetsTable.GetChildrenControls()[(orbitingFleetCount - 1)].GetComponent<FleetLine>().SetContent("%ReservePanelShipsInHangarTitle", shipCount, militaryPower, invasionPower);
                    this.FleetsTable.GetChildrenControls()[(orbitingFleetCount - 1)].Visible = true;
                }
            }
        }
        // Visible rows are counted rather than reserved ones, because pooled rows beyond the
        // current content stay in the table, hidden.
        Int32 visibleRowCount = 0;
        Int32 rowIndex = 0;
        while (rowIndex < this.FleetsTable.GetChildrenControls().Count) {
            if (this.FleetsTable.GetChildrenControls()[rowIndex].Visible) {
                visibleRowCount++;
            }
            rowIndex++;
        }
        // Height of visibleRowCount rows with visibleRowCount - 1 gaps between them. For 3 rows of
        // height 20 and spacing 4: 3*20 + 2*4 = 68. With no visible rows this comes out as minus
        // one spacing.
        this.FleetsTable.Position.height = (float)((double)this.FleetsTable.GetComponent<AGEformTable>().ChildHeight * (double)visibleRowCount + (double)this.FleetsTable.GetComponent<AGEformTable>().VerticalSpacing * ((double)visibleRowCount - 1.0));
        // Uses the XP prefab's width once ReserveFleetLines has swapped it in.
        this.AGEcontrol.Position.width = this.FleetLinePrefab.GetComponent<AGEcontrol>().Position.width + 8f;
        this.AGEcontrol.Position.height = this.Margin + this.TitleArea.Position.height + this.Margin + (this.FleetsTable.Position.height + this.Margin);
    }

    #endregion

    #region private method

    /// <summary>
    /// Sets OwnerTitle in one of four ways. The local empire gets the own-owner text with its
    /// faction name. Pirates get the pirate title in their color. Other empires the local player
    /// has a status with get faction and leader names. Any other empire gets an empty title.
    /// </summary>
    private void DisplayEmpire( Empire empire ) {
        if (empire != this.sessionService.LocalPlayer.Empire) {
            if (empire.EmpirePlayerType == Empire.PlayerType.Pirates) {
                AGEcontrol.Localiser.LocalizeString("%StarTooltipPirateTitle", out this.OwnerTitle.Text);
                AGEutils.ColorToHexaKey(empire.Color, out this.colorKey);
                this.OwnerTitle.Text = String.Concat(this.colorKey, this.OwnerTitle.Text, "#REVERT#");
            } else if (this.sessionService.LocalPlayer.Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(empire)) {
                AGEcontrol.Localiser.LocalizeString("%StarTooltipOtherOwnerFormat", out this.OwnerTitle.Text);
                // this.line is a scratch buffer for each truncated name. The faction name is
                // wrapped between the empire's color key and #REVERT#; the leader name goes in
                // without a color key.
                AGEutils.TruncateString(GuiHelpers.GetFactionName(empire.Player.Faction, true), MaxLeaderChars, ref this.line, '.');
                AGEutils.ColorToHexaKey(empire.Color, out this.colorKey);
                this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Faction", String.Concat(this.colorKey, this.line, "#REVERT#"));
                AGEutils.TruncateString(GuiHelpers.GetLeaderName(empire.Player, empire.Player.Faction, true), MaxLeaderChars, ref this.line, '.');
                this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Player", this.line);
            } else {
                this.OwnerTitle.Text = String.Empty;
            }
        } else {
            AGEcontrol.Localiser.LocalizeString("%StarTooltipOwnOwnerTitle", out this.OwnerTitle.Text);
            AGEutils.TruncateString(GuiHelpers.GetFactionName(empire.Player.Faction, true), MaxLeaderChars, ref this.line, '.');
            AGEutils.ColorToHexaKey(empire.Color, out this.colorKey);
            this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Faction", String.Concat(this.colorKey, this.line, "#REVERT#"));
        }
    }

    /// <summary>
    /// Builds the key %FleetTooltip + status + Number + Single/Plural. For example, 3 fleets of an
    /// empire at war with the local player give %FleetTooltipEnemyNumberPlural, with $Number set to
    /// 3.
    /// </summary>
    private void DisplayFleetsTitle( Empire empire , Int32 number ) {
		if (number > 1) {
            this.plural = "Plural";
        } else {
            this.plural = "Single";
        }
		// The checks run in order. An empire the local player has no status with is Unknown before
		// piracy or diplomacy is checked. Pirates count as Enemy without a diplomatic lookup.
		if (empire == this.sessionService.LocalPlayer.Empire) {
            this.status = "Empire";
        } else if (!this.sessionService.LocalPlayer.Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(empire)) {
            this.status = "Unknown";
        } else if (empire.EmpirePlayerType == Empire.PlayerType.Pirates) {
            this.status = "Enemy";
        } else if (empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.sessionService.LocalPlayer.Empire).Name == DiplomaticStatusDatatableElement.War || empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.sessionService.LocalPlayer.Empire).Name == DiplomaticStatusDatatableElement.ColdWar) {
            this.status = "Enemy";
        } else if (empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.sessionService.LocalPlayer.Empire).Name == DiplomaticStatusDatatableElement.Alliance) {
            this.status = "Allied";
        } else {
            this.status = "Friendly";
        }
        AGEcontrol.Localiser.LocalizeString("%FleetTooltip" + this.status + "Number" + this.plural, out this.FleetTitle.Text);
        // Only plural titles get the number substituted.
        if (number > 1) {
            this.FleetTitle.Text = this.FleetTitle.Text.Replace("$Number", GuiHelpers.FormatTooltip(number));
        }
    }

    /// <summary>
    /// Grows the row pool to at least number rows and never shrinks it; DisplayFleetLines hides any
    /// surplus rows.
    /// </summary>
    private void ReserveFleetLines(Int32 number) {
        //let's use the right fleet prefab, for XP-case
        if (DLC.ExpansionPack.Activated) {
            // The swap stays on the field, so later width calculations in SetTooltipContent also
            // use the XP prefab.
            FleetLinePrefab = FleetLinePrefabXp1;
        }   
        // Starting at the current child count creates only the missing rows, named Fleet0, Fleet1
        // and so on by index.
        for (Int32 index = this.FleetsTable.GetChildrenControls().Count; index < number; index++) {
            Transform transform = UnityEngine.Object.Instantiate(this.FleetLinePrefab) as Transform;
            transform.parent = this.FleetsTable.transform;
            transform.name = "Fleet" + index;
            transform.GetComponent<AGEcontrol>().Init();
            transform.GetComponent<FleetLine>().Init();
        }
        // GetComponentsInChildren includes the table's own control, so the table gets the same Z
        // as every row.
        AGEcontrol[] components = this.FleetsTable.GetComponentsInChildren<AGEcontrol>();
        for (Int32 index = 0; index < components.Length; index++) {
            components[index].Z = 0.99f;
        }
    }

    /// <summary>
    /// Walks every pooled row. Rows below both the fleet count and MaxDisplayedFleets show a fleet.
    /// Row MaxDisplayedFleets shows the number of remaining fleets when there are more than 15. All
    /// other rows are hidden.
    /// </summary>
    private void DisplayFleetLines( Fleet[] fleets ) {
        for (Int32 index = 0; index < this.FleetsTable.GetChildrenControls().Count; index++) {
            if ((index < fleets.Length) && (index < MaxDisplayedFleets)) {
                this.FleetsTable.GetChildrenControls()[index].Visible = true;
                this.FleetsTable.GetChildrenControls()[index].GetComponent<FleetLine>().SetContent(fleets[index]);
            } else if ((index == MaxDisplayedFleets) && (fleets.Length > MaxDisplayedFleets)) {
                this.FleetsTable.GetChildrenControls()[index].Visible = true;
                this.FleetsTable.GetChildrenControls()[index].GetComponent<FleetLine>().SetContentAdditionalFleets(fleets.Length - MaxDisplayedFleets);
            } else {
                this.FleetsTable.GetChildrenControls()[index].Visible = false;
            }
        }
    }
	#endregion
}
