/*
 * Assembles an empire AI from science, income, ship design and attitude layers, using the
 * expansion-pack income and ship design layers when the DLC is active. RefreshRegistryValues
 * clears the shared AI context, refills it from registry paths for the science and attitude
 * layers, and only then runs the base refresh. ProcessOrders carries out research and tax orders
 * that the layers post on the blackboard, removing each message once it has been handled.
 */
using System.Collections.Generic;

using UnityEngine;

public class AI_Empire : AI
{
	/// <summary>
	/// Blackboard keys used by the layers. Only the research and tax orders are consumed in this
	/// class.
	/// </summary>
	public static class Message
	{
		public static StaticString ResearchOrder = new StaticString("Order_Research");
		public static StaticString TaxOrder = new StaticString("Order_Tax");
		public static StaticString ResearchOrientationOrder = new StaticString("Order_ResearchOrientation");
		public static StaticString ShipNeedsRequest = new StaticString("Request_ShipNeeds");
		public static StaticString ShipRequest = new StaticString("Request_ShipBuilding");
		public static StaticString ModuleOrientationAlert = new StaticString("Alert_ModuleOrientation");
		public static StaticString BuildingOrientationAlert = new StaticString("Alert_BuildingOrientation");
	}

	public AI_Empire(Empire empire) : base(empire)
	{
		ScienceLayer = new AILayer_Science(this);

		// The properties keep their base types, so the expansion-pack layers are used through
		// those types.
		if (DLC.ExpansionPack.Activated)
		{
			IncomeLayer = new AILayer_Income_Xp1(this);
			ShipDesignLayer = new AILayer_ShipDesign_Xp1(this);
		}
		else
		{
			IncomeLayer = new AILayer_Income(this);
			ShipDesignLayer = new AILayer_ShipDesign(this);
		}

		AttitudeLayer = new AILayer_Attitude(this);

		// Layers are appended in this order: science, income, ship design, attitude.
		layers.Add(ScienceLayer);
		layers.Add(IncomeLayer);
		layers.Add(ShipDesignLayer);
		layers.Add(AttitudeLayer);
	}

	public AILayer_Science ScienceLayer { get; private set; }
	public AILayer_Income IncomeLayer { get; private set; }
	public AILayer_ShipDesign ShipDesignLayer { get; private set; }
	public AILayer_Attitude AttitudeLayer { get; private set; }

	public override void RefreshRegistryValues()
	{	
		// Clearing first means no value from an earlier refresh survives.
		AIContext.Clear();

		// Every science key shares the Layer_Science registry path. Cost, interest, weighting and
		// Invasion entries pass 0, Military passes 0.5, defense and weapon modules pass 0.2,
		// planet types pass 0.8, and the rest pass 1.
		SetContextFromRegistry("TechnoCostWeightingCoef", "/Game/AI/Empire/Layer_Science/", 0);
		SetContextFromRegistry("TechnoCostWeightingPower", "/Game/AI/Empire/Layer_Science/", 0);
		SetContextFromRegistry("TechnoInterestWeightingCoef", "/Game/AI/Empire/Layer_Science/", 0);
		SetContextFromRegistry("TechnoInterestWeightingPower", "/Game/AI/Empire/Layer_Science/", 0);

		SetContextFromRegistry("Food", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Industry", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Money", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Science", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Diplomacy", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Approval", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Expand", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("Military", "/Game/AI/Empire/Layer_Science/", 0.5f);
		SetContextFromRegistry("Invasion", "/Game/AI/Empire/Layer_Science/", 0);

		SetContextFromRegistry("DefenseModuleLaser", "/Game/AI/Empire/Layer_Science/", 0.2f);
		SetContextFromRegistry("DefenseModuleKinetic", "/Game/AI/Empire/Layer_Science/", 0.2f);
		SetContextFromRegistry("DefenseModuleMissile", "/Game/AI/Empire/Layer_Science/", 0.2f);
		
		SetContextFromRegistry("WeaponModuleLaser", "/Game/AI/Empire/Layer_Science/", 0.2f);
		SetContextFromRegistry("WeaponModuleKinetic", "/Game/AI/Empire/Layer_Science/", 0.2f);
		SetContextFromRegistry("WeaponModuleMissile", "/Game/AI/Empire/Layer_Science/", 0.2f);

		SetContextFromRegistry("PlanetTypeArid", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeTundra", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeDesert", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeArctic", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeLava", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeBarren", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeAsteroids", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeGasHydrogen", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeGasHelium", "/Game/AI/Empire/Layer_Science/", 0.8f);
		SetContextFromRegistry("PlanetTypeGasMethane", "/Game/AI/Empire/Layer_Science/", 0.8f);

		SetContextFromRegistry("Movement", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("DeadEnd", "/Game/AI/Empire/Layer_Science/", 1f);

		SetContextFromRegistry("AmasPeace", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("AmasOpenBorder", "/Game/AI/Empire/Layer_Science/", 1f);
		SetContextFromRegistry("AmasAlliance", "/Game/AI/Empire/Layer_Science/", 1f);

		// The three attitude thresholds are read from the Layer_Attitude path instead.
		SetContextFromRegistry("NonAgressionDelayForPeaceful", "/Game/AI/Empire/Layer_Attitude/", 10f);
		SetContextFromRegistry("TensionTreshold", "/Game/AI/Empire/Layer_Attitude/", 0.6f);
		SetContextFromRegistry("MilitaryPowerTreshold", "/Game/AI/Empire/Layer_Attitude/", 800f);

		// The base refresh runs only after every context value has been set.
		base.RefreshRegistryValues();
	}

	/// <summary>
	/// Adds nothing; this class's context values come from RefreshRegistryValues.
	/// </summary>
	protected override void FillContext()
	{
	}
	
	protected override void ProcessOrders()
	{
		if (AIBlackboard.ContainsKey(Message.ResearchOrder))
		{
			AIMessage message = AIBlackboard[AI_Empire.Message.ResearchOrder];
			// Each parameter is treated as a ProductionElement and queued in turn. A failed queue
			// is logged, and the loop moves on to the remaining technologies.
			for (uint i = 0; i < message.GetParametersCount(); i++)
			{
				AILayer_Science.ProductionElement productionElement = message.GetParameter(i) as AILayer_Science.ProductionElement;
				if (!Empire.DepartmentOfScience.OrderQueueResearch(productionElement.Technology))
					Diagnostics.LogError("[AI_Empire] Process message " + Message.ResearchOrder + " error : can't order queue research : " + productionElement.Technology.Name);
			}			
			// The message is removed whether or not every item was queued, so each order is
			// processed once.
			AIBlackboard.Remove(Message.ResearchOrder);
		}
		if (AIBlackboard.ContainsKey(Message.TaxOrder))
		{
			AIMessage message = AIBlackboard[AI_Empire.Message.TaxOrder];
			// Parameter 0 is unboxed directly to float, so the tax message must carry a float
			// percentage as its first parameter.
			float percentage = (float)message.GetParameter(0);
			Empire.DepartmentOfTheTreasury.OrderChangeTax(percentage);
			AIBlackboard.Remove(Message.TaxOrder);
		}
	}
}
