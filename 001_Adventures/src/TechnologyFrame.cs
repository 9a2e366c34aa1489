/*
 * Draws one technology node of a radial research tree as a GUI control and turns a click on it
 * into a message to a recipient object. Init must run first, because it resolves the skin styles
 * and creates the line caches. LoadGame then places the frame on its ring and fills its title,
 * tooltip, up to two unlock icons and entries in a shared name-to-frame lookup map.
 * BuildDependencies runs once all frames are loaded and links their connectors. Refresh recomputes
 * the state colour, queue number and turns text. SpecificRender draws layers that depend on the
 * zoom given to SetZoomLevel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zoom = ResearchZoom;

//===========================================================================

public class TechnologyFrame : AGEcontrol
{
    /// <summary>
    /// Set by LoadGame; every other method reads its name, position, unlockables and dependencies.
    /// </summary>
    public Technology   SimuTechnology;

    /// <summary>
    /// Style names looked up in the base skin by Init; the resolved styles are kept in the private
    /// style fields below.
    /// </summary>
    public string       BackgroundStyle;
    public string       TitleStyle;
    public string       TurnsStyle;
    public string       OrderStyle;

    public Texture2D    FrameShadowImage;
    public Texture2D    FrameLightImage;
    public Texture2D    CircleImage;
    public Texture2D    CircleLightImage;
    public Texture2D    BuildOrderImage;
    public Texture2D    TechnoTurnsBackImage;

    /// <summary>
    /// Layout rectangles are offsets from the control's position; SpecificRender scales them by the
    /// render scale and adds them to that position.
    /// </summary>
    public Rect         CirclePos;
    public Rect         TechIconPos;
    public Rect         CircleLightPos;
    public Rect         BuildOrderPos;
    public Rect         PaneShadowPos;
    public Rect         PaneBackgroundPos;
    public Rect         TitlePos;
    public Rect         DurationPos;
    public Rect         PaneLightPos;
    /// <summary>
    /// Caps how many unlock icons a frame shows; every per-unlock array below is sized by it.
    /// </summary>
    public const int    MaxDiplayedUnlocks = 2;
    public Rect[]       UnlocksPos = new Rect[MaxDiplayedUnlocks];

    /// <summary>
    /// Indexed by the integer value of the technology state in Refresh, so each state's value must
    /// be a valid index here.
    /// </summary>
    public Color[]      StateColors = new Color[6];
    public Color        ShadowColor;
    /// <summary>
    /// Multiplies the alpha of the low-zoom pane background only; other layers use the combined
    /// alpha unchanged.
    /// </summary>
    public float        BackgroundAlpha;
    public Color        OverlightColor;

    /// <summary>
    /// On a completed click, CheckInputs sends OnActivateMethod to this object with the frame's
    /// game object as argument; nothing is sent if either is missing.
    /// </summary>
    public GameObject   OnActivateObject;
    public string       OnActivateMethod = string.Empty;
    /// <summary>
    /// LoadGame sets this to the technology name.
    /// </summary>
    public string       OnActivateData = string.Empty;

    /// <summary>
    /// LoadGame places it at the frame's position; BuildDependencies adds connection targets from
    /// prerequisite frames' connectors to it.
    /// </summary>
    public AGEcontrolConnector Connector;

    /// <summary>
    /// Refresh fills every slot with the empire, parallel to the unlock tooltips.
    /// </summary>
    public object[]     unlocksTooltipClientData = new object[MaxDiplayedUnlocks];

                        /// <summary>
                        /// defaultStyle keeps the style the base control started with, because
                        /// SpecificRender swaps baseStyle for each layer and must restore it.
                        /// </summary>
                        private GUIStyle defaultStyle;
                        private GUIStyle backgroundStyle;
                        private GUIStyle titleStyle;
                        private GUIStyle turnsStyle;
                        private GUIStyle orderStyle;

                        private Texture2D   technologyImage;
                        private Texture2D[] unlocksImage = new Texture2D[MaxDiplayedUnlocks];
                        /// <summary>
                        /// True only while the technology is in progress or queued; it gates the
                        /// order badge at low zoom.
                        /// </summary>
                        private bool        buildOrderVisible;
                        private string      technoText = string.Empty;
                        /// <summary>
                        /// The title, duration and order texts share the base control's single text
                        /// state. Each text's wrapped lines are copied here right after ForceText
                        /// so PrepareText can restore them at render time.
                        /// </summary>
                        private List<string> technoLines;
                        private string      buildOrderText = string.Empty;
                        private string      durationText = string.Empty;

                        private List<string> durationLines;
                        private List<string> orderLines;
                        private Color       stateColor;
                        private Zoom        currentZoom;
                        /// <summary>
                        /// Set only by a press while this control is active, so a release that
                        /// began elsewhere does nothing.
                        /// </summary>
                        private bool        clicked;
                        private string[]    unlocksTooltip = new string[MaxDiplayedUnlocks];
                        /// <summary>
                        /// Names of hidden unlockables gathered by LoadGame after an anomaly
                        /// placeholder; they are appended to that unlock's tooltip.
                        /// </summary>
                        private List<string> hiddenUnlocks;
                        /// <summary>
                        /// Scratch string shared by LoadGame and ConfigureUnlockable through a ref
                        /// parameter, so either can overwrite what the other left.
                        /// </summary>
                        private string      line;

    //-----------------------------------------------------------------------
    
    static public void ConfigureUnlockable(Technology simuTechnology,
                                           Technology.Unlockable unlockable,
                                           ref Texture2D unlockImage,
                                           ref string unlockTooltip,
                                           ref string line,
                                           IConstructibleElementDatatable constructibleElementDatatable,
                                           IGuiInfoDatatable guiInfoDatatable,
                                           Datatable<Module> moduleBase,
                                           Datatable<Hull> hullBase,
                                           IDatatable<BattleCard> battleCardBase,
                                           TechnologyFrame lookup,
                                           Dictionary<string, TechnologyFrame> lookupMap,
                                           List<string> hiddenUnlocks)
    {
        // Tries the datatables in a fixed order: constructible, module, hull, battle card, then
        // generic GUI info. The first match sets the icon and a "Kind:name" tooltip key, and maps
        // its localized upper-case title to the lookup frame. If nothing matches, it logs a
        // warning and clears the image, and the tooltip keeps whatever value it had.
        var constructibleElement = constructibleElementDatatable.GetValue(unlockable);
        if (constructibleElement != null)
        {
            unlockImage = AGEmanager.Instance.FindDynamicTexture(constructibleElement._GuiDatatableElement.Icon.Small, false);
            unlockTooltip = "Constructible:" + (string)constructibleElement.Name;
            AddLookup(Localiser.LocalizeString(constructibleElement._GuiDatatableElement.Title).ToUpper(), lookup, lookupMap);
        }
        else
        {
            var module = moduleBase.GetValue(unlockable);
            if (module != null)
            {
                unlockImage = AGEmanager.Instance.FindDynamicTexture(module._GuiDatatableElement.Icon.Small, false);
                unlockTooltip = "ShipModule:" + unlockable;
                AddLookup(Localiser.LocalizeString(module._GuiDatatableElement.Title).ToUpper(), lookup, lookupMap);
            }
            else
            {
                var hull = hullBase.GetValue(unlockable);
                if (hull != null)
                {
                    // Hulls start from their own GUI element but switch to the faction-specific
                    // one when a local player with an empire exists.
                    _GuiDatatableElement _GuiDatatableElement = hull._GuiDatatableElement;
                    ISessionService sessionService = _Services.GetService<ISessionService>();
                    Diagnostics.Assert(sessionService != null);
                    if(sessionService.LocalPlayer != null && sessionService.LocalPlayer.Empire != null){
                        _GuiDatatableElement = sessionService.LocalPlayer.Empire.DepartmentOfDefense.GetHullSpecificGuiElement(hull, sessionService.LocalPlayer.Faction);
                    }
                    unlockImage = AGEmanager.Instance.FindDynamicTexture(_GuiDatatableElement.Icon.Small, false);
                    unlockTooltip = "ShipHull:" + unlockable;
                    AddLookup(Localiser.LocalizeString(_GuiDatatableElement.Title).ToUpper(), lookup, lookupMap);
                }
                else
                {
                    var battleCard = battleCardBase.GetValue(unlockable);
                    if (battleCard != null)
                    {
                        unlockImage = AGEmanager.Instance.FindDynamicTexture(battleCard._GuiDatatableElement.Icon.Small, false);
                        unlockTooltip = "Battlecard:" + unlockable;
                        AddLookup(Localiser.LocalizeString(battleCard._GuiDatatableElement.Title).ToUpper(), lookup, lookupMap);
                    }
                    else
                    {
                        var infoElement = guiInfoDatatable.GetValue(unlockable);
                        if (infoElement != null)
                        {
                            // Writing line also changes the caller's line, since it is passed by
                            // reference.
                            line = unlockable.Name;

                            // The resource lookup is skipped when no resource datatable is
                            // registered, leaving resource null so the resource branch cannot
                            // match.
                            IImprovementElementDatatable improvementElementDatatable = _Datatables.GetDatatable<IImprovementElementDatatable>();
                            var resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
                            Resource resource = null;

                            if (resourceDatatable != null)
                            {
                                resource = resourceDatatable.GetValue(unlockable);
                            }

                            // Branch order matters. Name prefixes win over resource and
                            // improvement lookups. The exact name "ScienceVictory" is tested
                            // before the prefix, so it gets "ScienceVictory:dummy", while a name
                            // such as "ScienceVictory2" gets
                            // "ScienceVictoryUnlock:ScienceVictory2".
                            if (line.StartsWith("LuxuryExploitation"))
                            {
                                unlockTooltip = "LuxuryExploit:" + unlockable.Name + "," + simuTechnology.Name;
                            }
                            else if (line.StartsWith("PlanetAnomalyPlaceholder"))
                            {
                                unlockTooltip = "AnomalyReductionOptions:" + unlockable.Name;

                                // Appends the hidden names collected by LoadGame. For example,
                                // with hidden unlocks A and B the key becomes
                                // "AnomalyReductionOptions:PlanetAnomalyPlaceholder1,A,B".
                                for (int i = 0; i < hiddenUnlocks.Count; i++)
                                {
                                    unlockTooltip += "," + hiddenUnlocks[i];
                                }
                            } else if (line == "ScienceVictory")
                            {
                                unlockTooltip = "ScienceVictory:dummy";
                            }
                            
                            else if (line.StartsWith("ScienceVictory"))
                            {
                                unlockTooltip = "ScienceVictoryUnlock:" + unlockable.Name;
                            }
                            else if (line.StartsWith("Diplomacy"))
                            {
                                unlockTooltip = "DiplomaticOption:" + unlockable.Name;
                            }
                            else if (line.StartsWith("ShipQuality") || line.StartsWith("Colonize"))
                            {
                                unlockTooltip = "EmpireImprovement:" + unlockable.Name;
                            }
                            else if (resource != null)
                            {
                                // Only strategic resources get a tooltip here; for any other
                                // resource type the tooltip keeps its incoming value.
                                if (resource.Type == "StrategicResource")
                                {
                                    unlockTooltip = "StrategicReveal:" + unlockable.Name;
                                }
                                else if (resource.Type == "LuxuryResource")
                                {
                                }
                            }
                            else if (improvementElementDatatable != null && improvementElementDatatable.GetValue(unlockable) != null)
                            {
                                unlockTooltip = "EmpireImprovement:" + unlockable.Name;
                            }
                            else if (line.StartsWith("ModuleSpecial"))
                            {
                                unlockTooltip = "SpecialModule:" + unlockable.Name;
                            }
                            else
                            {
                                // Any GUI-info entry that no earlier test matched falls back to a
                                // "Temporary:" key.
                                unlockTooltip = "Temporary:" + unlockable.Name;
                            }

                            // The icon and lookup entry are set for every GUI-info match,
                            // whichever tooltip branch ran.
                            unlockImage = AGEmanager.Instance.FindDynamicTexture(infoElement.Icon.Small, false);
                            AddLookup(Localiser.LocalizeString(infoElement.Title).ToUpper(), lookup, lookupMap);
                        }
                        else
                        {
                            // Eventually report an error but don't show anything in the GUI
                            Diagnostics.LogWarning("Technology <" + simuTechnology.Name + "> unlocks <" + unlockable + "> which has no valid database entry.");
                            // A null image makes SpecificRender skip the slot and GetTooltip
                            // ignore it.
                            unlockImage = null;
                        }
                    }
                }
            }
        }
    }
    
    //-----------------------------------------------------------------------

    public override void Init()
    {
        // Runs at most once, and only once the base skin exists. Until then, the styles and the
        // three line caches used by LoadGame and Refresh stay unset.
        if (!initialised && (AGEcontrol.BaseSkin != null))
        {
            base.Init();
            technoLines = new List<string>();
            durationLines = new List<string>();
            orderLines = new List<string>();

            // Captures the style chosen by the base Init before render layers start swapping
            // baseStyle.
            defaultStyle = baseStyle;
            backgroundStyle = AGEcontrol.BaseSkin.GetStyle(BackgroundStyle);
            titleStyle = AGEcontrol.BaseSkin.GetStyle(TitleStyle);
            turnsStyle = AGEcontrol.BaseSkin.GetStyle(TurnsStyle);
            orderStyle = AGEcontrol.BaseSkin.GetStyle(OrderStyle);
        }
    }

    //-----------------------------------------------------------------------

    public override string GetTooltip(Vector2 cursor)
    {
        // Unlock rectangles are local, so each is shifted by the control's global position before
        // testing the cursor. For example, a global (100,50) with UnlocksPos[0] at (10,20,16,16)
        // gives a hit area of (110,70,16,16). Empty slots are skipped, and the frame's own tooltip
        // is returned otherwise.
        Rect globalPosition;
        base.ComputeGlobalPosition(out globalPosition);
        
        for (int i = 0; i < MaxDiplayedUnlocks; i++)
        {
            if (unlocksImage[i] != null)
            {
                Rect globalUnlockPosition = UnlocksPos[i];
                globalUnlockPosition.x += globalPosition.x;
                globalUnlockPosition.y += globalPosition.y;
                if (globalUnlockPosition.Contains(cursor))
                {
                    return unlocksTooltip[i];
                }
            }
        }

        return Tooltip;
    }

    public override void GetInteractionRect(out Rect interactionRect)
    {
        // At high and medium zoom only the circle is drawn, so the hit area keeps its origin but
        // shrinks to the circle's size. At low zoom the whole private position is used.
        interactionRect = base.GetPrivatePosition();

        if (currentZoom == Zoom.HIGH || currentZoom == Zoom.MEDIUM)
        {
            interactionRect.width = CirclePos.width;
            interactionRect.height = CirclePos.height;
        }
    }

    //-----------------------------------------------------------------------

    public override void CollectStyleTextures(ref AGEatlas atlas, AGEinteractionMode mode)
    {
        // Registers each assigned frame image in the atlas under this control's name; unassigned
        // images are skipped.
        base.CollectStyleTextures(ref atlas, mode);

        if (FrameShadowImage != null) 
        {
            atlas.AddTexture(FrameShadowImage, name);
        }

        if (FrameLightImage != null)
        {
            atlas.AddTexture(FrameLightImage, name);
        }

        if (CircleImage != null)
        {
            atlas.AddTexture(CircleImage, name);
        }

        if (CircleLightImage != null)
        {
            atlas.AddTexture(CircleLightImage, name);
        }

        if (BuildOrderImage != null)
        {
            atlas.AddTexture(BuildOrderImage, name);
        }

        if (TechnoTurnsBackImage != null)
        {
            atlas.AddTexture(TechnoTurnsBackImage, name);
        }
    }

    //-----------------------------------------------------------------------

    public override void CheckInputs(Vector2 cursor)
    {
        // Press and release are handled separately. A press on the active control arms clicked,
        // drops focus and queues LOSE_FOCUS. A later release on the still-active control queues
        // EXECUTED, processes the events, then sends the activation message. Any release after a
        // press disarms clicked, even if the cursor has left.
        base.CheckInputs(cursor);

        if (Input.GetMouseButtonDown(0))
        {
            if (ActiveControl == this)
            {
                clicked = true;
                ClearFocus();
                controlEvents.Enqueue(AGEEvent.LOSE_FOCUS);
            }
        }
        else if (Input.GetMouseButtonUp(0) && clicked)
        {
            if (ActiveControl == this)
            {
                if (OnActivateObject != null &&
                    !string.IsNullOrEmpty(OnActivateMethod))
                {
                    controlEvents.Enqueue(AGEEvent.EXECUTED);
                    ProcessEvents();
                    OnActivateObject.SendMessage(OnActivateMethod, gameObject);
                }
            }

            clicked = false;
        }
    }

    /// <summary>
    /// Disarms a pending press so the next mouse release does not activate this frame.
    /// </summary>
    public void ResetInteraction()
    {
        clicked = false;
    }
    
    //-----------------------------------------------------------------------

    public void LoadGame(Vector2 diskCenter, AGEcontrolConnector connector, float baseAngle,
                         float sectorAngle, float layerRadiusX, float layerRadiusY, float zoomFactor,
                         Technology tech, ILocalizationDatatable localisationDatatable, GameObject recipient, Dictionary<string, TechnologyFrame> lookupMap)
    {
        // The hidden-unlock list is recreated for each load, so nothing carries over from a
        // previous technology.
        SimuTechnology = tech;
        hiddenUnlocks = new List<string>();
        
        // The ring radius is the layer radius times the technology's layer Y plus 0.5. The angle
        // is the base angle plus one sector per X step. For example, layerRadiusX 100 and Y 2 give
        // a radius of 250.
        float scaledRadiusX = layerRadiusX * (SimuTechnology.Y + 0.5f);
        float scaledRadiusY = layerRadiusY * (SimuTechnology.Y + 0.5f);
        float actualAngle = baseAngle + sectorAngle * SimuTechnology.X;

        Vector2 offset = Vector2.zero;
        offset.x = CirclePos.width * 0.5f;
        offset.y = CirclePos.height * 0.5f;

        // The angle is turned into math convention by 90 minus angle, and y is subtracted because
        // screen y grows downward, so angle 0 sits straight above the centre. Half the circle size
        // is removed so the circle's centre, not its corner, lands on that point.
        Position.x = diskCenter.x + scaledRadiusX * Mathf.Cos((90.0f - actualAngle) * Mathf.Deg2Rad) - offset.x;
        Position.y = diskCenter.y - scaledRadiusY * Mathf.Sin((90.0f - actualAngle) * Mathf.Deg2Rad) - offset.y;

        OnActivateObject = recipient;
        OnActivateData = SimuTechnology.Name;
        Tooltip = "Technology:" + SimuTechnology.Name;

        // Icon and localized title come from the technology's GUI element.
        technologyImage = AGEmanager.Instance.FindDynamicTexture(SimuTechnology._GuiDatatableElement.Icon.Small, false);
        technoText = (StaticString)localisationDatatable.GetValue(SimuTechnology._GuiDatatableElement.Title);
        Text = technoText;
        // ForceText runs with the title rectangle as the private position, using the title style.
        // Its resulting textLines are copied into technoLines for SpecificRender.
        base.SetPrivatePosition(TitlePos);
        base.ForceText(technoText, titleStyle);
        CopyList(textLines, technoLines);
        // The frame is keyed by its upper-cased title. On a duplicate title the first frame stays
        // in the map and only a warning is logged.
        line = technoText.ToUpper();
        if (!lookupMap.ContainsKey(line.ToUpper()))
        {
            lookupMap.Add(line, this);
        }
        else
        {
            Diagnostics.LogWarning("The database contains already a technology bearing the name " + Text);
        }

        // The connector starts at the frame's own position so links drawn by BuildDependencies
        // join the frames.
        Connector = connector;
        ((AGEcontrol)Connector).Position.x = Position.x;
        ((AGEcontrol)Connector).Position.y = Position.y;

        // The datatables are fetched once here and passed to ConfigureUnlockable for every
        // unlockable.
        IConstructibleElementDatatable constructibleDatatable = (IConstructibleElementDatatable)_Datatables.GetDatatable<IConstructibleElementDatatable>();
        IGuiInfoDatatable guiInfoDatatable = (IGuiInfoDatatable)_Datatables.GetDatatable<IGuiInfoDatatable>();
        Datatable<Module> moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        Datatable<Hull> hullDatatable = _Datatables.GetDatatable<HullDatatable>();
        IDatatable<BattleCard> battleCardDatatable = _Datatables.GetDatatable<IDatatable<BattleCard>>();
        // Configures displayed unlocks
        int unlocksCount = 0;
        // Scans until every unlockable is seen or both slots are filled. Hidden entries never take
        // a slot, but fake ones do. A fake anomaly placeholder first collects the consecutive
        // hidden entries after it. For example, [fake PlanetAnomalyPlaceholder, hidden A, hidden
        // B, C] yields hiddenUnlocks A,B, and C takes the second slot.
        for (int i = 0; i < SimuTechnology.Unlockables.Length && unlocksCount < MaxDiplayedUnlocks; i++)
        {
            Technology.Unlockable unlockable = SimuTechnology.Unlockables[i];
            if (unlockable.AccessAttribute == Technology.Unlockable.Access.Hidden) // Hidden unlockable
            {
                continue;
            }
            if (unlockable.AccessAttribute == Technology.Unlockable.Access.Fake)// Fake unlockable
            {
                line = unlockable.Name;
                if (line.StartsWith("PlanetAnomalyPlaceholder"))
                {
                    hiddenUnlocks.Clear();
                    int j = i + 1;
                    while (j < SimuTechnology.Unlockables.Length)
                    {
                        if (SimuTechnology.Unlockables[j].AccessAttribute == Technology.Unlockable.Access.Hidden)
                        {
                            hiddenUnlocks.Add(SimuTechnology.Unlockables[j].Name.ToString());
                            j++;
                        }
                        else
                        {
                            // Stops at the first visible entry, so only hidden entries directly
                            // after the placeholder are collected.
                            j = SimuTechnology.Unlockables.Length;
                        }
                    }
                }
            }
            {
                ConfigureUnlockable(SimuTechnology, unlockable,
                                ref unlocksImage[unlocksCount], ref unlocksTooltip[unlocksCount], ref line,
                                constructibleDatatable, guiInfoDatatable, moduleDatatable, hullDatatable, battleCardDatatable, this, lookupMap, hiddenUnlocks);
                unlocksCount++;
            }
        }

        // Clears unused slots so images and tooltips from an earlier load are neither drawn nor
        // hit-tested.
        for (; unlocksCount < MaxDiplayedUnlocks; unlocksCount++)
        {
            unlocksImage[unlocksCount] = null;
            unlocksTooltip[unlocksCount] = string.Empty;
        }
    }

    //-----------------------------------------------------------------------

    static private void AddLookup(string title, TechnologyFrame lookup, Dictionary<string, TechnologyFrame> lookupMap)
    {
        // A null lookup frame skips registration. On a duplicate title the first frame stays in
        // the map and a warning is logged.
        if (lookup != null)
        {
            if (!lookupMap.ContainsKey(title))
            {
                lookupMap.Add(title, lookup);
            }
            else
            {
                Diagnostics.LogWarning("The database already contains an element named " + title);
            }
        }
    }

    //-----------------------------------------------------------------------

    public void BuildDependencies(List<TechnologyFrame> framesList)
    {
        // Needs every frame already loaded, since it reads the other frames' technologies and
        // connectors. For each dependency name, the first frame with that technology links its
        // connector to this one. An unmatched name triggers a warning only when the technology
        // datatable also lacks it.
        for (int i = 0; i < SimuTechnology.TechnologiesDependencies.Length; i++)
        {
            bool found = false;

            for (int j = 0; j < framesList.Count; j++)
            {
                if (framesList[j].SimuTechnology.Name == SimuTechnology.TechnologiesDependencies[i])
                {
                    framesList[j].Connector.AddConnectionTarget(Connector);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                ITechnologyElementDatatable technologyElementDatatable = (ITechnologyElementDatatable)_Datatables.GetDatatable<ITechnologyElementDatatable>();
                if (null == technologyElementDatatable.GetValue(SimuTechnology.TechnologiesDependencies[i]))
                {
                    Diagnostics.LogWarning("Technology <" + SimuTechnology.Name + "> references an unknow technology <" + SimuTechnology.TechnologiesDependencies[i] + ">");
                }
            }
        }
    }

    //-----------------------------------------------------------------------

    public void SetZoomLevel(Zoom newZoom)
    {
        currentZoom = newZoom;
    }

    //-----------------------------------------------------------------------

    public void Refresh(DepartmentOfScience departmentOfScience, ILocalizationDatatable localisationDatatable)
    {
        // The technology's state drives the badge, the duration text and the tint; the empire
        // becomes tooltip data for the frame and each unlock slot.
        Technology.State state = departmentOfScience.GetTechnologyState(SimuTechnology);
        TooltipClientData = departmentOfScience.Empire;

        for (int i = 0; i < MaxDiplayedUnlocks; i++)
        {
            unlocksTooltipClientData[i] = departmentOfScience.Empire;
        }

        if (state == Technology.State.InProgress || state == Technology.State.Queued)
        {
            buildOrderVisible = true;
            CustomStyle = OrderStyle;
            // The queue index starts at zero, so one is added for display: the head of the queue
            // shows "1".
            buildOrderText = (departmentOfScience.Queue.GetIndex(SimuTechnology) + 1).ToString();
            // Formatted with the order style, and its lines are cached for the low-zoom badge.
            base.ForceText(buildOrderText, orderStyle);
            CopyList(textLines, orderLines);
        }
        else
        {
            buildOrderVisible = false;
        }

        if (state == Technology.State.Researched)
        {
            // Technology is researched
            Localiser.LocalizeString("%ResearchCompleteTitle", out durationText);
        }
        else if (state == Technology.State.Forbidden)
        {
            // Technology is forbidden
            Localiser.LocalizeString("%ResearchForbiddenTitle", out durationText);
        }
        else
        {
            // Select the proper string %Turn or %Turns
            Localiser.LocalizeString("%ResearchTurnsFormat", out durationText);
            // The turn cost replaces $RemainingTurns. $Turns becomes the plural title only above
            // one turn, so a cost of 3 uses %TurnsTitle and 1 or less uses %TurnTitle.
            int remainingTurns = departmentOfScience.GetTechnologyTurnCost(SimuTechnology);
            durationText = durationText.Replace("$RemainingTurns", remainingTurns.ToString());
            if (remainingTurns > 1)
            {
                // Technology costs more than one turn to complete
                durationText = durationText.Replace("$Turns", (StaticString)localisationDatatable.GetValue("%TurnsTitle"));
            }
            else
            {
                // Technology costs one turn
                durationText = durationText.Replace("$Turns", (StaticString)localisationDatatable.GetValue("%TurnTitle"));
            }
        }

        CustomStyle = OrderStyle;
        // Formatted with the turns style and cached in durationLines for the low-zoom pane.
        base.ForceText(durationText, turnsStyle);
        CopyList(textLines, durationLines);

        // Casts the state to an index into StateColors; the tint is reused for the circle, pane
        // background and order badge.
        stateColor = StateColors[(int)state];
    }

    //-----------------------------------------------------------------------

    private void CopyList(List<string> src,
                          List<string> dest)
    {
        // Clears the target and copies item by item; both lists stay separate instances.
        dest.Clear();

        for (int i = 0; i < src.Count; i++)
        {
            dest.Add(src[i]);
        }
    }

    //-----------------------------------------------------------------------

    private void PrepareText(List<string> specLines, string text)
    {
        // Restores one text's string, resets the per-line character counter and puts its cached
        // lines back into textLines, so the next RenderText draws that text.
        Text = text;

        base.SetPrivateText(text);

        CurrentCharInLine = 0;
        CopyList(specLines, textLines);
    }

    //-----------------------------------------------------------------------

    protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha)
    {
        // Every layer resets RenderPosition to the saved master rectangle, then adds its scaled
        // offset and size. For example, master x 200, offset x 10 and scale 1.5 give x 215.
        Rect masterPosition = renderInfo.RenderPosition;

        baseStyle = defaultStyle;

        // Only low zoom draws the full pane, in this order: shadow, tinted background, title,
        // duration, unlock icons, then the light overlay on top.
        if (currentZoom == Zoom.LOW)
        {
            renderInfo.RenderPosition.x = masterPosition.x + PaneShadowPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y = masterPosition.y + PaneShadowPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = PaneShadowPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = PaneShadowPos.height * renderInfo.Scale;

            SetPrivateImage(FrameShadowImage);

            RenderImage(renderInfo, combinedColor * ShadowColor, combinedAlpha);

            baseStyle = backgroundStyle;

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += PaneBackgroundPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += PaneBackgroundPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = PaneBackgroundPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = PaneBackgroundPos.height * renderInfo.Scale;

            // The background combines the state tint with BackgroundAlpha, so it fades
            // independently of the other layers.
            RenderBackground(renderInfo, combinedColor * stateColor, combinedAlpha * BackgroundAlpha);
            
            baseStyle = titleStyle;

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += TitlePos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += TitlePos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = TitlePos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = TitlePos.height * renderInfo.Scale;

            // Each text is restored before it is drawn, because the title, duration and order
            // texts share one text state.
            PrepareText(technoLines, technoText);

            RenderBackground(renderInfo, combinedColor, combinedAlpha);

            RenderText(renderInfo, combinedColor, combinedAlpha);

            baseStyle = turnsStyle;

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += DurationPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += DurationPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = DurationPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = DurationPos.height * renderInfo.Scale;

            PrepareText(durationLines, durationText);

            RenderBackground(renderInfo, combinedColor, combinedAlpha);

            RenderText(renderInfo, combinedColor, combinedAlpha);
            baseStyle = defaultStyle;

            // Only slots with an image are drawn, which matches the slots GetTooltip tests.
            for (int i = 0; i < MaxDiplayedUnlocks; i++)
            {
                if (unlocksImage[i] != null)
                {
                    renderInfo.RenderPosition = masterPosition;
                    renderInfo.RenderPosition.x += UnlocksPos[i].x * renderInfo.Scale;
                    renderInfo.RenderPosition.y += UnlocksPos[i].y * renderInfo.Scale;
                    renderInfo.RenderPosition.width = UnlocksPos[i].width * renderInfo.Scale;
                    renderInfo.RenderPosition.height = UnlocksPos[i].height * renderInfo.Scale;

                    SetPrivateImage(unlocksImage[i]);

                    RenderImage(renderInfo, combinedColor, combinedAlpha);
                }
            }

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += PaneLightPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += PaneLightPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = PaneLightPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = PaneLightPos.height * renderInfo.Scale;
      
            SetPrivateImage(FrameLightImage);

            RenderImage(renderInfo, combinedColor * OverlightColor, combinedAlpha);
        }

        // The circle is drawn at every zoom, tinted by the state colour.
        baseStyle = defaultStyle;

        renderInfo.RenderPosition = masterPosition;
        renderInfo.RenderPosition.x += CirclePos.x * renderInfo.Scale;
        renderInfo.RenderPosition.y += CirclePos.y * renderInfo.Scale;
        renderInfo.RenderPosition.width = CirclePos.width * renderInfo.Scale;
        renderInfo.RenderPosition.height = CirclePos.height * renderInfo.Scale;

        SetPrivateImage(CircleImage);
        RenderImage(renderInfo, combinedColor * stateColor, combinedAlpha);

        // The technology icon and the circle highlight are hidden at high zoom.
        if (currentZoom == Zoom.MEDIUM ||
            currentZoom == Zoom.LOW)
        {
            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += TechIconPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += TechIconPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = TechIconPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = TechIconPos.height * renderInfo.Scale;

            SetPrivateImage(technologyImage);
            RenderImage(renderInfo, combinedColor, combinedAlpha);

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += CircleLightPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += CircleLightPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = CircleLightPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = CircleLightPos.height * renderInfo.Scale;

            SetPrivateImage(CircleLightImage);
            RenderImage(renderInfo, combinedColor, combinedAlpha);
        }

        // The order badge appears only at low zoom, and only when Refresh found the technology in
        // progress or queued.
        if (currentZoom == Zoom.LOW && buildOrderVisible)
        {
            baseStyle = orderStyle;

            renderInfo.RenderPosition = masterPosition;
            renderInfo.RenderPosition.x += BuildOrderPos.x * renderInfo.Scale;
            renderInfo.RenderPosition.y += BuildOrderPos.y * renderInfo.Scale;
            renderInfo.RenderPosition.width = BuildOrderPos.width * renderInfo.Scale;
            renderInfo.RenderPosition.height = BuildOrderPos.height * renderInfo.Scale;

            RenderBackground(renderInfo, combinedColor * stateColor, combinedAlpha);

            PrepareText(orderLines, buildOrderText);
            RenderText(renderInfo, combinedColor * stateColor, combinedAlpha);
        }
    }
}
