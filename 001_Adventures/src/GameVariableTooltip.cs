/*
 * Builds tooltips for empire, star-system and planet variables. Each tooltip has a localized title
 * and description chosen from the tooltip class and variable name, an optional value line, and a
 * table of effect rows that lists what modifies the variable. InitTooltip must run first, because
 * it fetches the datatable and initialises the first EffectMapper on the object with the effects
 * table and prefab. SetTooltipContent stores the client object in one of the current* fields,
 * fills placeholders in the title, and takes the value and the effect rows from that object. It
 * then stacks the visible controls downward and sizes the background, while Hide clears the stored
 * objects.
 */
using UnityEngine;


public class GameVariableTooltip : SimpleTooltip
{
	public AGEcontrol VariableTitle ;

	public AGEcontrol EffectsTitle ;

	public AGEcontrol EffectsTable ;

	public Transform EffectPrefab ;

	protected Empire currentEmpire ;

	protected StarSystem currentStarSystem ;

	protected Planet currentPlanet ;

	protected Ship currentShip;

	protected Ship currentHero;

	/// <summary>
	/// Builds and counts the effect rows inside EffectsTable; it is reset at the start of every
	/// SetTooltipContent call, so rows from the previous variable never remain.
	/// </summary>
	protected EffectMapper effectMapper ;
	
	protected IGuiInfoDatatable guiInfoDatatable ;

	/// <summary>
	/// Passed to the mapper at init and used in the layout; when false, rows are split over two
	/// columns and the table needs half as many lines, rounded up.
	/// </summary>
	protected bool forceOneColumn = true ;

	public override void InitTooltip( float fadeDuration )
	{
		base.InitTooltip(fadeDuration) ;

		guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
		// Takes the first EffectMapper attached to this object; SetTooltipContent relies on it, so
		// this must run before any content is set.
		effectMapper = GetComponents<EffectMapper>()[0] ;
		effectMapper.Init ( EffectsTable , EffectPrefab , name , forceOneColumn ) ;
	}

	public override void RegisterClasses()
	{
		SupportedClasses.Add("EmpireVariable") ;
		SupportedClasses.Add("SystemVariable") ;
		SupportedClasses.Add("PlanetVariable") ;
	}

	public override void Hide()
	{
		// Drops the references to the shown objects before the base hide.
		currentEmpire = null ;
		currentStarSystem = null ;
		currentPlanet = null ;
		currentShip = null ;
		currentHero = null ;
		base.Hide() ;
	}

