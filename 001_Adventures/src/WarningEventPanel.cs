/*
 * Shows warning notifications and configures their event icons. Load lists the message subjects
 * this panel handles. Refresh switches on the current message's subject to choose a title and fill
 * a localized description. It parses the comma-separated message body for indices, names and
 * amounts, and substitutes $ placeholders. Empire names are wrapped in the empire's colour key and
 * closed with #REVERT#. ConfigureEventIcon runs the base setup first and, only when that succeeds,
 * sets a tooltip and caption for each subject.
 */
using System;
using UnityEngine;
using static AGEcontrol;

public class WarningEventPanel : EventPanel
{
	#region Serializable fields

	public AGEformAnchor DescriptionBackdropAnchor;
	public AGEcontrol WarningEventDescription;
	public Texture2D CaptionBankrouteTexture;
	public Texture2D CaptionMissingTechnologyTexture;
	public Texture2D CaptionVictoryProgressNotificationTexture;
	#endregion

	#region Methods

	public override void Load()
	{
		base.Load();
		// Subjects listed here match the cases in Refresh. ConfigureEventIcon has no case for
		// Event.RallyPointNoPath, so that icon keeps only the base setup.
		EventTypes = new string[] { "Event.EndTurnWarningBankroute",
                                    "Event.EndTurnWarningTechnologyMissing",
										"Event.RetreatWarningFleetDestroyed",
										"Event.WarningInvasionStarted",
										"Event.WarningDeclareWar",
									"Event.WarningNoSystemToExplore",
									"Event.WarningUpgradeShipUnderConstruction",
									"Event.VictoryProgressNotification",
									"Event.SystemRecycled",
									"Event.SystemRazed",
									"Event.RallyPointNoPath"};
	}

