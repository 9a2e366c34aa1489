/*
 * Draws a compact label for one star system on the galaxy map. SetContent queries the star system,
 * the local player's empire and the game settings once, then caches what the label shows: name,
 * tint colors, planet dots, resource icons, population and hangar digits, construction and
 * overproduction fractions, invasion turns, and exploration and wonder flags. SpecificRender reads
 * those cached fields, plus the public layout Rects and textures, and draws each block at its
 * offset. Static transparency values gate each block and are shared by every label. GetTooltip
 * reuses the resource-row layout to find the resource under the cursor. Init must run before
 * SetContent, because it fetches the services and allocates the buffers that SetContent fills.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using UnityEngine;


/// <summary>
/// One instance shows one star at a time. Each SetContent call refreshes the per-star fields from
/// the star it is given.
/// </summary>
public class StarLabel : AGEcontrol
{

    /// <summary>
    /// Set to RefreshRate by each SetContent call and to 0 by Init.
    /// </summary>
    public int RefreshCount { get; set; }

    public const int RefreshRate = 20;
    /// <summary>
    /// Shown instead of digits for a home system owned by another empire, whose real population is
    /// not read.
    /// </summary>
    public const string NoPopulation = "?";

    /// <summary>
    /// Most layout Rects are offsets and sizes relative to the label's render origin:
    /// SpecificRender adds their x and y to that origin and uses their width and height as the draw
    /// size.
    /// </summary>
    public Rect StarBackdropPosition;
    public Rect StarLabelPosition;
    public Rect StarLabelSmallPosition;
    public Rect PopulationBackdropPosition;
    public Rect InvasionBackdropPosition;
    public Rect HomeworldImagePosition;
    public Rect PopulationLabelPosition;
    public Rect ResourcesPosition;
    public Rect ExplorationRewardBackdropPosition;
    public Rect ExplorationRewardPosition;
    public Rect ExploredRewardPosition;

    public Rect PlanetsBackdropPosition;
    public Rect PlanetsPosition;
    public Rect WonderPosition;

    /// <summary>
    /// Horizontal step between planet slots: slot i is drawn at PlanetsPosition.x + PlanetOffset *
    /// i, so with 21 the sixth slot (i = 5) sits 105 units right of the first. The wonder marker
    /// uses the same step.
    /// </summary>
    public float PlanetOffset = 21f;
    /// <summary>
    /// Step between resource icons, used by both SpecificRender and GetTooltip so that hit areas
    /// line up with the drawn icons.
    /// </summary>
    public float ResourceOffset = 21f;

    public Rect ConstructionBackdropPosition;
    public Rect HangarSymbolPosition;
    public Rect HangarNumberPosition;
    public Rect ConstructionIconPosition;
    public Rect ConstructionProgressPosition;

    public Rect InvasionSymbolPosition;
    public Rect TurnSymbolPosition;
    public Rect InvasionNumberPosition;
    public Rect OverProductionProgressPosition;

    public Texture2D StarBackdropImage;
    public Texture2D PopulationBackdropImage;
    public Texture2D PlanetsBackdropImage;
    public Texture2D ConstructionBackdropImage;
    public Texture2D InvasionBackdropImage;
    public Texture2D ResourceBackdropImage;
    public Texture2D ExplorationRewardBackdropImage;

    public Texture2D HomeworldImage;

    public Texture2D ProgressImage;
    public Texture2D OverProductionProgressImage;

    public Texture2D PlanetImage;

    public Texture2D NoConstructionImage;

    public Texture2D ShipImage;
    public Texture2D InvasionImage;
    public Texture2D TurnImage;    
    public Texture2D WonderImage;

    /// <summary>
    /// These multipliers are static, so one assignment affects every StarLabel. They start at 0,
    /// and while MainTransparency is 0 SpecificRender draws nothing. Each block also needs its own
    /// value above 0 to appear.
    /// </summary>
    public static float MainTransparency = 0f;
    public static float PopulationTransparency = 0f;
    public static float PlanetsTransparency = 0f;
    public static float ConstructionTransparency = 0f;
    public static float InvasionTransparency = 0f;
    public static float ResourcesTransparency = 0f;
    public static float ExplorationRewardTransparency = 0f;
    public static float ExplorationRewardBackdropTransparency = 0f;

    /// <summary>
    /// UncolonizedColor has two uses: it tints the backdrop of a system with no owner, and it
    /// colors a planet that the local empire can colonize.
    /// </summary>
    public Color ColonizedColor = Color.white;
    public Color UncolonizedColor = Color.white;
    public Color UncolonizableColor = Color.white;
    public Color ConstructionProgressColor = Color.white;
    public Color OverProductionProgressColor = Color.white;
    public Color OverProductionMaxProgressColor = Color.white;

    public StarSystemCursorTarget CurrentStarSystem = null;

    private static StaticString populationProperty = new StaticString("Population");

    public String SmallTextStyle = string.Empty;

    /// <summary>
    /// Reused between calls by resetting Length to 0. Holds at most two characters; when empty, the
    /// population block is skipped.
    /// </summary>
    private StringBuilder starPopulation;

    private string starName;
    private Color empireColor;
    private Color invaderColor;
    /// <summary>
    /// Six fixed slots allocated in Init, so planets past the sixth are not shown. Unused slots
    /// hold Color.clear, whose zero alpha makes the render loop skip them.
    /// </summary>
    private Color[] planetColors;
    /// <summary>
    /// Glyph texture per slot, or null when no visible resource. resourceTooltips is only written
    /// when an icon is set, but GetTooltip reads a tooltip only for a non-null icon.
    /// </summary>
    private Texture2D[] planetResources;
    private string constructionName = string.Empty;
    private Texture2D explorationRewardImage;
    private string[] resourceTooltips;

    private float ownerInvasionRatio;
    private float invaderInvasionRatio;

    /// <summary>
    /// Scratch rectangle reused by every GetTooltip call instead of a new Rect per query.
    /// </summary>
    private Rect resourceRect = new Rect();

    private bool drawSmallName;
    private bool isHomeSystem;
    private bool drawConstruction;
    private Texture2D constructionImage;
    private float constructionProgress;
    private StringBuilder hangarSize;
    /// <summary>
    /// Static cache shared by all labels. The key is the icon path from the construction's GUI
    /// element. The value is that path's file name without extension, upper-cased, which is the key
    /// used for later texture lookups.
    /// </summary>
    private static Dictionary<string, string> constructionNames;

    private GUIStyle smallTextStyle;

    /// <summary>
    /// Turns until control runs out at the predicted loss rate, or 999 when no loss is predicted.
    /// </summary>
    private int invasionRemainingTurns;

    private bool drawInvasion;
    private float invasionOffset;

    private float overProductionProgress;

    private bool drawSimpleExplorationReward;
    private bool drawExplorationReward;

    private bool drawWonder;
    /// <summary>
    /// -1 when no wonder was found. Otherwise the index of the last planet, in planet order, that
    /// has one.
    /// </summary>
    private int planetWithWonderIndex;

    private string failure;
    private string format;

    private ISessionService sessionService;
    private IGameService gameService;

    /// <summary>
    /// The initialised flag makes this run once per instance. SetContent uses both services and the
    /// buffers allocated here directly, so Init has to run first.
    /// </summary>
    public override void Init()
    {
        if (!initialised)
        {
            base.Init();
            
            sessionService = _Services.GetService<ISessionService>();
            gameService = _Services.GetService<IGameService>();
            // Six slots, matching the fixed planet layout; the resource and tooltip arrays use the
            // same count so one index addresses all three.
            planetColors = new Color[6];
            planetResources = new Texture2D[6];
            resourceTooltips = new string[6];
            starPopulation = new StringBuilder();
            hangarSize = new StringBuilder();
            RefreshCount = 0;
            // The cache is static, so only the first label to initialise creates it and later
            // labels share that same dictionary.
            if (constructionNames == null)
            {
                constructionNames = new Dictionary<string, string>();
            }
        }
    }


    public override void InitBaseStyle()
    {
        base.InitBaseStyle();
        // Looks up the style named by SmallTextStyle. It is used for long star names, the invasion
        // turn count and the hangar count.
        smallTextStyle = BaseSkin.GetStyle(SmallTextStyle);
    }

    /// <summary>
    /// The interactive area is the label's own rect with its top moved down to the resources row. y
    /// grows by ResourcesPosition.y and height shrinks by the same amount, so the bottom edge stays
    /// fixed. For example, y 100 and height 60 with ResourcesPosition.y 40 become y 140 and height
    /// 20.
    /// </summary>
    public override void GetInteractionRect(out Rect interactionRect)
    {
        interactionRect = GetPrivatePosition();
        interactionRect.y += ResourcesPosition.y;
        interactionRect.height -= ResourcesPosition.y;
    }

    /// <summary>
    /// Hit-tests resource icons in global coordinates, using the same top shift as
    /// GetInteractionRect and the same slot layout as SpecificRender. Each icon box is sized to its
    /// texture, and the first slot containing the cursor wins. Outside every icon, the general
    /// Tooltip set by SetContent is returned.
    /// </summary>
    public override string GetTooltip(Vector2 cursor)
    {
        Rect interactionRect = new Rect();
        ComputeGlobalPosition(out interactionRect);
        interactionRect.y += ResourcesPosition.y;
        interactionRect.height -= ResourcesPosition.y;
        for (int i = 0; i < planetResources.Length; i++)
        {
            if (planetResources[i] != null)
            {
                // Slot x is the resources origin plus one ResourceOffset per slot. With
                // ResourceOffset 21, slot 2 starts 42 units right of slot 0.
                resourceRect.x = ResourcesPosition.x + interactionRect.x + ResourceOffset * i;
                resourceRect.y = interactionRect.y;
                resourceRect.width = planetResources[i].width;
                resourceRect.height = planetResources[i].height;
                if (resourceRect.Contains(cursor))
                    return resourceTooltips[i];
            }
        }
        return this.Tooltip;
    }

    /// <summary>
    /// Caches everything the label draws for one star, so rendering does no game queries. Requires
    /// Init and a local player empire, since both are used without checks. The order matters where
    /// results feed later steps: isHomeSystem must be known before the population text is built.
    /// </summary>
    public void SetContent(StarSystemCursorTarget star)
    {
        CurrentStarSystem = star;
        RefreshCount = RefreshRate;
        // The general tooltip, whose client data is the star system itself.
        Tooltip = "StarSystem:Dummy";
        TooltipClientData = CurrentStarSystem.StarSystem;

        // Reset outside the settings check because drawSimpleExplorationReward is only reset
        // inside it. With the setting off, this keeps the render's simple-reward branch, which
        // needs both flags, switched off.
        drawExplorationReward = false;
        explorationRewardImage = null;

        if (gameService.GameInfo.GameSettings.DisplayExplorationEvents)
        {
            if (CurrentStarSystem.StarSystem.HasExplorationEvent)
            {
                drawExplorationReward = true;
                explorationRewardImage = AGEmanager.Instance.FindDynamicTexture(CurrentStarSystem.StarSystem.ExplorationEvent._GuiDatatableElement.Icon.Small, false);
            }

            drawSimpleExplorationReward = false;
            BitField.Flag allianceFlag = (BitField.Flag)(int)sessionService.LocalPlayer.Empire.AllianceBits.Bits; // ExplorationBits registered for player emprires belonging to some alliance.
            if (drawExplorationReward && !CurrentStarSystem.StarSystem.ExplorationBits.AnyOn(allianceFlag))
            {
                drawSimpleExplorationReward = true;
                // When exploration events are shown, the system has an exploration event and no
                // allied empire has explored it, only the reward icon is drawn, so the rest of the
                // label state is left as it was from the previous star and is never refreshed here.
                return;
            }
        }
            

        starName = CurrentStarSystem.StarSystem.LocalizedName;

        drawSmallName = false;
        if (renderedFont != null)
        {
            // A name wider than the large label switches to the small style. Without a rendered
            // font the large layout is always used.
            drawSmallName = renderedFont.ComputeTextWidth(starName) > StarLabelPosition.width;
        }
        if (CurrentStarSystem.StarSystem.Empire == null)
            empireColor = UncolonizedColor;
        else
            empireColor = CurrentStarSystem.StarSystem.Empire.Color;

        for (int i = 0; i < planetColors.Length; i++)
        {
            // Slots past the planet count are cleared so that a previous star's planets do not
            // linger.
            if (i < CurrentStarSystem.StarSystem.Planets.Length)
            {
                Planet planet = CurrentStarSystem.StarSystem.Planets[i];
                if (planet.IsColonized == false)
                {
                    // Whether a planet counts as colonizable is judged for the local player's
                    // empire.
                    if (planet.IsPlanetColonizableStarLabel (sessionService.LocalPlayer.Empire))
                        planetColors[i] = UncolonizedColor;
                    else
                        planetColors[i] = UncolonizableColor;
                }
                else
                {
                    planetColors[i] = ColonizedColor;
                }

                // An icon needs a resource, its visibility to the local empire, and a font,
                // because the icon is a glyph texture fetched from that font by character code.
                if (planet.Resource != null && planet.Resource.IsVisible(sessionService.LocalPlayer.Empire) && renderedFont != null)
                {
                    planetResources[i] = renderedFont.FetchTextureOfChar(planet.Resource._GuiDatatableElement.CharCode);
                    resourceTooltips[i] = "Resource:" + planet.Resource.Name;
                }
                else
                    planetResources[i] = null;
            }
            else
            {
                planetColors[i] = Color.clear;
                planetResources[i] = null;
            }
        }

        // Only owned systems are checked. The loop compares the system with every empire's
        // HomeSystem and stops at the first match by pushing i past the end.
        isHomeSystem = false;
        if (CurrentStarSystem.StarSystem.Empire != null)
        {
            Empire[] empires = gameService.Game.Galaxy.Empires;
            for (int i = 0; i < empires.Length; i++)
                if (empires[i] != null && CurrentStarSystem.StarSystem == empires[i].HomeSystem)
                {
                    isHomeSystem = true;
                    i = empires.Length;
                }
        }
        starPopulation.Length = 0;
        if (CurrentStarSystem.StarSystem.Empire != null)
        {
            // For a foreign owner the population stays hidden. Only a home system gets
            // NoPopulation; other foreign systems leave the text empty, so their population block
            // is not drawn.
            if (CurrentStarSystem.StarSystem.Empire != sessionService.LocalPlayer.Empire)
            {
                if (isHomeSystem == true)
                    starPopulation.Append (NoPopulation);
            }
            else
            {
                // Digits are written by hand into the reused builder: 27 appends '2' then '7', and
                // 5 appends only '5'.
                int populationIntegerValue = Mathf.RoundToInt (CurrentStarSystem.StarSystem.GetPropertyValue (populationProperty));
                if (populationIntegerValue > 9) starPopulation.Append ((char)('0' + populationIntegerValue / 10));
                starPopulation.Append ((char)('0' + populationIntegerValue % 10));
            }
        }

        // Construction and hangar info is shown only for systems owned by the local empire;
        // otherwise drawConstruction hides the whole block.
        if (CurrentStarSystem.StarSystem.Empire == sessionService.LocalPlayer.Empire)
        {
            drawConstruction = true;
            Empire owner = CurrentStarSystem.StarSystem.Empire;
            ConstructionQueue constructionQueue = owner.DepartmentOfIndustry.GetConstructionQueueByStarSystem(CurrentStarSystem.StarSystem);
            // Only the head of the queue is shown.
            if (constructionQueue != null && constructionQueue.Length > 0)
            {
                Construction construction = constructionQueue.Peek();
                constructionName = construction.ConstructibleElement._GuiDatatableElement.Icon.Small;
                // The first time an icon path is seen, it is loaded by its full path with false
                // and its short name is stored. Later calls load it by that short name with true.
                // For example, a path ending in Shipyard.png is cached as SHIPYARD.
                if (constructionNames.ContainsKey(constructionName) == false)
                {
                    constructionImage = AGEmanager.Instance.FindDynamicTexture(constructionName, false);
                    constructionNames.Add(constructionName, Path.GetFileNameWithoutExtension(constructionName).ToUpper());
                }
                else
                    constructionImage = AGEmanager.Instance.FindDynamicTexture(constructionNames[constructionName], true);
                // Progress is a fraction of the cost: 30 of 120 gives 0.25. A cost of zero or
                // below gives 0, so no bar is drawn.
                float cost = construction.ConstructibleElement.GetCost(owner, (SimulationObjectWrapper)CurrentStarSystem.StarSystem);
                if (cost > 0)
                    constructionProgress = construction.Progress / cost;
                else
                    constructionProgress = 0;
            }
            else
            {
                // An empty queue shows the placeholder image with no progress bar.
                constructionImage = NoConstructionImage;
                constructionProgress = 0;
            }

            // The hangar count is capped at 99 to fit two digits: 123 shows 99, 42 shows '4' then
            // '2', and 7 shows '7'. A count of 0 leaves the text empty, so the hangar symbol is
            // skipped.
            hangarSize.Length = 0;
            int naval = owner.DepartmentOfDefense.GetHangarSizeByStarSystem(CurrentStarSystem.StarSystem.Index);
            if (naval > 0)
            {
                if (naval > 99)
                    naval = 99;
                if (naval > 9)
                    hangarSize.Append ((char)('0' + naval / 10));
                hangarSize.Append ((char)('0' + naval % 10));
            }
        }
        else
            drawConstruction = false;

        // Invasion info needs both an owner and an invader, and the local empire must be one of
        // the two.
        drawInvasion = false;
        if (CurrentStarSystem.StarSystem.Empire != null && CurrentStarSystem.StarSystem.Invader != null)
        {
            if (CurrentStarSystem.StarSystem.Invader == sessionService.LocalPlayer.Empire || CurrentStarSystem.StarSystem.Empire == sessionService.LocalPlayer.Empire)
            {
                drawInvasion = true;
                // Next-turn control loss becomes a fraction of ControlMax, SystemControl is
                // divided by it, and the result is rounded up. A loss of 10 against a max of 100
                // gives 0.1; with SystemControl 0.35 that is ceil(3.5) = 4 turns. With no
                // predicted loss the count is 999.
                float controlLossForNextPlayerTurn = CurrentStarSystem.StarSystem.GetControlLossForNextTurn() / CurrentStarSystem.StarSystem.ControlMax;
                if (controlLossForNextPlayerTurn > 0)
                    invasionRemainingTurns = Mathf.CeilToInt (CurrentStarSystem.StarSystem.SystemControl / controlLossForNextPlayerTurn);
                else
                    invasionRemainingTurns = 999;
            }
        }

        // Overproduction applies only to the local empire's systems: progress is the stacked value
        // over its maximum, capped at 1.
        if (CurrentStarSystem.StarSystem.Empire == sessionService.LocalPlayer.Empire)
        {
            float stackedOverProductionValue = CurrentStarSystem.StarSystem.GetPropertyValue (SimulationObjectProperties.StackedOverProduction);
            // The bar is computed when either the stacked value or the stacking factor differs
            // from zero by more than float epsilon.
            if ((Mathf.Abs (stackedOverProductionValue) > float.Epsilon) || (Mathf.Abs (CurrentStarSystem.StarSystem.GetPropertyValue (SimulationObjectProperties.OverProductionToStackFactor)) > float.Epsilon))
            {
                float hardwareFactor = CurrentStarSystem.StarSystem.GetPropertyValue (SimulationObjectProperties.StackedOverProductionMaxValue);
                // Clamping example: stacked 30 with a maximum of 20 becomes 20, so progress is 1
                // and the bar uses the max color.
                if (stackedOverProductionValue > hardwareFactor)
                    stackedOverProductionValue = hardwareFactor;
                overProductionProgress = stackedOverProductionValue / hardwareFactor;
            }
            else
                overProductionProgress = 0;
        }
        else
            overProductionProgress = 0;

        // Wonders are checked only if the local empire has visited the system. Each planet is
        // checked for a natural wonder descriptor, then an endless one. The loop does not stop at
        // a match, so with several wonders only the last planet's index is kept and only one
        // marker is drawn.
        string wonder = string.Empty;
        drawWonder = false;
        planetWithWonderIndex = -1;
        if (CurrentStarSystem.StarSystem.VisitBits.AnyOn((BitField.Flag)sessionService.LocalPlayer.Empire.Bit)) //VisitBits is unique for player empire.
        {
            for (int i = 0; i < CurrentStarSystem.StarSystem.Planets.Length; i++)
            {
                Planet planet = CurrentStarSystem.StarSystem.Planets[i];
                wonder = (string)planet.SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetNaturalWonder");
                if (string.IsNullOrEmpty(wonder))
                    wonder = (string)planet.SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetEndlessWonder");
                if (string.IsNullOrEmpty(wonder) == false)
                {
                    drawWonder = true;
                    planetWithWonderIndex = i;
                }
            }
        }
    }

    /// <summary>
    /// Adds this control's fixed inspector textures to the atlas, after the base ones, each only
    /// when assigned. Textures chosen per star in SetContent are not added here. Neither are the
    /// progress, ship, invasion, turn, wonder and exploration backdrop images.
    /// </summary>
    public override void CollectStyleTextures(ref AGEatlas atlas, AGEinteractionMode mode)
    {
        base.CollectStyleTextures (ref atlas, mode);
        if (StarBackdropImage != null)
            atlas.AddTexture(StarBackdropImage, this.name);
        if (PopulationBackdropImage != null)
            atlas.AddTexture(PopulationBackdropImage, this.name);
        if (HomeworldImage != null)
            atlas.AddTexture(HomeworldImage, this.name);
        if (PlanetsBackdropImage != null)
            atlas.AddTexture(PlanetsBackdropImage, this.name);        
        if (PlanetImage != null)
            atlas.AddTexture(PlanetImage, this.name);
        if (ConstructionBackdropImage != null)
            atlas.AddTexture(ConstructionBackdropImage, this.name);
        if (InvasionBackdropImage != null)
            atlas.AddTexture(InvasionBackdropImage, this.name);
        if (NoConstructionImage != null)
            atlas.AddTexture(NoConstructionImage, this.name);
    }
    
    /// <summary>
    /// Detaches the label from its target by clearing the target's ClientData before dropping the
    /// reference; with no target set, only the null assignment runs.
    /// </summary>
    public void Clear()
    {
        if (null != CurrentStarSystem)
            CurrentStarSystem.ClientData = null;
        CurrentStarSystem = null;
    }

    /// <summary>
    /// Draws from the cached state. renderInfo.RenderPosition is moved for each element and reset
    /// to mainRenderPosition before the next, so every offset is relative to the label origin; the
    /// first backdrop needs no reset. Each alpha is combinedAlpha times MainTransparency times its
    /// block's value, so any factor of 0 hides that element.
    /// </summary>
    protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha)
    {
        Rect mainRenderPosition = renderInfo.RenderPosition;
        if (MainTransparency > 0f)
        {
            // This branch needs both flags; the simple flag is only set for a system that has an
            // exploration event.
            if (drawExplorationReward && drawSimpleExplorationReward)// Simple exploration event indicator
            {
                if (ExplorationRewardTransparency > 0f)
                {
                    // Render backdrop
                    renderInfo.RenderPosition.x += ExplorationRewardBackdropPosition.x;
                    renderInfo.RenderPosition.y += ExplorationRewardBackdropPosition.y;
                    renderInfo.RenderPosition.width = ExplorationRewardBackdropPosition.width;
                    renderInfo.RenderPosition.height = ExplorationRewardBackdropPosition.height;
                    SetPrivateImage(ExplorationRewardBackdropImage);
                    RenderImage(renderInfo, combinedColor, combinedAlpha * ExplorationRewardTransparency);

                    // Render exploration event reward icon
                    renderInfo.RenderPosition.x += ExplorationRewardPosition.x;
                    renderInfo.RenderPosition.y += ExplorationRewardPosition.y;
                    // The position is not reset after the backdrop, so the icon's offset is added
                    // to the backdrop's corner, not to the label origin.
                    renderInfo.RenderPosition.width = ExplorationRewardPosition.width;
                    renderInfo.RenderPosition.height = ExplorationRewardPosition.height;
                    SetPrivateImage(explorationRewardImage);
                    RenderImage(renderInfo, combinedColor, combinedAlpha * ExplorationRewardTransparency);
                }
                // This mode returns before the name and every other block, so such a system shows
                // only the reward marker.
                return;
            }

            // Render backdrop
            renderInfo.RenderPosition.x += StarBackdropPosition.x;
            renderInfo.RenderPosition.y += StarBackdropPosition.y;
            renderInfo.RenderPosition.width = StarBackdropPosition.width;
            renderInfo.RenderPosition.height = StarBackdropPosition.height;
            SetPrivateImage(StarBackdropImage);
            // The backdrop is tinted with the owner's color, or with UncolonizedColor for an
            // unowned system.
            RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency);

            // Render overproduction progress ; if there is any
            if (overProductionProgress > 0)
            {
                // Overproduction progress
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += OverProductionProgressPosition.x;
                renderInfo.RenderPosition.y += OverProductionProgressPosition.y;
                // Bar width scales with progress: 0.5 draws half of
                // OverProductionProgressPosition.width.
                renderInfo.RenderPosition.width = OverProductionProgressPosition.width * overProductionProgress;
                renderInfo.RenderPosition.height = OverProductionProgressPosition.height;
                SetPrivateImage(OverProductionProgressImage);
                // Above 0.99 the bar switches to the max color, so a value capped at 1 reads as
                // full.
                if (overProductionProgress <= 0.99f)
                    RenderImage(renderInfo, combinedColor * OverProductionProgressColor, combinedAlpha * MainTransparency * ConstructionTransparency);
                else
                    RenderImage(renderInfo, combinedColor * OverProductionMaxProgressColor, combinedAlpha * MainTransparency * ConstructionTransparency);

            }

            // Render the star location name, either in a large font or a small font (if too long a name)
            if (drawSmallName)
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += StarLabelSmallPosition.x;
                renderInfo.RenderPosition.y += StarLabelSmallPosition.y;
                renderInfo.RenderPosition.width = StarLabelSmallPosition.width;
                renderInfo.RenderPosition.height = StarLabelSmallPosition.height;
                PrepareText(starName);
                RenderText(renderInfo, combinedColor, combinedAlpha * MainTransparency, smallTextStyle);
            }
            else
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += StarLabelPosition.x;
                renderInfo.RenderPosition.y += StarLabelPosition.y;
                renderInfo.RenderPosition.width = StarLabelPosition.width;
                renderInfo.RenderPosition.height = StarLabelPosition.height;
                PrepareText(starName);
                RenderText(renderInfo, combinedColor, combinedAlpha * MainTransparency, null);
            }
            
            // The planets backdrop and dots share one fade factor. Dots follow the six cached
            // slots, not the star's planet array.
            if (PlanetsTransparency > 0f)
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += PlanetsBackdropPosition.x;
                renderInfo.RenderPosition.y += PlanetsBackdropPosition.y;
                renderInfo.RenderPosition.width = PlanetsBackdropPosition.width;
                renderInfo.RenderPosition.height = PlanetsBackdropPosition.height;
                SetPrivateImage(PlanetsBackdropImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * PlanetsTransparency);

                for (int i = 0; i < planetColors.Length; i++)
                {
                    if (planetColors[i].a > 0)
                    {
                        renderInfo.RenderPosition = mainRenderPosition;
                        renderInfo.RenderPosition.x += PlanetsPosition.x + PlanetOffset * i;
                        renderInfo.RenderPosition.y += PlanetsPosition.y;
                        // Planet dots are drawn at PlanetImage's own pixel size rather than from a
                        // Rect.
                        renderInfo.RenderPosition.width = PlanetImage.width;
                        renderInfo.RenderPosition.height = PlanetImage.height;
                        SetPrivateImage(PlanetImage);
                        RenderImage(renderInfo, combinedColor * planetColors[i], combinedAlpha * MainTransparency * PlanetsTransparency);

                        // The wonder marker uses its planet's x step so it sits on that planet. It
                        // is only drawn for a visible slot below six.
                        if (drawWonder && (i == planetWithWonderIndex))
                        {
                            renderInfo.RenderPosition = mainRenderPosition;
                            renderInfo.RenderPosition.x += WonderPosition.x + PlanetOffset * i;
                            renderInfo.RenderPosition.y += WonderPosition.y;
                            renderInfo.RenderPosition.width = WonderPosition.width;
                            renderInfo.RenderPosition.height = WonderPosition.height;
                            SetPrivateImage(WonderImage);
                            RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * PlanetsTransparency);
                        }
                    }
                }
            }

            // In the full label, a system with a reward draws it inside the population backdrop,
            // at ExploredRewardPosition.
            if (ExplorationRewardTransparency > 0f && drawExplorationReward)
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += PopulationBackdropPosition.x;
                renderInfo.RenderPosition.y += PopulationBackdropPosition.y;
                renderInfo.RenderPosition.width = PopulationBackdropPosition.width;
                renderInfo.RenderPosition.height = PopulationBackdropPosition.height;
                SetPrivateImage(PopulationBackdropImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * ExplorationRewardTransparency);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += ExploredRewardPosition.x;
                renderInfo.RenderPosition.y += ExploredRewardPosition.y;
                renderInfo.RenderPosition.width = ExploredRewardPosition.width;
                renderInfo.RenderPosition.height = ExploredRewardPosition.height;
                SetPrivateImage(explorationRewardImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * ExplorationRewardTransparency);
            }

            if (ResourcesTransparency > 0f)
            {
                for (int i = 0; i < planetResources.Length; i++)
                {
                    if (planetResources[i] != null)
                    {
                        renderInfo.RenderPosition = mainRenderPosition;
                        renderInfo.RenderPosition.x += ResourcesPosition.x + ResourceOffset * i;
                        renderInfo.RenderPosition.y += ResourcesPosition.y;
                        renderInfo.RenderPosition.width = planetResources[i].width;
                        renderInfo.RenderPosition.height = planetResources[i].height;
                        SetPrivateImage(planetResources[i]);
                        RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * ResourcesTransparency);
                    }
                }
            }

            // Drawn only when text exists. isHomeSystem implies an owner, and both owner cases
            // produce text for a home system, so the homeworld mark inside this block still
            // appears whenever PopulationTransparency is above 0.
            if (starPopulation.Length > 0 && PopulationTransparency > 0f)
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += PopulationBackdropPosition.x;
                renderInfo.RenderPosition.y += PopulationBackdropPosition.y;
                renderInfo.RenderPosition.width = PopulationBackdropPosition.width;
                renderInfo.RenderPosition.height = PopulationBackdropPosition.height;
                SetPrivateImage(PopulationBackdropImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * PopulationTransparency);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += PopulationLabelPosition.x;
                renderInfo.RenderPosition.y += PopulationLabelPosition.y;
                renderInfo.RenderPosition.width = PopulationLabelPosition.width;
                renderInfo.RenderPosition.height = PopulationLabelPosition.height;
                PrepareText(starPopulation);
                RenderText(renderInfo, combinedColor, combinedAlpha * MainTransparency * PopulationTransparency, null);

                if (isHomeSystem == true)
                {
                    renderInfo.RenderPosition = mainRenderPosition;
                    renderInfo.RenderPosition.x += HomeworldImagePosition.x;
                    renderInfo.RenderPosition.y += HomeworldImagePosition.y;
                    renderInfo.RenderPosition.width = HomeworldImagePosition.width;
                    renderInfo.RenderPosition.height = HomeworldImagePosition.height;
                    SetPrivateImage(HomeworldImage);
                    RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * PopulationTransparency);
                }
            }

            // When the construction block is also drawn, the invasion block shifts right by the
            // construction backdrop texture's width so the two sit side by side.
            if (InvasionTransparency > 0f && drawInvasion)
            {
                invasionOffset = 0f;
                if (ConstructionTransparency > 0 && drawConstruction)
                    invasionOffset = ConstructionBackdropImage.width;

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += InvasionBackdropPosition.x + invasionOffset;
                renderInfo.RenderPosition.y += InvasionBackdropPosition.y;
                renderInfo.RenderPosition.width = InvasionBackdropPosition.width;
                renderInfo.RenderPosition.height = InvasionBackdropPosition.height;
                SetPrivateImage(InvasionBackdropImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * InvasionTransparency);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += InvasionSymbolPosition.x + invasionOffset;
                renderInfo.RenderPosition.y += InvasionSymbolPosition.y;
                renderInfo.RenderPosition.width = InvasionSymbolPosition.width;
                renderInfo.RenderPosition.height = InvasionSymbolPosition.height;
                SetPrivateImage(InvasionImage);
                RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * InvasionTransparency);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += InvasionNumberPosition.x + invasionOffset;
                renderInfo.RenderPosition.y += InvasionNumberPosition.y;
                renderInfo.RenderPosition.width = InvasionNumberPosition.width;
                renderInfo.RenderPosition.height = InvasionNumberPosition.height;
                // The turn count is converted to text on every render, so 999 appears when no loss
                // is predicted.
                PrepareText(invasionRemainingTurns.ToString());
                RenderText(renderInfo, combinedColor * ConstructionProgressColor, combinedAlpha * MainTransparency * InvasionTransparency, smallTextStyle);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += TurnSymbolPosition.x + invasionOffset;
                renderInfo.RenderPosition.y += TurnSymbolPosition.y;
                renderInfo.RenderPosition.width = TurnSymbolPosition.width;
                renderInfo.RenderPosition.height = TurnSymbolPosition.height;
                SetPrivateImage(TurnImage);
                RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * InvasionTransparency);
            }

            // Construction backdrop, head-of-queue icon, progress bar and hangar count, only for
            // the local empire's systems.
            if (ConstructionTransparency > 0f && drawConstruction)
            {
                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += ConstructionBackdropPosition.x;
                renderInfo.RenderPosition.y += ConstructionBackdropPosition.y;
                renderInfo.RenderPosition.width = ConstructionBackdropPosition.width;
                renderInfo.RenderPosition.height = ConstructionBackdropPosition.height;
                SetPrivateImage(ConstructionBackdropImage);
                RenderImage(renderInfo, combinedColor * empireColor, combinedAlpha * MainTransparency * ConstructionTransparency);

                renderInfo.RenderPosition = mainRenderPosition;
                renderInfo.RenderPosition.x += ConstructionIconPosition.x;
                renderInfo.RenderPosition.y += ConstructionIconPosition.y;
                renderInfo.RenderPosition.width = ConstructionIconPosition.width;
                renderInfo.RenderPosition.height = ConstructionIconPosition.height;
                SetPrivateImage(constructionImage);
                RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * ConstructionTransparency);

                if (constructionProgress > 0)
                {
                    renderInfo.RenderPosition = mainRenderPosition;
                    renderInfo.RenderPosition.x += ConstructionProgressPosition.x;
                    // The bar fills from the bottom: at progress 0.25 it starts three quarters of
                    // the way down and is a quarter of the height tall.
                    renderInfo.RenderPosition.y += ConstructionProgressPosition.y + ConstructionProgressPosition.height * (1f - constructionProgress);
                    renderInfo.RenderPosition.width = ConstructionProgressPosition.width;
                    renderInfo.RenderPosition.height = ConstructionProgressPosition.height * constructionProgress;
                    SetPrivateImage(ProgressImage);
                    RenderImage(renderInfo, combinedColor * ConstructionProgressColor, combinedAlpha * MainTransparency * ConstructionTransparency);
                }

                // The ship symbol and count appear only when at least one ship was counted.
                if (hangarSize.Length > 0)
                {
                    renderInfo.RenderPosition = mainRenderPosition;
                    renderInfo.RenderPosition.x += HangarSymbolPosition.x;
                    renderInfo.RenderPosition.y += HangarSymbolPosition.y;
                    renderInfo.RenderPosition.width = HangarSymbolPosition.width;
                    renderInfo.RenderPosition.height = HangarSymbolPosition.height;
                    SetPrivateImage(ShipImage);
                    RenderImage(renderInfo, combinedColor, combinedAlpha * MainTransparency * ConstructionTransparency);

                    renderInfo.RenderPosition = mainRenderPosition;
                    renderInfo.RenderPosition.x += HangarNumberPosition.x;
                    renderInfo.RenderPosition.y += HangarNumberPosition.y;
                    renderInfo.RenderPosition.width = HangarNumberPosition.width;
                    renderInfo.RenderPosition.height = HangarNumberPosition.height;
                    PrepareText(hangarSize);
                    RenderText(renderInfo, combinedColor * ConstructionProgressColor, combinedAlpha * MainTransparency * ConstructionTransparency, smallTextStyle);
                }
            }
        }
        // Restores the original position after the last element.
        renderInfo.RenderPosition = mainRenderPosition;
    }

    /// <summary>
    /// Also releases the star target's ClientData when the control is destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        Clear();
    }

    /// <summary>
    /// Sets the text as a single line and resets line state so the next RenderText draws exactly
    /// this string.
    /// </summary>
    private void PrepareText(string text)
    {
        Text = text;
        SetPrivateText(text);
        CurrentCharInLine = 0;
        textLines.Clear();
        textLines.Add(text);
    }

    /// <summary>
    /// Overload for the reused builders: converts once and passes the converted Text to every
    /// field.
    /// </summary>
    private void PrepareText(StringBuilder text)
    {
        Text = text.ToString();
        SetPrivateText(Text);
        CurrentCharInLine = 0;
        textLines.Clear();
        textLines.Add(Text);
    }
}
