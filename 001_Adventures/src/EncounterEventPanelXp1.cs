/*
 * Adds fleet sorting and fleet targeting choices, a per-ship fleet listing and per-side battle
 * report columns to the encounter event panel. A sorting or targeting button opens a choice panel.
 * The choice callback hides that panel and looks the chosen name up in a datatable. It then stores
 * the result on the battle manager for the local actor (WhoAmI) and mails a ';'-separated body to
 * the other actor's empire. RefreshPhaseActions rebuilds the phase, sorting and targeting controls
 * from the battle manager's state. The fleet listing methods fill a ship table by reusing its
 * child rows or instantiating ShipItemPrefab, then append per-design summary rows through
 * CreateShipItemReport.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class EncounterEventPanelXp1 : EncounterEventPanel
{

    public AGEcontrol FleetFormationTitle;
    public AGEcontrol PlayerFleetFormationTable;
    public AGEcontrol EnemyFleetFormationTable;

    /// <summary>
    /// Controls carrying a FleetTargetingAction component: the player one is set up for the first
    /// displayed phase and locked by LockAllCradsOfPlayer, while the enemy one is set up without a
    /// callback.
    /// </summary>
    public AGEcontrol PlayerFleetTargeting;
    public AGEcontrol EnemyFleetTargeting;

    /// <summary>
    /// The player sorting display opens the sorting choice panel through OnFleetSortingOpenCB; the
    /// enemy one is initialised non-interactive.
    /// </summary>
    public FleetSortingAction PlayerFleetSortingAction;
    public FleetSortingAction EnemyFleetSortingAction;

    /// <summary>
    /// Modal choice panels, shown with this panel's GameObject as argument and hidden again on a
    /// choice or by CloseSelectionModalPanel.
    /// </summary>
    public FleetSortingChoicePanel FleetSortingChoicePanel;
    public FleetTargetingChoicePanel FleetTargetingChoicePanel;

    public void OnFleetSortingOpenCB(GameObject obj)
    {
        FleetSortingChoicePanel.Show(new object[] { this.gameObject });
    }

    /// <summary>
    /// Handles a pick in the sorting panel, where the clicked button's OnActivateData is the
    /// datatable key of a FleetSorting. The choice is stored for the local actor, shown on the
    /// player sorting display and mailed to the opponent.
    /// </summary>
    public void OnFleetSortingChoiceCB(GameObject obj)
    {
        FleetSortingChoicePanel.Hide(false);
        string fleetSortingName = obj.GetComponent<AGEcontrolButton>().OnActivateData;

        Encounter encounter = this.Encounter;
        IFleetSortingDatatable datatable = _Datatables.GetDatatable<IFleetSortingDatatable>();
        Diagnostics.Assert(null != datatable);

        FleetSorting fleetSorting = null;
        bool success = datatable.TryGetValue(fleetSortingName, out fleetSorting);
        Diagnostics.Assert(success);

        // SelectedFleetSorting is indexed by actor number, so WhoAmI picks the local player's
        // slot.
        encounter.BattleManager.BattleSimulation.SelectedFleetSorting[encounter.WhoAmI] = fleetSorting;
        PlayerFleetSortingAction.ChangeAction(fleetSorting);

        // Send message to other player.
        int enemyNum = encounter.WhoAmI ^ 1;
        // The other actor is WhoAmI ^ 1, so 0 gives 1 and 1 gives 0. The mail goes from the local
        // empire index to the enemy's. The asserts require the enemy to have a player controller
        // and a different empire.
        int playerEmpireIndex = encounter.Actors[encounter.WhoAmI].Empire.Index;
        int enemyEmpireIndex = encounter.Actors[enemyNum].Empire.Index;
        Diagnostics.Assert(null != encounter.Actors[enemyNum].Empire.Player.PlayerController);
        Diagnostics.Assert(playerEmpireIndex != enemyEmpireIndex);
        // Body is 'encounterID;WhoAmI;sortingName', for example '7;0;X' for encounter 7, actor 0
        // and sorting X. Its first field is the encounter ID, which is the field
        // EventIcon.HandleMessage compares.
        string body = string.Format("{0};{1};{2}", encounter.ID, encounter.WhoAmI, fleetSorting.Name);
        encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(playerEmpireIndex, enemyEmpireIndex, "Encounter.FleetSortingChoice", body));
    }

    /// <summary>
    /// Parses the phase number from the clicked button's OnActivateData and stores it on the
    /// targeting panel before showing it, so the panel has the phase when it opens.
    /// </summary>
    public void OnFleetTargetingOpenCB(GameObject obj)
    {
        int phaseNumber;
        Diagnostics.Assert(int.TryParse(obj.GetComponent<AGEcontrolButton>().OnActivateData, out phaseNumber));
        FleetTargetingChoicePanel.PhaseNumber = phaseNumber;
        FleetTargetingChoicePanel.Show(new object[] { this.gameObject });
    }

    /// <summary>
    /// Handles a pick in the targeting panel. OnActivateData must split on ',' into exactly two
    /// parts, 'phase,name'. For example, '1,X' sets fleet targeting X for phase 1. The phase
    /// indexes BattlePhases directly, and the name is a fleet targeting datatable key.
    /// </summary>
    public void OnFleetTargetingChoiceCB(GameObject obj)
    {
        FleetTargetingChoicePanel.Hide(false);

        // Get the "In phase m, target the fleet formation 'f'" message.
        int phaseNumber = 0;
        string[] arg = obj.GetComponent<AGEcontrolButton>().OnActivateData.Split(',');
        Diagnostics.Assert((2 == arg.Length));
        Diagnostics.Assert(int.TryParse(arg[0], out phaseNumber));
        string fleetTargetingName = arg[1];

        Encounter encounter = this.Encounter;
        IFleetTargetingDatatable datatable = _Datatables.GetDatatable<IFleetTargetingDatatable>();
        Diagnostics.Assert(null != datatable);

        FleetTargeting fleetTargeting = null;
        bool success = datatable.TryGetValue(fleetTargetingName, out fleetTargeting);
        Diagnostics.Assert(success);

        // FleetTargetings is per phase and indexed by actor, so only the local player's entry for
        // this phase changes before the player targeting display is updated.
        encounter.BattleManager.BattleSequence.BattlePhases[phaseNumber].FleetTargetings[encounter.WhoAmI] = fleetTargeting;
        FleetTargetingAction fta = PlayerFleetTargeting.GetComponent<FleetTargetingAction>();
        fta.ChangeAction(fleetTargeting);

        // Send message to other player.
        int enemyNum = encounter.WhoAmI ^ 1;
        // Same addressing and checks as the sorting choice, with the phase added to the body. For
        // encounter 7, phase 1, actor 0 and targeting X the body is '7;1;0;X'.
        int playerEmpireIndex = encounter.Actors[encounter.WhoAmI].Empire.Index;
        int enemyEmpireIndex = encounter.Actors[enemyNum].Empire.Index;
        Diagnostics.Assert(null != encounter.Actors[enemyNum].Empire.Player.PlayerController);
        Diagnostics.Assert(playerEmpireIndex != enemyEmpireIndex);
        string body = string.Format("{0};{1};{2};{3}", encounter.ID, phaseNumber, encounter.WhoAmI, fleetTargeting.Name);
        encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(playerEmpireIndex, enemyEmpireIndex, "Encounter.FleetTargetingChoice", body));
    }

    /// <summary>
    /// Rebuilds every phase, sorting and targeting control from the battle manager, once per call,
    /// for both actors. Each battle phase is mapped to a display slot per side, and slots outside
    /// the control arrays are skipped for that side.
    /// </summary>
    protected override void RefreshPhaseActions(Encounter encounter)
    {
        // Without an encounter or a battle manager there is nothing to read, so the controls are
        // left as they are.
        if ((null == encounter) ||
            (null == encounter.BattleManager))
        {
            return;
        }

        BattlePhase[] phases = encounter.BattleManager.BattleSequence.BattlePhases;
        int lastBattlePhaseIndex = encounter.BattleManager.LastPhaseIndex;
        // A negative LastPhaseIndex means no phase of the round has run yet.
        bool roundIsStarted = (0 <= lastBattlePhaseIndex);
        int playerNum = encounter.WhoAmI;
        // Same other-actor rule as the mail code: 0 gives 1 and 1 gives 0.
        int enemyNum = (playerNum + 1) % 2;

        // The enemy sorting display gets no callback. The player's opens the sorting panel and
        // shows the currently selected sorting.
        EnemyFleetSortingAction.InitContent(false, null, null);
        PlayerFleetSortingAction.InitContent(true, "OnFleetSortingOpenCB", this.gameObject);
        PlayerFleetSortingAction.ChangeAction(encounter.BattleManager.BattleSimulation.SelectedFleetSorting[playerNum]);

        for (int i = 0; i < phases.Length; i++)
        {
            // With LastPhaseIndex 1, phases 0 and 1 count as processed and phase 2 does not. With
            // LastPhaseIndex -1 the round has not started and every phase counts as processed.
            bool alreadyProcessedPhase = !(roundIsStarted && (i > lastBattlePhaseIndex));

            // COMPUTE PHASE NUMBER FOR PLAYER N
            int displayedPlayerPhaseNumber = ComputeActionPhaseNumber(i, playerNum);

            // FILL CONTROLS FOR PLAYER N
            if ((displayedPlayerPhaseNumber >= 0) && (displayedPlayerPhaseNumber < playerPhaseActions.Length))
            {
                // ComputeActionPhaseNumber gives the slot for this phase on the player's row, and
                // the guard above skips any slot outside 0 to Length-1. The last argument passed
                // is the slot plus one, so slot 0 passes 1.
                playerPhaseActions[displayedPlayerPhaseNumber].InitContent(phases[i], true, "OnActionOpenCB", this.gameObject, displayedPlayerPhaseNumber + 1);

                // COMPUTE FIRST Fleet-Target enabled control on player side computeLine 0
                if (displayedPlayerPhaseNumber == 0)
                {
                    // Only the phase shown in slot 0 sets up the fleet targeting controls. A
                    // targeting already stored for the local actor in that phase is restored on
                    // the player control, and the enemy control gets no callback.
                    FleetTargetingAction fta = PlayerFleetTargeting.GetComponent<FleetTargetingAction>();
                    fta.InitContent(phases[i], true, "OnFleetTargetingOpenCB", this.gameObject, 0, true);
                    FleetTargeting fleetTargeting = encounter.BattleManager.BattleSequence.BattlePhases[i].FleetTargetings[encounter.WhoAmI];
                    if (fleetTargeting != null)
                    {
                        fta.ChangeAction(fleetTargeting);
                    }

                    fta = EnemyFleetTargeting.GetComponent<FleetTargetingAction>();
                    fta.InitContent(phases[i], false, null, null, 0, true);
                }

                // The player's card for this phase is shown with the player's fleet whenever one
                // exists. The phase effect starts only for processed phases whose card has runtime
                // tags.
                if (phases[i].Interactions[playerNum].BattleCard != null)
                {
                    Fleet fleet = encounter.BattleManager.BattleSimulation.BattleSimulationFleets[playerNum].Fleet;
                    playerPhaseActions[displayedPlayerPhaseNumber].ChangeAction(phases[i].Interactions[playerNum].BattleCard, fleet);

                    string phaseType = string.Empty;
                    Tags phaseTags = phases[i].Interactions[playerNum].BattleCard.RuntimeTags;
                    // Tags are tested in the order Counter, Countered, Regular and the first
                    // present wins. A card with none of them gets no StartPhase call.
                    if (alreadyProcessedPhase && (false == phaseTags.IsNullOrEmpty))
                    {
                        if (phaseTags.Contains("Counter"))
                        {
                            phaseType = "Counter";
                        }
                        else if (phaseTags.Contains("Countered"))
                        {
                            phaseType = "Countered";
                        }
                        else if (phaseTags.Contains("Regular"))
                        {
                            phaseType = "Regular";
                        }
                        if (false == string.IsNullOrEmpty(phaseType))
                        {
                            playerPhaseActions[displayedPlayerPhaseNumber].StartPhase(phaseType, true);
                        }
                    }
                }
            }

            // COMPUTE PHASE NUMBER FOR PLAYER N+1
            displayedPlayerPhaseNumber = ComputeActionPhaseNumber(i, enemyNum);

            // FILL CONTROLS FOR PLAYER N+1
            if ((displayedPlayerPhaseNumber >= 0) && (displayedPlayerPhaseNumber < ennemyPhaseActions.Length))
            {
                // Enemy slots are set up and their card controls made visible in every state. The
                // card itself is filled only when CurrentEvent.InternalState is 2; in any other
                // state the loop moves on to the next phase here.
                ennemyPhaseActions[displayedPlayerPhaseNumber].InitContent(phases[i], false, "OnActionOpenCB", this.gameObject, displayedPlayerPhaseNumber + 1);
                EnnemyBattleCards.GetChildrenControls()[displayedPlayerPhaseNumber].Visible = true;

                if (CurrentEvent.InternalState != 2)
                {
                    continue;
                }

                // Unlike the player side, the enemy card is shown only once its phase is processed
                // and its runtime tags are non-empty. The same tag order then picks the phase
                // effect.
                if (alreadyProcessedPhase && (phases[i].Interactions[enemyNum].BattleCard != null))
                {
                    string phaseType = string.Empty;
                    Tags phaseTags = phases[i].Interactions[enemyNum].BattleCard.RuntimeTags;
                    if (false == phaseTags.IsNullOrEmpty)
                    {
                        Fleet fleet = encounter.BattleManager.BattleSimulation.BattleSimulationFleets[enemyNum].Fleet;
                        ennemyPhaseActions[displayedPlayerPhaseNumber].ChangeAction(phases[i].Interactions[enemyNum].BattleCard, fleet);

                        if (phaseTags.Contains("Counter"))
                        {
                            phaseType = "Counter";
                        }
                        else if (phaseTags.Contains("Countered"))
                        {
                            phaseType = "Countered";
                        }
                        else if (phaseTags.Contains("Regular"))
                        {
                            phaseType = "Regular";
                        }
                        if (false == string.IsNullOrEmpty(phaseType))
                        {
                            ennemyPhaseActions[displayedPlayerPhaseNumber].StartPhase(phaseType, false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the base setup, then allocates three-slot arrays for the player and enemy fleet
    /// targeting phase actions.
    /// </summary>
    protected override void InitPhaseActions()
    {
        base.InitPhaseActions();

        playerFleetTargetingPhaseActions = new PhaseAction[3];
        enemyFleetTargetingPhaseActions = new PhaseAction[3];
    }

    /// <summary>
    /// Locks the base cards, then also the player's fleet targeting and fleet sorting controls.
    /// </summary>
    protected override void LockAllCradsOfPlayer()
    {
        base.LockAllCradsOfPlayer();

        PlayerFleetTargeting.GetComponent<FleetTargetingAction>().LockPhase();
        PlayerFleetSortingAction.Lock();
    }

    /// <summary>
    /// Sum of the title, fleet, battle card and formation table heights, the margins between them
    /// and the report panel's bottom pixel margin.
    /// </summary>
    protected override float ComputeHeight()
    {
        return PanelTitle.Position.height + Margin +
                PlayerFleetTitle.Position.height + PlayerSideTitle.Position.height + Margin +
                PlayerFleetPanel.Position.height + Margin +
                BattleCardsTitle.Position.height + Margin +
                PlayerBattleCards.Position.height +
                BattleReportPanel.GetComponent<AGEformAnchor>().PixelMarginBottom +
                PlayerFleetFormationTable.Position.height + Margin;
    }

    /// <summary>
    /// Fills a ship table from one actor's live fleets. Each ship with health above zero takes the
    /// next row by index. Ships at zero or lower health are only counted per design in shipCounts.
    /// CreateShipItemReport appends those counts after the living ships as destroyed rows.
    /// </summary>
    protected override void ListFleetsContent(Encounter encounter, int actorNum, AGEcontrol shipsTable)
    {
        // shipCounts is shared with the other listing method, so clearing it keeps earlier counts
        // out of this table.
        shipCounts.Clear();

        // Every row starts hidden, so rows left over from a longer earlier listing do not stay on
        // screen; only rows reused below are made visible again.
        for (int i = 0; i < shipsTable.GetChildrenControls().Count; i++)
        {
            shipsTable.GetChildrenControls()[i].Visible = false;
        }

        // cptShips is both the next row index and the count of rows used, and it is passed by ref
        // so summary rows continue after it.
        int cptShips = 0;
        foreach (KeyValuePair<Fleet,string> entry in encounter.Actors[actorNum].Fleets)
        {
            Fleet fleet = entry.Key;

            // we add safety check in case fleet itself could not be instantiated.
            if (fleet.Ships == null)
                continue;

            for (int i = 0; i < fleet.Ships.Length; i++)
            {
                if (fleet.Ships[i] == null) // happens at user refresh time.
                {
                    continue;
                }

                // For example, two dead ships of one design and one of another give counts 2 and
                // 1, which become two summary rows rather than three.
                if (fleet.Ships[i].GetPropertyValue("Health") <= 0)
                {
                    if (!shipCounts.ContainsKey(fleet.Ships[i].ShipDesign))
                    {
                        shipCounts.Add(fleet.Ships[i].ShipDesign, 1);
                    }
                    else
                    {
                        shipCounts[fleet.Ships[i].ShipDesign]++;
                    }
                    continue;
                }

                ShipItem shipItem;

                // Once the index reaches the existing child count, a new row is instantiated from
                // the prefab, parented under the table and initialised before its ShipItem is
                // used.
                if (cptShips >= shipsTable.GetChildrenControls().Count)
                {
                    Transform item = Instantiate(ShipItemPrefab) as Transform;
                    item.parent = shipsTable.transform;
                    item.name = "Ship" + cptShips;

                    item.GetComponent<AGEcontrol>().Init();

                    shipItem = item.GetComponent<ShipItem>();
                }
                else
                {
                    shipItem = shipsTable.GetChildrenControls()[cptShips].GetComponent<ShipItem>();
                }

                shipItem.AGEcontrol.Visible = true;
                shipItem.SetContent(fleet.Ships[i]);
                shipItem.AGEcontrol.TooltipClientData = shipItem.SimShip;
                // The tooltip key prefix depends on the ship's simulation tags, and the suffix is
                // the row index, so the third listed ship gets 'Ship:2' or 'EvacuationShip:2'.
                if (shipItem.SimShip.SimulationObject.Tags.Contains("ShipClassificationEvacuation"))
                {
                    shipItem.AGEcontrol.Tooltip = "EvacuationShip:" + cptShips;
                }
                else
                {
                    shipItem.AGEcontrol.Tooltip = "Ship:" + cptShips;
                }

                cptShips++;
            }
        }

        // Destroyed designs are appended starting at row cptShips.
        CreateShipItemReport(actorNum, shipsTable, shipCounts, ref cptShips, true);
    }

    protected override void ListFleetsContentReport(BattleStatistics battleStatistics, int actorNum, AGEcontrol shipsTable)
    {
        RefreshFleetsContent(battleStatistics, actorNum, shipsTable);
    }

    /// <summary>
    /// Fills a ship table from battle statistics rather than live ship health. Each recorded ship
    /// index with health above zero becomes a row. Losses are appended from ShipsLostByShipDesign
    /// instead of shipCounts.
    /// </summary>
    protected override void RefreshFleetsContent(BattleStatistics battleStatistics, int actorNum, AGEcontrol shipsTable)
    {
        shipCounts.Clear();

        for (int i = 0; i < shipsTable.GetChildrenControls().Count; i++)
        {
            shipsTable.GetChildrenControls()[i].Visible = false;
        }

        int cptShips = 0;
        foreach (KeyValuePair<Fleet, string> entry in battleStatistics.Encounter.Actors[actorNum].Fleets)
        {
            Fleet fleet = entry.Key;
            // NB: we iterate on ShipStatistics so that we only display last-known survived ships
            foreach (KeyValuePair<int, BattleStatistics.FleetStatistics.ShipStatistics> sh in battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex)
            {
                int shipIndex = sh.Key;
                // -1 stands for no recorded health and is skipped like a destroyed ship.
                float health = -1;
                if (battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex.ContainsKey(shipIndex))
                {
                    health = battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Health;
                }

                // we do not want to list the destroyed ships, that happens only at turn end 0.
                if (health <= 0)
                {
                    continue;
                }

                ShipItem shipItem;

                if (cptShips >= shipsTable.GetChildrenControls().Count)
                {
                    Transform item = Instantiate(ShipItemPrefab) as Transform;
                    item.parent = shipsTable.transform;
                    item.name = "Ship" + cptShips;

                    item.GetComponent<AGEcontrol>().Init();

                    shipItem = item.GetComponent<ShipItem>();
                }
                else
                {
                    shipItem = shipsTable.GetChildrenControls()[cptShips].GetComponent<ShipItem>();
                }

                shipItem.AGEcontrol.Visible = true;

                // If the recorded index still resolves to a ship in the live fleet, that ship is
                // shown with the recorded health. Otherwise, when the array is null, the index is
                // out of range or the slot is null, the statistics record alone describes the row.
                if (fleet.Ships != null &&
                    shipIndex >= 0 && shipIndex < fleet.Ships.Length && fleet.Ships[shipIndex] != null)
                {
                    shipItem.SetContent(fleet.Ships[shipIndex], health);
                    shipItem.AGEcontrol.TooltipClientData = shipItem.SimShip;
                    if (shipItem.SimShip.SimulationObject.Tags.Contains("ShipClassificationEvacuation"))
                    {
                        shipItem.AGEcontrol.Tooltip = "EvacuationShip:" + cptShips;
                    }
                    else
                    {
                        shipItem.AGEcontrol.Tooltip = "Ship:" + cptShips;
                    }
                }
                else
                {
                    shipItem.SetContent(
                        battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Design,
                        battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Health,
                        battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].HealthMax,
                        battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Level);
                    // In this branch the tooltip data is the actor's empire, and the tooltip key
                    // uses the destroyed prefixes with the design serial.
                    shipItem.AGEcontrol.TooltipClientData = battleStatistics.Encounter.Actors[actorNum].Empire;
                    if (Array.FindIndex(battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Design.Descriptors, name => name == "ShipClassificationEvacuation") != -1)
                    {
                        shipItem.AGEcontrol.Tooltip = "DestroyedEvacuationShip:" + battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Design.Serial;
                    }
                    else
                    {
                        shipItem.AGEcontrol.Tooltip = "DestroyedShip:" + battleStatistics.Fleets[actorNum].ShipStatisticsByShipIndex[shipIndex].Design.Serial;
                    }
                }

                cptShips++;
            }
        }

        // Loss counts come from the statistics and continue the row index after the listed ships.
        CreateShipItemReport(actorNum, shipsTable, battleStatistics.Fleets[actorNum].ShipsLostByShipDesign, ref cptShips, true);
    }

    /// <summary>
    /// Appends one row per design in dico, starting at controlIndex and advancing it once per row,
    /// and creates rows past the existing children. Each row shows the design, its count and the
    /// destroyed flag. Tooltips use the destroyed keys with the design serial whatever the flag is.
    /// </summary>
    protected override void CreateShipItemReport(int actorNum, AGEcontrol shipsTable, Dictionary<ShipDesign, int> dico, ref int controlIndex, bool destroyed)
    {
        foreach (KeyValuePair<ShipDesign, int> shipCount in dico)
        {
            ShipItem shipItem;

            if (controlIndex >= shipsTable.GetChildrenControls().Count)
            {
                Transform item = Instantiate(ShipItemPrefab) as Transform;
                item.parent = shipsTable.transform;
                item.name = "Ship" + controlIndex;

                item.GetComponent<AGEcontrol>().Init();

                shipItem = item.GetComponent<ShipItem>();
            }
            else
            {
                shipItem = shipsTable.GetChildrenControls()[controlIndex].GetComponent<ShipItem>();
            }

            shipItem.AGEcontrol.Visible = true;
            shipItem.SetContent(shipCount.Key, shipCount.Value, destroyed);
            if (Array.FindIndex(shipCount.Key.Descriptors, name => name == "ShipClassificationEvacuation") != -1)
            {
                shipItem.AGEcontrol.Tooltip = "DestroyedEvacuationShip:" + shipCount.Key.Serial;
            }
            else
            {
                shipItem.AGEcontrol.Tooltip = "DestroyedShip:" + shipCount.Key.Serial;
            }
            // The empire is taken from this panel's Encounter, not from any statistics object.
            shipItem.AGEcontrol.TooltipClientData = this.Encounter.Actors[actorNum].Empire;

            controlIndex++;
        }
    }

    /// <summary>
    /// Column 0 holds the player's stats and column 1 the general stats from the base builder.
    /// Column 2 holds the enemy's stats, from GetPlayerStats with the two actor numbers swapped.
    /// </summary>
    protected override void BuildReportStats(BattleReport.Result result, BattleStatistics battleStatistics, int playerNum, int enemyNum,
        out string[] statsColumns)
    {
        statsColumns = new string[3];

        BuildReportGeneralStats(result, battleStatistics, playerNum, enemyNum,
            out statsColumns[1]);

        statsColumns[0] = GetPlayerStats(battleStatistics, playerNum, enemyNum);
        statsColumns[2] = GetPlayerStats(battleStatistics, enemyNum, playerNum);
    }

    /// <summary>
    /// Builds one side's report text, one localized line per stat. Every path appends five lines:
    /// offense total, then two weapon lines and two defence lines. Efficiencies are averaged over
    /// the weapon classes that qualify and shown as rounded percentages.
    /// </summary>
    private string GetPlayerStats(BattleStatistics battleStatistics, int playerNum, int enemyNum)
    {
        // The $Number placeholder is replaced by the damage the other side received, which serves
        // as this side's total offense.
        global::AGEcontrol.Localiser.LocalizeString("%ReportOffenseTotalDamage", out format);
        format = format.Replace("$Number", battleStatistics.Fleets[enemyNum].Statistics.DamageReceived.ToString());

        string stats = format + "\n";

        float maxDamageCausedByWeapon = 0;
        StaticString mostDamageCausedByWeapon = null;
        float weaponsEfficiencyFactor = 0;
        int weaponsEfficiencyFactorCount = 0;
        float maxDamageTakenByDefence = 0;
        StaticString mostDamageTakenByDefence = null;
        float defencesEfficiencyFactor = 0;
        int defenceEfficiencyFactorCount = 0;

        // Walks this side's weapon classes. A class missing from the enemy's statistics counts
        // toward neither average.
        foreach (KeyValuePair<StaticString, BattleSimulation_Ship.Statistics> statisticsByWpnClass in battleStatistics.Fleets[playerNum].StatisticsByWeaponClass)
        {
            // Compute most efficient weapon class
            if ((statisticsByWpnClass.Value.DamageFired > 0) &&
                (battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass.ContainsKey(statisticsByWpnClass.Key)))
            {
                float damageReceivedByEnemyDef = battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[statisticsByWpnClass.Key].DamageReceived;
                // The best class must beat a running maximum that starts at 0, so if no class
                // dealt positive damage none is named and the no-best text is used.
                if (damageReceivedByEnemyDef > maxDamageCausedByWeapon)
                {
                    maxDamageCausedByWeapon = damageReceivedByEnemyDef;
                    mostDamageCausedByWeapon = statisticsByWpnClass.Key;
                }

                // For example, firing 200 with 150 received by the enemy adds 0.75; a second class
                // at 0.25 makes the average 0.5, shown as 50.
                weaponsEfficiencyFactor += damageReceivedByEnemyDef / statisticsByWpnClass.Value.DamageFired;
                weaponsEfficiencyFactorCount++;
            }

            // Compute most efficient enemy defense class
            if (battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass.ContainsKey(statisticsByWpnClass.Key) &&
                battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[statisticsByWpnClass.Key].DamageFired > 0)
            {
                float damageLost = statisticsByWpnClass.Value.DamageReceived;
                // Mitigation is what the enemy fired in this class minus what this side received
                // in it. For example, 100 fired and 40 received gives 60 and a factor of 0.6, and
                // the factor goes negative when more was received than fired.
                float damageMitigated = battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[statisticsByWpnClass.Key].DamageFired - damageLost;
                if (damageMitigated > maxDamageTakenByDefence)
                {
                    maxDamageTakenByDefence = damageMitigated;
                    mostDamageTakenByDefence = statisticsByWpnClass.Key;
                }

                defencesEfficiencyFactor += damageMitigated / battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[statisticsByWpnClass.Key].DamageFired;
                defenceEfficiencyFactorCount++;
            }
        }

        // Fill fleet weapons efficiency
        if (weaponsEfficiencyFactorCount > 0)
        {
            weaponsEfficiencyFactor /= weaponsEfficiencyFactorCount;

            global::AGEcontrol.Localiser.LocalizeString("%ReportWeaponsAverageEfficiencyFormat", out format);
            // For example, an average of 0.456 becomes 100 * 0.456 = 45.6, rounded to 46.
            format = format.Replace("$Number", Mathf.RoundToInt(100 * weaponsEfficiencyFactor).ToString());

            stats += format + "\n";

            // Display best weapon
            if (null != mostDamageCausedByWeapon)
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportBestWeaponFormat", out format);
                // The class name is localized through the key '%WeaponModule' + class + 'Title'.
                format = format.Replace("$Class", global::AGEcontrol.Localiser.LocalizeString("%WeaponModule" + (string)mostDamageCausedByWeapon + "Title"));
            }
            else
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportNoBestWeapon", out format);
            }

            stats += format + "\n";
        }
        else
        {
            // With no qualifying weapon class, the efficiency line and the best-weapon line both
            // use their no-weapon texts.
            global::AGEcontrol.Localiser.LocalizeString("%ReportWeaponsAverageEfficiencyNoWeapon", out format);

            stats += format + "\n";

            global::AGEcontrol.Localiser.LocalizeString("%ReportNoBestWeapon", out format);

            stats += format + "\n";
        }

        // Fill fleet defences efficiency
        if (defenceEfficiencyFactorCount > 0)
        {
            defencesEfficiencyFactor /= defenceEfficiencyFactorCount;

            global::AGEcontrol.Localiser.LocalizeString("%ReportDefensesAverageEfficiencyFormat", out format);
            format = format.Replace("$Number", Mathf.RoundToInt(100 * defencesEfficiencyFactor).ToString());

            stats += format + "\n";

            // Display best defense
            if (null != mostDamageTakenByDefence)
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportBestDefenseFormat", out format);
                // The defence class name uses the key '%DefenseModule' + class + 'Title'.
                format = format.Replace("$Class", global::AGEcontrol.Localiser.LocalizeString("%DefenseModule" + (string)mostDamageTakenByDefence + "Title"));
            }
            else
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportNoBestDefense", out format);
            }

            stats += format + "\n";
        }
        else
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportDefensesAverageEfficiencyNoDefense", out format);

            stats += format + "\n";

            global::AGEcontrol.Localiser.LocalizeString("%ReportNoBestDefense", out format);

            stats += format + "\n";
        }

        return stats;
    }

    /// <summary>
    /// Closes the base selection panel and then both choice panels.
    /// </summary>
    protected override void CloseSelectionModalPanel()
    {
        base.CloseSelectionModalPanel();

        FleetSortingChoicePanel.Hide(false);
        FleetTargetingChoicePanel.Hide(false);
    }

}