	//virtual function to redefine in case a panel has a more complex behavior
	public override void Refresh()
	{
		Diagnostics.Assert(CurrentEvent != null);
		Diagnostics.Assert(CurrentEvent.Message != null);

		// Default title; cases that set their own title overwrite it.
		PanelTitle.Text = "%WarningEventTitle";

        switch (CurrentEvent.Message.Subject)
        {
            case "Event.EndTurnWarningBankroute":
                float balance = 0;
                float loss = 0;
                // The body is "balance,loss"; any other field count leaves both at 0.
                string[] args = CurrentEvent.Message.Body.Split(',');
                if (args.Length == 2)
                {
                    balance = float.Parse(args[0]);
                    loss = float.Parse(args[1]);
                }
                // Localizing writes straight into the description's Text, which the next lines
                // then edit in place.
                Localiser.LocalizeString("%WarningBankrouteFormat", out WarningEventDescription.Text);
                // FormatGui floors, so a body of "120.7,30" shows 120 and 30, each followed
                // directly by the money symbol.
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Balance", GuiHelpers.FormatGui(balance) + AGEmanager.Instance.FetchSymbol("Money"));
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Loss", GuiHelpers.FormatGui(loss) + AGEmanager.Instance.FetchSymbol("Money"));
                break;
            case "Event.EndTurnWarningTechnologyMissing":
                WarningEventDescription.Text = "%WarningTechnologyMissingTitle";
                break;
            case "Event.RetreatWarningFleetDestroyed":
                PanelTitle.Text = "%WarningRetreatFailedTitle";
                WarningEventDescription.Text = "%WarningFleetDestroyedTitle";
                break;
            case "Event.WarningInvasionStarted":
                Localiser.LocalizeString("%WarningInvasionStartedTitle", out PanelTitle.Text);
                // Both texts are localized before the game service check, so an early return still
                // leaves them set, with placeholders unreplaced.
                Localiser.LocalizeString("%WarningInvasionStartedDescription", out WarningEventDescription.Text);

                // Get services.
                IGameService gameService = _Services.GetService<IGameService>();
                if (gameService == null)
                {
                    Diagnostics.LogWarning("[WarningEventPanel] Refresh : gameservice is null");
                    return;
                }

                int empireIndex = 0;
                int systemsIndex = 0;
                Empire empire = null;
                StarSystem starsystem = null;
                // The body gives the system index first, then the empire index: "5,2" names star
                // system 5 and empire 2.
                string[] gameArgs = CurrentEvent.Message.Body.Split(',');

                if (gameArgs.Length == 2)
                {
                    systemsIndex = int.Parse(gameArgs[0]);
                    // Both indices are parsed and used directly as array positions.
                    starsystem = gameService.Game.Galaxy.StarSystems[systemsIndex];

                    empireIndex = int.Parse(gameArgs[1]);
                    empire = gameService.Game.Galaxy.Empires[empireIndex];

					if (starsystem != null && empire != null)
                    {           
                    	string color = string.Empty;
                    	AGEutils.ColorToHexaKey(empire.Color, out color);

                        // The colour key opens the tint and #REVERT# closes it, so only the empire
                        // name is coloured.
                        WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Empire", color + GuiHelpers.GetEmpireName(empire.Player, empire.Player.Faction) + "#REVERT#");
                        WarningEventDescription.Text = WarningEventDescription.Text.Replace("$System", Localiser.LocalizeString(starsystem.LocalizedName));
                    }
                }
                
                break;
            case "Event.WarningDeclareWar":
                Localiser.LocalizeString("%WarningDeclareWarTitle", out PanelTitle.Text);
                Localiser.LocalizeString("%WarningDeclareWarDescription", out WarningEventDescription.Text);

                IGameService gameService2 = _Services.GetService<IGameService>();
                if (gameService2 == null)
                {
                    Diagnostics.LogWarning("[WarningEventPanel] Refresh : gameservice is null");
                    return;
                }

                Empire instigatorEmpire = null;
                // From holds the instigating empire's index. It is range-checked, so an invalid
                // sender leaves $Empire unreplaced rather than being used as an array index.
                if (CurrentEvent.Message.From > -1 && CurrentEvent.Message.From < gameService2.Game.Galaxy.Empires.Length)
                {
                    instigatorEmpire = gameService2.Game.Galaxy.Empires[CurrentEvent.Message.From];
                }
                
                if (instigatorEmpire != null)
                {
                   string color = string.Empty;
                   AGEutils.ColorToHexaKey(instigatorEmpire.Color, out color); 

                   WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Empire", color + GuiHelpers.GetEmpireName(instigatorEmpire.Player, instigatorEmpire.Player.Faction) + "#REVERT#");
                }
                
                break;

            case "Event.WarningNoSystemToExplore":
                PanelTitle.Text = "%WarningNoSystemToExploreTitle";

                IGameService gameService4 = _Services.GetService<IGameService>();
                if (gameService4 == null)
                {
                    Diagnostics.LogWarning("[WarningEventPanel] Refresh : gameservice is null");
                    return;
                }

                Empire instigatorEmpireNoSystemToExplore = null;
                if (CurrentEvent.Message.From > -1 && CurrentEvent.Message.From < gameService4.Game.Galaxy.Empires.Length)
                {
                    instigatorEmpireNoSystemToExplore = gameService4.Game.Galaxy.Empires[CurrentEvent.Message.From];
                }

                // Without a valid sender, only the title is set for this case.
                if (instigatorEmpireNoSystemToExplore != null)
                {
                    Fleet fleetWithoutExplorationOrder = null;
                    string fleetToShowName = string.Empty;

                    // The body is "fleetIndex,fleetName"; the name is the fallback when no fleet
                    // remains at that index.
                    string[] gameArgsNoSystemToExplore = CurrentEvent.Message.Body.Split(',');
                    if (gameArgsNoSystemToExplore.Length == 2)
                    {
                        int fleetIndexWithoutExplorationOrder = int.Parse(gameArgsNoSystemToExplore[0]);
                        fleetWithoutExplorationOrder = instigatorEmpireNoSystemToExplore.DepartmentOfDefense.Fleets[fleetIndexWithoutExplorationOrder];
                        if (fleetWithoutExplorationOrder == null)
                        {
                            fleetToShowName = gameArgsNoSystemToExplore[1];
                        }
                        else
                        {
                            fleetToShowName = fleetWithoutExplorationOrder.Name;
                        }
                    }

                    // A fleet in orbit names its orbit, and a fleet without an orbit gets the
                    // transit text. A missing fleet, or a body without two fields, gets the
                    // destroyed-fleet text.
                    if (fleetWithoutExplorationOrder != null)
                    {
                        if (fleetWithoutExplorationOrder.Orbit != null)
                        {
                            Localiser.LocalizeString("%WarningNoSystemToExploreDescription", out WarningEventDescription.Text);
                            WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Orbit", fleetWithoutExplorationOrder.Orbit.LocalizedName);
                        }
                        else
                        {
                            Localiser.LocalizeString("%WarningNoSystemToExploreTransitDescription", out WarningEventDescription.Text);
                        }
                    }
                    else
                    {
                        Localiser.LocalizeString("%WarningNoSystemToExploreDestroyedFleetDescription", out WarningEventDescription.Text);
                    }

                    // Applied after any of the three descriptions, since each may contain
                    // $FleetName; with a malformed body the name is empty.
                    WarningEventDescription.Text = WarningEventDescription.Text.Replace("$FleetName", fleetToShowName);
                }

                break;

            case "Event.WarningUpgradeShipUnderConstruction":
                Localiser.LocalizeString("%WarningUpgradeShipUnderConstructionTitle", out PanelTitle.Text);
                Localiser.LocalizeString("%WarningUpgradeShipUnderConstructionDescription", out WarningEventDescription.Text);

                IGameService gameService5 = _Services.GetService<IGameService>();
                if (gameService5 == null)
                {
                    Diagnostics.LogWarning("[WarningEventPanel] Refresh : gameservice is null");
                    return;
                }

                Empire instigatorEmpireUpgradeShipWarning = null;
                if (CurrentEvent.Message.From > -1 && CurrentEvent.Message.From < gameService5.Game.Galaxy.Empires.Length)
                {
                    instigatorEmpireUpgradeShipWarning = gameService5.Game.Galaxy.Empires[CurrentEvent.Message.From];
                }

                // The body is "shipModelID,count".
                string[] args5 = CurrentEvent.Message.Body.Split(',');

                if (args5.Length == 2 && instigatorEmpireUpgradeShipWarning != null)
                {
                    uint shipModelID = System.Convert.ToUInt32(args5[0]);
                    int count = 1;
                    int.TryParse(args5[1], out count);

					// Placeholders are replaced on the first design whose Model matches, so later
					// matches find nothing left to replace. The new design name is the localized
					// name with ModelRevision appended.
					for (int i = 0; i < instigatorEmpireUpgradeShipWarning.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
					{
						ShipDesign shipDesign = instigatorEmpireUpgradeShipWarning.DepartmentOfDefense.AvailableShipDesigns[i];
						if (shipDesign.Model == shipModelID)
						{
							WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Count", count.ToString());
							WarningEventDescription.Text = WarningEventDescription.Text.Replace("$OldShipDesign", shipDesign.LocalizedName);
							WarningEventDescription.Text = WarningEventDescription.Text.Replace("$NewShipDesign", shipDesign.LocalizedName + " " + shipDesign.ModelRevision);
						}
					}

                }
           
                break;
			case "Event.VictoryProgressNotification":
				// The body is "empireIndex,textSuffix", and the suffix selects the body key. For
				// "2,1", the local player's own empire gets %EventVictoryProgressText1; any other
				// empire gets %EventOpponentVictoryProgressText1.
				string[] args3 = CurrentEvent.Message.Body.Split(',');

				if (args3.Length == 2)
				{
					IGameService gameService3 = _Services.GetService<IGameService>();
					Diagnostics.Assert(null != gameService3);

					ISessionService sessionService4 = _Services.GetService<ISessionService>();
					Diagnostics.Assert(null != sessionService4);

					Empire empireEVPN = gameService3.Game.Galaxy.Empires[int.Parse(args3[0])];
					Diagnostics.Assert(null != empireEVPN);

					string titlePath = "%EventOpponentVictoryProgressTitle";
					string bodyPath = "%EventOpponentVictoryProgressText" + args3[1];

					// Compares empire indices; the local player's own progress uses the
					// non-opponent title and text keys.
					if (empireEVPN.Index == sessionService4.LocalPlayer.Empire.Index)
					{
						titlePath = "%EventVictoryProgressTitle";
						bodyPath = "%EventVictoryProgressText" + args3[1];
					}

					Localiser.LocalizeString(titlePath, out PanelTitle.Text);
					Localiser.LocalizeString(bodyPath, out WarningEventDescription.Text);

					string color = string.Empty;
					AGEutils.ColorToHexaKey(empireEVPN.Color, out color);

					WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Empire", color + GuiHelpers.GetEmpireName(empireEVPN.Player, empireEVPN.Player.Faction) + "#REVERT#");
				}
				break;

			case "Event.SystemRecycled":
				// The body is "systemName,dust", and the system name is inserted as given, without
				// localizing it.
				string[] args7 = CurrentEvent.Message.Body.Split(',');
				Diagnostics.Assert(args7.Length == 2);
				float dust = 0;
				Diagnostics.Assert(float.TryParse(args7[1], out dust));
                
				Localiser.LocalizeString("%EventSystemRecycledTitle", out PanelTitle.Text);
				// Title and description both receive the same raw system name for $System.
				PanelTitle.Text = PanelTitle.Text.Replace("$System", args7[0]);

                Localiser.LocalizeString("%EventSystemRecycledDescription", out WarningEventDescription.Text);
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$System", args7[0]);
                // Unlike the bankrupt warning, a space separates the floored dust amount from the
                // money symbol.
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Dust", GuiHelpers.FormatGui(dust) + " " + AGEmanager.Instance.FetchSymbol("Money"));

                break;
            case "Event.SystemRazed":
                // The body is just the system name.
                string[] args8 = CurrentEvent.Message.Body.Split(',');
                Diagnostics.Assert(args8.Length == 1);

                Localiser.LocalizeString("%EventSystemRazedTitle", out PanelTitle.Text);
                PanelTitle.Text = PanelTitle.Text.Replace("$System", args8[0]);

                Localiser.LocalizeString("%EventSystemRazedDescription", out WarningEventDescription.Text);
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$System", args8[0]);
                break;
            case "Event.RallyPointNoPath":
                // The body is just the fleet name, inserted as given.
                string[] args9 = CurrentEvent.Message.Body.Split(',');
                Diagnostics.Assert(args9.Length == 1);

                PanelTitle.Text = "%EventRallyPointNoPathTitle";

                Localiser.LocalizeString("%EventRallyPointNoPathDescription", out WarningEventDescription.Text);
                WarningEventDescription.Text = WarningEventDescription.Text.Replace("$Fleet", args9[0]);

                break;
        }
	}


    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        // The base decides whether this message gets an icon at all; the subject-specific settings
        // apply only after it accepts.
        if (base.ConfigureEventIcon(eventIcon, eventMessage))
        {
            // Defaults for every subject: caption group hidden and caption icon shown. Only the
            // bankrupt, missing-technology and victory-progress cases show the group.
            eventIcon.CaptionGroup.Visible = false;
            eventIcon.CaptionIcon.Visible = true;

            switch (eventMessage.Subject)
            {
                case "Event.EndTurnWarningBankroute":
                    eventIcon.CaptionGroup.Visible = true;
                    eventIcon.ConfigureTooltip("%WarningBankrouteTooltipTitle");
                    // The texture is looked up by the assigned asset's name through AGEmanager.
                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionBankrouteTexture.name);
                    break;
                case "Event.EndTurnWarningTechnologyMissing":
                    eventIcon.CaptionGroup.Visible = true;
                    eventIcon.ConfigureTooltip("%WarningTechnologyMissingTooltipTitle");
                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionMissingTechnologyTexture.name);
                    break;
                case "Event.RetreatWarningFleetDestroyed":
                    eventIcon.ConfigureTooltip("%WarningRetreatFailedTooltipTitle");
                    break;
                case "Event.WarningInvasionStarted":
                    eventIcon.ConfigureTooltip("%WarningInvasionStartedTooltipTitle");
                    break;
                case "Event.WarningDeclareWar":
                    eventIcon.ConfigureTooltip("%WarningDeclareWarTooltipTitle");
                    break;
                case "Event.WarningNoSystemToExplore":
                    eventIcon.ConfigureTooltip("%WarningNoSystemToExploreTooltipTitle");
                    break;
                case "Event.WarningUpgradeShipUnderConstruction":
                    eventIcon.ConfigureTooltip("%WarningUpgradeShipUnderConstructionTooltipTitle");
                    break;
                case "Event.VictoryProgressNotification":

                    string[] args = eventMessage.Body.Split(',');

                    // A malformed body skips this block, leaving only the defaults set above.
                    if (args.Length == 2)
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);