	public override void SetTooltipContent( string tooltipClass ,string content , object clientData)
	{
		// Keys are built from class and variable, so class SystemVariable with content Approval
		// gives %SystemVariableApprovalTitle; placeholders such as $Value in the localized text
		// are filled further down.
		ApplyTextToControl(VariableTitle , "%"+tooltipClass+content+"Title" );
		ApplyTextToControl(DescriptionLabel , "%"+tooltipClass+content+"Description");

		// Cleared before the null check, so a call without client data shows no stale rows.
		effectMapper.ResetEffects();

	    if (clientData != null)
	    {
	        // Reset so that only the object given in this call is set, which later decides where
	        // the value line reads from.
	        currentEmpire = null;
	        currentStarSystem = null;
	        currentPlanet = null;
	        currentShip = null;
	        // Defaults for effect generation: planets override getLabelParam, and trade-route
	        // variables turn getModifiersOrigin off.
	        var getLabelParam = false;
	        var getModifiersOrigin = true;
	        if (tooltipClass == "EmpireVariable")
	        {
	            currentEmpire = clientData as Empire;
	        }
	        else if (tooltipClass == "SystemVariable")
	        {
	            currentStarSystem = clientData as StarSystem;
	            if (content == SimulationObjectProperties.Approval)
	            {
	                float value = currentStarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.Approval);
	                // Approval is shown clamped to 0..100, so a raw 112 displays as 100.
	                value = Mathf.Clamp(value, 0, 100);
	                // The title is already localized by ApplyTextToControl; its $Value placeholder
	                // is filled here and the result is applied to the control again.
	                VariableTitle.Text = VariableTitle.Text.Replace("$Value", GuiHelpers.FormatTooltip(value));
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	            else if (content == SimulationObjectProperties.TradeRoutesBonuses ||
	                     content == SimulationObjectProperties.TradeRoutesDistanceBonusFactor)
	            {
	                var value = currentStarSystem.SimulationObject.GetPropertyValue(content);
	                // These properties are multipliers shown as a bonus relative to 1: 1.25 gives
	                // +0.25 with an explicit plus, 0.8 gives -0.2 with no prefix added, and
	                // exactly 1 gives 0 with no plus.
	                var sign = value - 1 > 0 ? ("+" + GuiHelpers.FormatTooltip(value - 1)) : GuiHelpers.FormatTooltip(value - 1);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Value", sign);
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	                // Their effect rows are listed without modifier origins.
	                getLabelParam = false;
	                getModifiersOrigin = false;
	            }
	            else if (content == "ApprovalState")
	            {
	                // The system's ApprovalStatus descriptor name becomes a key of the form
	                // %<name>Title, whose localized text replaces $State.
	                var statusTitle = "%" +
	                                   currentStarSystem.SimulationObject.GetDescriptorNameFromType(
	                                       (StaticString)"ApprovalStatus") + "Title";
	                string state;
	                AGEcontrol.Localiser.LocalizeString(statusTitle, out state);
	                VariableTitle.Text = VariableTitle.Text.Replace("$State", state);
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	            else if (content == SimulationObjectProperties.Population)
	            {
	                var currentPopulation = currentStarSystem.GetPropertyValue(SimulationObjectProperties.Population);
	                var maxPopulation = currentStarSystem.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
	                // $Current shows the system population and $Max the system cap, each followed
	                // by its symbol.
	                VariableTitle.Text = VariableTitle.Text.Replace("$Current",
	                    GuiHelpers.FormatTooltip(currentPopulation) +
	                    AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Population));
	                VariableTitle.Text = VariableTitle.Text.Replace("$Max",
	                    GuiHelpers.FormatTooltip(maxPopulation) +
	                    AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxPopulation));
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	            else if (content == "PopulationEvolution")
	            {
	                string evolution;
	                var currentPopulation = currentStarSystem.GetPropertyValue(SimulationObjectProperties.Population);
	                var maxPopulation = currentStarSystem.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
	                var foodSurplus = currentStarSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
	                // The food surplus is scaled by the positive growth factor when above zero and
	                // by the negative one otherwise; a factor of about 0 later selects the frozen
	                // wording.
	                float growthFactor = 1f;
	                if (foodSurplus > 0)
	                {
	                    growthFactor = currentStarSystem.GetPropertyValue(SimulationObjectProperties.PositiveGrowthFactor);
	                }
	                else
	                {
	                    growthFactor = currentStarSystem.GetPropertyValue(SimulationObjectProperties.NegativeGrowthFactor);
	                }
	                foodSurplus *= growthFactor;
	                var growthPercentage = (currentStarSystem.CurrentGrowth - currentStarSystem.NeededGrowthForPopulation) /
	                                       (currentStarSystem.NeededGrowthForPopulationPlusOne -
	                                        currentStarSystem.NeededGrowthForPopulation)*100;
	                // Evolution is the scaled surplus as a percentage of the gap between the
	                // current and next population thresholds: thresholds 100 and 200 with a scaled
	                // surplus of 10 give 10%.
	                var evolutionPercentage = foodSurplus / (currentStarSystem.NeededGrowthForPopulationPlusOne -
	                                                         currentStarSystem.NeededGrowthForPopulation) * 100;
	                var minimalPopulationReached = SystemInfoPanel.IsMinimalPopulationReached(currentStarSystem);


	                // At full population a positive surplus is shown as zero evolution.
	                if (evolutionPercentage > 0 && currentPopulation == maxPopulation)
	                {
	                    growthPercentage = 100;
	                    evolutionPercentage = 0;
	                }

	                // A deficit likewise shows as zero once SystemInfoPanel reports that the
	                // minimal population is reached.
	                if (evolutionPercentage < 0 && minimalPopulationReached)
	                {
	                    evolutionPercentage = 0;
	                }

	                growthPercentage = Mathf.Clamp(growthPercentage, 0, 100);

	                // Turns before next step
	                int turnBefore = 0;
	                // At max population the turn count stays 0 unless the system starves.
	                if (maxPopulation != currentPopulation || foodSurplus < 0)
	                {
	                    // Calculating in how many turns the system will evolve to max (or min) population
	                    var growth = currentStarSystem.CurrentGrowth;
	                    if (foodSurplus > 0)
	                    {
	                        // Turns until the next threshold: with the next threshold at 200,
	                        // growth at 150 and a surplus of 10, (200-150)/10 gives 5 turns; at
	                        // least 1 is shown even when growth has already passed the threshold.
	                        turnBefore = Mathf.CeilToInt((currentStarSystem.NeededGrowthForPopulationPlusOne - growth) /
	                                                     foodSurplus);
	                        turnBefore = Mathf.Max(1, turnBefore);
	                    }
	                    else if (foodSurplus < 0)
	                    {
	                        // Turns until falling to the lower threshold: threshold 100, growth
	                        // 150 and a surplus of -20 give ceil(50/20) = 3.
	                        turnBefore = Mathf.CeilToInt((growth - currentStarSystem.NeededGrowthForPopulation) /
	                                                     Mathf.Abs(foodSurplus));
	                        turnBefore = Mathf.Max(1, turnBefore);
	                    }
	                }

	                // Zero evolution picks the frozen text when the applied growth factor is about
	                // 0 and the stable text otherwise; neither text carries a turn count.
	                if (evolutionPercentage == 0)
	                {
	                    if (Mathf.Approximately(growthFactor, 0f))
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationFrozenTitle", out evolution);
	                    }
	                    else
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationStableTitle", out evolution);
	                    }
	                }
	                else // there is growth or starvation
	                {
	                    // Singular or plural wording depends on whether more than one turn
	                    // remains; $Turn is then filled with the count.
	                    if (evolutionPercentage > 0 && turnBefore > 1)
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationGrowthPluralTitle", out evolution);
	                    }
	                    else if (evolutionPercentage > 0)
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationGrowthSingleTitle", out evolution);
	                    }
	                    else if (evolutionPercentage < 0 && turnBefore > 1)
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationStarvationPluralTitle", out evolution);
	                    }
	                    else
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationStarvationSingleTitle",
	                            out evolution);
	                    }
	                    evolution = evolution.Replace("$Turn", GuiHelpers.FormatTooltip(turnBefore));
	                }
	                // Not done in one go because VariableTitle.Text is None at some point
	                AGEcontrol.Localiser.LocalizeString("%SystemVariablePopulationEvolutionTitle", out VariableTitle.Text);
	                // Rounded up before display, so 2.3 shows as +3 and -2.7 as -2.
	                evolutionPercentage = Mathf.Ceil(evolutionPercentage);
	                var sign = evolutionPercentage > 0
	                    ? ("+" + GuiHelpers.FormatTooltip(evolutionPercentage, false))
	                    : GuiHelpers.FormatTooltip(evolutionPercentage, false);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Percent", sign);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Evolution", evolution);
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	        }
	        else if (tooltipClass == "PlanetVariable")
	        {
	            currentPlanet = clientData as Planet;
	            getLabelParam = !currentPlanet.IsColonized;
	            if (content == "PopulationUnit")
	            {
	                var currentPopulation = currentPlanet.GetPropertyValue(SimulationObjectProperties.Population);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Population",
	                    GuiHelpers.FormatTooltip(currentPopulation) +
	                    AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Population));
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	            else if (content == "PopulationCapacity")
	            {
	                var maxPopulation = currentPlanet.GetPropertyValue(SimulationObjectProperties.MaxPopulation);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Population",
	                    GuiHelpers.FormatTooltip(maxPopulation) +
	                    AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxPopulation));
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	            else if (content == "PopulationCapacityPotential")
	            {
	                var maxPopulation = currentPlanet.GetPropertyValue(SimulationObjectProperties.MaxPopulation);
	                VariableTitle.Text = VariableTitle.Text.Replace("$Population",
	                    GuiHelpers.FormatTooltip(maxPopulation)
	                    + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxPopulation));
	                ApplyTextToControl(VariableTitle, VariableTitle.Text);
	            }
	        }

	        // These resource variables get a value line in the effects heading, read from
	        // whichever object field this call set: star system first, then planet, then empire.
	        if (content == "Food" || content == "Industry" || content == "MoneyNet" || content == "Money" ||
	            content == "Science" ||
	            content == "FoodSurplus" || content == "ScienceNet" || content == "Production")
	        {
	            var strValue = string.Empty;
	            if (currentStarSystem != null)
	            {
	                strValue = GuiHelpers.FormatTooltip(currentStarSystem.GetPropertyValue(content));
	            }
	            else if (currentPlanet != null)
	            {
	                // getLabelParam is true for an uncolonized planet, so the second argument of
	                // this lookup is then false.
	                strValue = GuiHelpers.FormatTooltip(currentPlanet.GetPropertyValue(content, !getLabelParam));
	            }
	            else if (currentEmpire != null)
	            {
	                // For an empire, Money and Science are swapped for their net counterparts;
	                // because content itself changes, the value, its symbol, the effect rows below
	                // and the layout check all use the net key.
	                if (content == SimulationObjectProperties.Money)
	                    content = SimulationObjectProperties.MoneyNet;
	                if (content == SimulationObjectProperties.Science)
	                    content = SimulationObjectProperties.ScienceNet;
	                strValue = GuiHelpers.FormatTooltip(currentEmpire.GetPropertyValue(content));
	            }
	            AGEcontrol.Localiser.LocalizeString("%VariableValueFormat", out EffectsTitle.Text);
	            // The $Value in the localized format becomes the number, a space and the
	            // variable's symbol.
	            EffectsTitle.Text = EffectsTitle.Text.Replace("$Value", strValue + " " + AGEmanager.Instance.FetchSymbol(content));
	        }
	        else if (content == SimulationObjectProperties.StackedOverProduction)
	        {
	            // Stacked overproduction shows its current and maximum values rounded to whole
	            // numbers, so 12.6 of 40 shows as 13 and 40; it gets no effect rows, yet its
	            // heading is still laid out below.
	            var value = currentStarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
	            var maxValue = currentStarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
	            AGEcontrol.Localiser.LocalizeString("%StackedOverProductionVariableValueFormat", out EffectsTitle.Text);
	            EffectsTitle.Text = EffectsTitle.Text.Replace("$Value", Mathf.RoundToInt(value).ToString());
	            EffectsTitle.Text = EffectsTitle.Text.Replace("$MaxValue", Mathf.RoundToInt(maxValue).ToString());
	        }
	        else
	        {
	            // Every other variable gets a generic effects heading key.
	            EffectsTitle.Text = "%VariableEffects";
	        }

	        // Effect rows are generated only when the client data is a SimulationObjectWrapper.
	        if (clientData is SimulationObjectWrapper)
	        {
	            var soWrapper = clientData as SimulationObjectWrapper;
	            // Sub effects for net value of money and science
	            if (content == SimulationObjectProperties.MoneyNet)
	            {
	                // A net value is explained by two rows, the gross amount and its upkeep, both
	                // generated with max set.
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.Money, getLabelParam,
	                    getModifiersOrigin, max: true);
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.Upkeep, getLabelParam,
	                    getModifiersOrigin,
	                    max: true);
	            }
	            else if (content == SimulationObjectProperties.ScienceNet)
	            {
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.Science, getLabelParam,
	                    getModifiersOrigin, max: true);
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.ScienceUpkeep, getLabelParam,
	                    getModifiersOrigin,
	                    max: true);
	            }
	            else if (content == SimulationObjectProperties.FoodSurplus)
	            {
	                // Surplus and production first list their base property and then their own
	                // row, with that base passed as the sub-value list.
	                string[] subValues = {SimulationObjectProperties.Food};
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.Food, getLabelParam, getModifiersOrigin, max: true);
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, content, getLabelParam, getModifiersOrigin, true, subValues, max: true);
	            }
	            else if (content == SimulationObjectProperties.Production)
	            {
	                string[] subValues = {SimulationObjectProperties.Industry};
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, SimulationObjectProperties.Industry, getLabelParam,
	                    getModifiersOrigin, max: true);
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, content, getLabelParam, getModifiersOrigin, true, subValues, max: true);
	            }
                else if (content == SimulationObjectProperties.TradeRoutesBonuses ||
	                     content == SimulationObjectProperties.TradeRoutesDistanceBonusFactor)
                {
                    // Trade-route multipliers are the only rows generated with max false.
                    effectMapper.GenerateEffect(soWrapper.SimulationObject, content, getLabelParam,
                        getModifiersOrigin, max: false);
                }
	            else if (content != SimulationObjectProperties.StackedOverProduction)
	            {
	                // Each remaining variable gets one row for itself.
	                effectMapper.GenerateEffect(soWrapper.SimulationObject, content, getLabelParam, getModifiersOrigin, max: true); 
	            }
	        }
	    }

	    // Layout starts one margin from the top; each visible control advances currentY by its
	    // height plus a margin, and a control with empty text is hidden without taking space.
	    float currentY = Margin;
		PlaceAndShowControl(VariableTitle , ref currentY ) ;
		PlaceAndShowControl(DescriptionLabel , ref currentY ) ;

		// The heading shows when there are rows, or for stacked overproduction, whose heading
		// carries the value.
		if ( effectMapper.GetEffectsCount() > 0 || content == SimulationObjectProperties.StackedOverProduction)
		{
			EffectsTitle.Visible = true ;
			PlaceAndShowControl(EffectsTitle , ref currentY );
			if (effectMapper.GetEffectsCount() > 0)
			{
				// The trailing margin is dropped so the table sits directly under the heading.
				currentY -= Margin ;
				EffectsTable.Position.y = currentY ;
				int numOfChildren = effectMapper.GetEffectsCount();
				if(! forceOneColumn )
					numOfChildren = (numOfChildren + 1) / 2 ;
				AGEformTable formTable = EffectsTable.GetComponent<AGEformTable>() ;
				// The table height comes from the form's metrics: 3 lines with child height 20,
				// spacing 4 and vertical margin 10 give 10 + 60 + 8 = 78.
				EffectsTable.Position.height = formTable.VerticalMargin + formTable.ChildHeight*numOfChildren + formTable.VerticalSpacing*(numOfChildren-1);
				EffectsTable.Visible = true;
				currentY += EffectsTable.Position.height + Margin ;
                // Rows are sorted only after the table has been sized and shown.
                formTable.Sort();
            }
		}
		else
		{
			EffectsTitle.Visible = false;
			EffectsTable.Visible = false;
		}
		
		// The final currentY, including the last margin, becomes the tooltip height, and the whole
		// tooltip takes the background rectangle.
		Background.Position.height = currentY ;
		AGEcontrol.Position = Background.Position ;
	}
}