                        ISessionService sessionService = _Services.GetService<ISessionService>();
                        Diagnostics.Assert(null != sessionService);

                        Empire empire1P = gameService.Game.Galaxy.Empires[int.Parse(args[0])];
                        Diagnostics.Assert(null != empire1P);

                        // Uses the same local-versus-opponent test as Refresh, so the tooltip
                        // matches the panel title.
                        if (empire1P.Index == sessionService.LocalPlayer.Empire.Index)
                        {
                            eventIcon.ConfigureTooltip("%EventVictoryProgressTitle");
                        }
                        else
                        {
                            eventIcon.ConfigureTooltip("%EventOpponentVictoryProgressTitle");
                        }

                        eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionVictoryProgressNotificationTexture.name);
                        eventIcon.CaptionIcon.Visible = true;
                        eventIcon.CaptionGroup.Visible = true;
                    }
                    break;
                case "Event.SystemRecycled":
                    eventIcon.ConfigureTooltip("%WarningSystemRecycledTooltipTitle");
                    break;
                case "Event.SystemRazed":
                    eventIcon.ConfigureTooltip("%WarningSystemRazedTooltipTitle");
                    break;
            }
            // Returns true only when the base accepted the message; otherwise the icon is left
            // untouched here.
            return true;
        }
        return false;
    }

	#endregion
}
