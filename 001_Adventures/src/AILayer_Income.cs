/*
 * Runs an AI empire's economy each turn. BeginProcess rebuilds a list of per-star-system AI
 * settings and may post a building-orientation alert. Process then runs science, production and
 * food passes that reassign systems, and a tax pass that searches tax rates and may move systems
 * to or from money. A final pass re-issues the balanced order for every system still marked
 * balanced. Several passes only set the local AssignationName back to balanced, so that final pass
 * is what turns those changes into orders. Tax searches set DepartmentOfTheTreasury.TaxRate and
 * read empire properties back, so each probe changes the live rate until the chosen one is written
 * last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AILayer_Income : AILayer
{
	/// <summary>
	/// Consumes any pending ship-needs request, then rebuilds starSystemSettings and
	/// developpedSystemCount from scratch. Both are cleared first, so nothing carries over between
	/// turns.
	/// </summary>
	public override IEnumerator BeginProcess()
	{
		if (this.Parent.AIBlackboard.ContainsKey(AI_Empire.Message.ShipNeedsRequest))
		{
			AIMessage aimessage = this.Parent.AIBlackboard[AI_Empire.Message.ShipNeedsRequest];
			// The request must carry one parameter per ShipNeeds member, which is three with the
			// enum as declared.
			Diagnostics.Assert(aimessage.GetParametersCount() == this.shipNeeds.Length, "[AILayer_Income] BeginProcess : Invalide number of parameter for Ship needs request.");
			// The request's parameters are not copied; every need is reset to zero and the message
			// is removed so it is handled only once.
			for (int i = 0; i < this.shipNeedsNames.Length; i++)
			{
				this.shipNeeds[i] = 0f;
			}
			this.Parent.AIBlackboard.Remove(AI_Empire.Message.ShipNeedsRequest);
		}
		this.starSystemSettings.Clear();
		this.developpedSystemCount = 0;
		int count = this.Empire.DepartmentOfTheInterior.StarSystems.Count;
		for (int j = 0; j < count; j++)
		{
			AIStarSystemSettings setting = this.Empire.DepartmentOfTheInterior.StarSystems[j].GetAISettings(this.Empire);
			// Classifies each system, may issue reassignment orders, and appends it to
			// starSystemSettings.
			this.ResetStarSystemSettings(setting);
		}
		// Example with buildingBoostSystemFactor 0.75 and four systems: the threshold is 3, so
		// four developed systems post the alert and three do not.
		if ((float)this.developpedSystemCount > (float)this.starSystemSettings.Count * this.buildingBoostSystemFactor)
		{
			// Carries the boost names and values as two parallel arrays, in the order they were
			// read from the registry.
			this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Empire.Message.BuildingOrientationAlert, AIMessage.AIMessageType.Alert, 1, 0, new object[]
			{
				this.buildingBoostNames,
				this.buildingBoostValues
			}));
		}
		yield return null;
	}

	public override IEnumerator EndProcess()
	{
		yield return null;
	}

	/// <summary>
	/// Order matters: science, production and food only edit local assignments, tax searches rates
	/// and may move systems to money, and the balanced pass runs last so that every system reverted
	/// to balanced gets its order.
	/// </summary>
	public override IEnumerator Process()
	{
		this.ScienceAssignementComponent();
		this.ProductionAssignementComponent();
		this.FoodAssignementComponent();
		// The nested tax enumerator is yielded instead of being called like the other components.
		yield return this.TaxComponent();
		this.BalancedAssignementComponent();
		yield return null;
	}

	/// <summary>
	/// Every value read here replaces the matching field initializer; the second argument is the
	/// default when the registry has no entry. Until this runs, the building-boost arrays stay
	/// null.
	/// </summary>
	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();
		this.starSystemAssignationNone = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/None", "StarSystemAssignationNone");
		this.starSystemAssignationBalanced = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Balanced", "StarSystemAssignationBalanced");
		this.starSystemAssignationMilitary = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Military", "StarSystemAssignationMilitary");
		this.starSystemAssignationFood = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Food", "StarSystemAssignationFood");
		this.starSystemAssignationIndustry = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Industry", "StarSystemAssignationIndustry");
		this.starSystemAssignationMoney = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Money", "StarSystemAssignationMoney");
		this.starSystemAssignationScience = (StaticString)this.Empire.PersonalityController.GetRegistryValue<string>("/Game/AI/Empire/Layer_Income/StarSystemAssignations/Science", "StarSystemAssignationScience");
		// Fractions in the 0 to 1 range, compared against a system's PopulationPercent and
		// DevelopmentPercent.
		this.populationPercentMin = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/PopulationPercentMin", 0.5f);
		this.developmentPercentMin = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/DevelopmentPercentMin", 0.5f);
		this.scienceOrientedMaxPercent = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Science/OrientedSystemPercent", 0.25f);
		// The science range is measured in turns needed to research an average available
		// technology.
		this.scienceTargetRange.Min = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Science/TargetMinTurn", 5f);
		this.scienceTargetRange.Max = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Science/TargetMaxTurn", 7f);
		this.industryOrientedMaxPercent = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Industry/OrientedSystemPercent", 0.25f);
		this.moneyOrientedMaxPercent = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/OrientedSystemPercent", 0.25f);
		// The money range is a fraction: net income relative to colonization in TaxComponent, and
		// relative to upkeep or the bank account in ComputeMoneyGap.
		this.moneyTargetRange.Min = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/TargetMinGain", 0.01f);
		this.moneyTargetRange.Max = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/TargetMaxGain", 0.05f);
		this.underApprovalPercentMax = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/UnderApprovalPercent", 0.1f);
		this.systemApprovalMin = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/SystemApprovalMin", 30f);
		this.empireApprovalMin = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/EmpireApprovalMin", 30f);
		this.fisFactor = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/FISFactor", 1f);
		this.taxMinLimit = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/TaxMinLimit", 20f);
		this.fimsEcartType = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/FIMSEcartType", 1f);
		this.minimalOwnershipForTaxPurpose = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Money/MinimalOwnershipForTaxPurpose", 0.9f);
		this.militaryOrientedMaxPercent = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Military/OrientedSystemPercent", 0.3f);
		this.buildingBoostSystemFactor = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/Science/BuildingBoost/NumberOfSystemWellDevLimit", 0.75f);
		// Semicolon-separated lists that are sent as the two parallel parameters of the
		// building-orientation alert.
		this.buildingBoostNames = this.Empire.PersonalityController.GetRegistryArrayValue<string>("/Game/AI/Empire/Layer_Income/Science/BuildingBoost/BoostParameters", "Food;Money;Industry;Science;Approval");
		this.buildingBoostValues = this.Empire.PersonalityController.GetRegistryArrayValue<float>("/Game/AI/Empire/Layer_Income/Science/BuildingBoost/BoostValues", "1;1;1;1;1");
		// Weights applied by GetTaxRateFIMSPower when the overall tax search compares rates.
		this.taxRateMoneyWeight = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/Money", 1f);
		this.taxRateFoodWeight = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/Food", 1f);
		this.taxRateIndustryWeight = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/Industry", 1f);
		this.taxRateScienceWeight = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/Science", 1f);
		// When the bank account exceeds the critical threshold, the first tax search accepts a net
		// loss of up to this fraction of the balance.
		this.taxRateAllowedMoneyLossFactor = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/AllowedMoneyLossFactor", 0.1f);
		this.taxRateBankAccountCriticalThreshold = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Empire/Layer_Income/TaxRate/BankAccountCriticalThreshold", 100f);
	}

	/// <summary>
	/// Loads the technology datatable used by ComputeScienceGap and sizes shipNeeds to the number
	/// of ShipNeeds members, all starting at zero.
	/// </summary>
	public AILayer_Income(AI_Empire parent) : base(parent)
	{
		this.technoTable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
		this.shipNeedsNames = Enum.GetNames(typeof(AILayer_Income.ShipNeeds));
		this.shipNeeds = new float[this.shipNeedsNames.Length];
		for (int i = 0; i < this.shipNeedsNames.Length; i++)
		{
			this.shipNeeds[i] = 0f;
		}
	}

	/// <summary>
	/// A system above developmentPercentMin counts as developed. A money-assigned system at or
	/// below that level is ordered back to balanced. A system with the None assignation gets its
	/// system AI enabled and is ordered to balanced. This method never changes
	/// setting.AssignationName itself.
	/// </summary>
	protected virtual void ResetStarSystemSettings(AIStarSystemSettings setting)
	{
		if (setting.DevelopmentPercent > this.developmentPercentMin)
		{
			this.developpedSystemCount++;
		}
		else if (setting.AssignationName == this.starSystemAssignationMoney)
		{
			this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(setting.StarSystem, this.starSystemAssignationBalanced);
		}
		if (setting.AssignationName == this.starSystemAssignationNone)
		{
			setting.StarSystem.SystemAI.Enable = true;
			this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(setting.StarSystem, this.starSystemAssignationBalanced);
		}
		this.starSystemSettings.Add(setting);
	}

	/// <summary>
	/// Searches for the best tax rate, reports it with a TaxOrder message, then adjusts
	/// money-oriented systems based on approval and relative income.
	/// </summary>
	protected virtual IEnumerator TaxComponent()
	{
		yield return this.FindBestTaxOverall();
		float moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
		// Example: MoneyNet 10 with ColonizationPercent 0.5 gives 10 / 50 = 0.2, which is then
		// compared with the money target range.
		float netPercent = moneyNet / (100f * this.Empire.Galaxy.ColonizationPercent);
		this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Empire.Message.TaxOrder, AIMessage.AIMessageType.Alert, 1, 1, new object[]
		{
			this.Empire.DepartmentOfTheTreasury.TaxRate
		}));
		float empireApproval = this.Empire.GetPropertyValue(SimulationObjectProperties.Approval);
		float percentSystem = this.ComputeUnderApprovalStarSystemPercent();
		// Money systems are added if empire approval is low, if too large a share of systems is
		// under approval, or if relative income is at or below the minimum.
		if (empireApproval < this.empireApprovalMin || percentSystem > this.underApprovalPercentMax || netPercent <= this.moneyTargetRange.Min)
		{
			List<AIStarSystemSettings> moneyOrientedSystem = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationMoney);
			// The cap rounds up. For example, five systems at 0.25 give 1.25, which becomes 2.
			int maxMoneyOriented = Mathf.CeilToInt((float)this.starSystemSettings.Count * this.moneyOrientedMaxPercent);
			if (maxMoneyOriented > moneyOrientedSystem.Count)
			{
				List<AIStarSystemSettings> nonAssignedSystem = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationBalanced);
				// Only balanced systems are candidates; they are ordered by their Industry
				// comparison before conversion.
				nonAssignedSystem.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => left.CompareBy(SimulationObjectProperties.Industry, right));
				int moneyOrientedCount = moneyOrientedSystem.Count;
				for (int index = 0; index < nonAssignedSystem.Count; index++)
				{
					nonAssignedSystem[index].AssignationName = this.starSystemAssignationMoney;
					this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(nonAssignedSystem[index].StarSystem, this.starSystemAssignationMoney);
					moneyOrientedCount++;
					// The converted system's industry strength is added as an estimate of the
					// money it will bring, and the relative income is recomputed from that
					// estimate.
					moneyNet += nonAssignedSystem[index].GetPropertyStrength(SimulationObjectProperties.Industry);
					netPercent = moneyNet / (100f * this.Empire.Galaxy.ColonizationPercent);
					// Stops at the cap or once the estimate clears the minimum; at least one
					// candidate is converted whenever any exists.
					if (moneyOrientedCount >= maxMoneyOriented || netPercent > this.moneyTargetRange.Min)
					{
						break;
					}
				}
			}
		}
		else if (empireApproval > this.empireApprovalMin && netPercent > this.moneyTargetRange.Max)
		{
			List<AIStarSystemSettings> moneyOrientedSystem2 = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationMoney);
			if (0 < moneyOrientedSystem2.Count)
			{
				// The first system after sorting by the negated Money comparison is only marked
				// balanced here. BalancedAssignementComponent later issues its order.
				moneyOrientedSystem2.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => -1 * left.CompareBy(SimulationObjectProperties.Money, right));
				moneyOrientedSystem2[0].AssignationName = this.starSystemAssignationBalanced;
			}
		}
		yield break;
	}

	/// <summary>
	/// Turns every local balanced mark into a real assignment order, including marks set without an
	/// order by the earlier passes.
	/// </summary>
	private void BalancedAssignementComponent()
	{
		List<AIStarSystemSettings> balancedAssignement = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationBalanced);
		for (int index = 0; index < balancedAssignement.Count; index++)
		{
			this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(balancedAssignement[index].StarSystem, this.starSystemAssignationBalanced);
		}
	}

	/// <summary>
	/// Returns how far net income is from the money target. While income is negative, the goal is a
	/// fraction of the bank account. For example, net -20 with a bank of 1000 and Min 0.01 gives
	/// -20 - 10 = -30.
	/// </summary>
	private float ComputeMoneyGap()
	{
		float moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
		if (0f > moneyNet)
		{
			float bankAccount = this.Empire.DepartmentOfTheTreasury.BankAccount;
			float goal = this.moneyTargetRange.Min * bankAccount;
			return moneyNet - goal;
		}
		float upKeep = Mathf.Abs(this.Empire.GetPropertyValue(SimulationObjectProperties.Upkeep));
		// Income as a fraction of upkeep. For example, net 100 against upkeep 1000 is 0.1; with
		// Max 0.05 the excess is 100 - 50 = 50, and a ratio below Max returns zero.
		float goal2 = moneyNet / upKeep;
		if (goal2 < this.moneyTargetRange.Max)
		{
			return 0f;
		}
		return moneyNet - this.moneyTargetRange.Max * upKeep;
	}

	/// <summary>
	/// Averages the cost of every technology in the Available state, then measures the turns one
	/// needs at current science.
	/// </summary>
	private float ComputeScienceGap()
	{
		Technology[] values = this.technoTable.GetValues();
		float techCostMean = 0f;
		int nonDiscoveredTechCount = 0;
		for (int index = 0; index < values.Length; index++)
		{
			if (this.Empire.DepartmentOfScience.GetTechnologyState(values[index]) == Technology.State.Available)
			{
				nonDiscoveredTechCount++;
				techCostMean += values[index].GetCost(this.Empire, null);
			}
		}
		techCostMean /= (float)nonDiscoveredTechCount;
		float science = this.Empire.GetPropertyValue(SimulationObjectProperties.Science);
		// Example: a mean cost of 100 at science 10 takes 10 turns, slower than Max 7, so the
		// result is 10 - 100/7, about -4.29. Science 30 takes 3.33 turns, faster than Min 5, so
		// the result is 30 - 20 = 10. A turn count from Min up to Max returns zero.
		float techTurn = techCostMean / science;
		float minGoal = techCostMean / this.scienceTargetRange.Min;
		float maxGoal = techCostMean / this.scienceTargetRange.Max;
		if (techTurn > this.scienceTargetRange.Max)
		{
			return science - maxGoal;
		}
		if (techTurn > this.scienceTargetRange.Min)
		{
			return 0f;
		}
		return science - minGoal;
	}

	private void ComputeTaxValues(ref float moneyGap, ref float approvalPercent)
	{
		moneyGap = this.ComputeMoneyGap();
		approvalPercent = this.ComputeUnderApprovalStarSystemPercent();
	}

	/// <summary>
	/// Only fully owned systems (ownership at least 1) can count as under approval, but the divisor
	/// is every system. For example, four systems with one such system give 0.25.
	/// </summary>
	private float ComputeUnderApprovalStarSystemPercent()
	{
		int underApprovalCount = 0;
		for (int index = 0; index < this.starSystemSettings.Count; index++)
		{
			if (this.starSystemSettings[index].StarSystem.CurrentOwnership >= 1f)
			{
				float approval = this.starSystemSettings[index].StarSystem.GetPropertyValue(SimulationObjectProperties.Approval);
				if (approval < this.systemApprovalMin)
				{
					underApprovalCount++;
				}
			}
		}
		// With no systems this is 0 / 0, which gives NaN, so the under-approval comparison in
		// TaxComponent is false.
		return (float)underApprovalCount / (float)this.starSystemSettings.Count;
	}

	/// <summary>
	/// Walks the tax rate in steps of modifier times 5 from its current value. It keeps the last
	/// rate whose combined change in unweighted power and money, relative to the last accepted
	/// rate, is non-negative, and finally writes that rate back.
	/// </summary>
	private void FindBestTax(int modifier)
	{
		float moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
		float newMoneyNet = moneyNet;
		float fisPower = this.GetFIMSPower();
		float newFIDSPower = fisPower;
		float taxStep = (float)modifier * 5f;
		float bestTax = this.Empire.DepartmentOfTheTreasury.TaxRate;
		while (this.Empire.DepartmentOfTheTreasury.TaxRate + 5f >= 0f && this.Empire.DepartmentOfTheTreasury.TaxRate + 5f <= 100f)
		{
			float oldFIDSPower = fisPower;
			this.Empire.DepartmentOfTheTreasury.TaxRate = this.Empire.DepartmentOfTheTreasury.TaxRate + taxStep;
			fisPower = this.GetFIMSPower();
			moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
			// A rate that makes income negative ends the walk; the code after the loop restores
			// bestTax.
			if (moneyNet < 0f)
			{
				break;
			}
			// Steps that leave the power unchanged are skipped without comparison, so the walk
			// keeps moving.
			if (oldFIDSPower != fisPower)
			{
				float fidsGap = fisPower - newFIDSPower;
				float moneyGap = moneyNet - newMoneyNet;
				fidsGap *= this.fisFactor;
				if (fidsGap + moneyGap >= 0f)
				{
					bestTax = this.Empire.DepartmentOfTheTreasury.TaxRate;
					newMoneyNet = moneyNet;
					newFIDSPower = fisPower;
					continue;
				}
				// Example with fisFactor 1 and fimsEcartType 1: a power change of -3 and a money
				// change of 2.5 give -0.5. That is not accepted, but -0.5 + 1 is within the
				// tolerance, so the walk continues instead of reverting.
				if (fidsGap + moneyGap + this.fimsEcartType >= 0f)
				{
					continue;
				}
				this.Empire.DepartmentOfTheTreasury.TaxRate = bestTax;
				break;
			}
		}
		if (this.Empire.DepartmentOfTheTreasury.TaxRate != bestTax)
		{
			this.Empire.DepartmentOfTheTreasury.TaxRate = bestTax;
		}
	}

	/// <summary>
	/// Runs in two phases. The first finds the lowest rate, in steps of 5 from 0, whose net income
	/// beats the allowed minimum. The second climbs from that rate looking for higher weighted
	/// power without changing the empire approval status.
	/// </summary>
	private IEnumerator FindBestTaxOverall()
	{
		// Find taxrate above money minimum
		float moneyNet = float.MinValue;
		float taxStep = 5f;
		float currentTax = 0f;
		float minimalGain = 0f;
		// Example: a bank of 1000 with a loss factor of 0.1 sets the minimum to -100, so a rate
		// with a net of -50 already qualifies. At or below the threshold, income must be positive.
		if (this.Empire.DepartmentOfTheTreasury.BankAccount > this.taxRateBankAccountCriticalThreshold)
		{
			minimalGain = -this.Empire.DepartmentOfTheTreasury.BankAccount * this.taxRateAllowedMoneyLossFactor;
		}
		while (currentTax <= 100f)
		{
			this.Empire.DepartmentOfTheTreasury.TaxRate = currentTax;
			moneyNet = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
			if (moneyNet > minimalGain)
			{
				break;
			}
			currentTax += taxStep;
		}

		yield return null;

		// Find the tax rate with, at worst, same apoproval status and maximal IMF power
		StaticString currentEmpireApproval = this.Empire.SimulationObject.GetDescriptorNameFromType("EmpireApprovalStatus");
		StaticString bestEmpireApproval = currentEmpireApproval;
		float bestFIDS = this.GetTaxRateFIMSPower();
		float bestTax = currentTax;

		currentTax += taxStep;
		// The loop ends after the first rate whose status differs; that rate is probed but never
		// chosen.
		while (currentTax <= 100f && currentEmpireApproval == bestEmpireApproval)
		{
			this.Empire.DepartmentOfTheTreasury.TaxRate = currentTax;
			float currentFIDS = this.GetTaxRateFIMSPower();
			currentEmpireApproval = this.Empire.SimulationObject.GetDescriptorNameFromType("EmpireApprovalStatus");

			if (currentEmpireApproval == bestEmpireApproval && currentFIDS > bestFIDS)
			{
				bestTax = currentTax;
				bestFIDS = currentFIDS;
			}
			currentTax += taxStep;
		}

		// If no rate satisfied the first phase, currentTax ends at 105 while the live rate is 100.
		// The second loop then starts at 110 and is skipped, so this clamp turns 105 into 100.
		bestTax = Mathf.Min(100, bestTax);

		// The live rate is still the last one probed, so the chosen rate is written back here.
		if (this.Empire.DepartmentOfTheTreasury.TaxRate != bestTax)
		{
			this.Empire.DepartmentOfTheTreasury.TaxRate = bestTax;
		}
	}

	/// <summary>
	/// Among balanced and food systems, those below populationPercentMin are ordered to food. Food
	/// systems that reached the threshold are only marked balanced locally, and the final balanced
	/// pass issues their order.
	/// </summary>
	private void FoodAssignementComponent()
	{
		List<AIStarSystemSettings> starSystemForFood = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationBalanced || starSystemSettings.AssignationName == this.starSystemAssignationFood);
		for (int index = 0; index < starSystemForFood.Count; index++)
		{
			if (starSystemForFood[index].PopulationPercent < this.populationPercentMin)
			{
				this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(starSystemForFood[index].StarSystem, this.starSystemAssignationFood);
				starSystemForFood[index].AssignationName = this.starSystemAssignationFood;
			}
			else if (starSystemForFood[index].AssignationName != this.starSystemAssignationBalanced)
			{
				starSystemForFood[index].AssignationName = this.starSystemAssignationBalanced;
			}
		}
	}

	/// <summary>
	/// Unweighted sum of food surplus, production and net science, used by FindBestTax to compare
	/// rates.
	/// </summary>
	private float GetFIMSPower()
	{
		float fisPower = this.Empire.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
		fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.Production);
		fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet);
		return fisPower;
	}

	/// <summary>
	/// Sets the live tax rate to index times 5, so index 4 gives 20, and leaves it there. It
	/// returns net money, plus the other three yields only when net money is not negative.
	/// </summary>
	private float GetTaxWeight(int index)
	{
		float tax = (float)index * 5f;
		this.Empire.DepartmentOfTheTreasury.TaxRate = tax;
		float fisPower = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
		if (fisPower >= 0f)
		{
			fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
			fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.Production);
			fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet);
		}
		return fisPower;
	}

	/// <summary>
	/// Weighted sum of the four yields, including money, that ranks rates in the overall tax
	/// search.
	/// </summary>
	private float GetTaxRateFIMSPower()
	{
		float fisPower = this.Empire.GetPropertyValue(SimulationObjectProperties.FoodSurplus) * this.taxRateFoodWeight;
		fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.Production) * this.taxRateIndustryWeight;
		fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet) * this.taxRateScienceWeight;
		fisPower += this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet) * this.taxRateMoneyWeight;
		return fisPower;
	}

	/// <summary>
	/// Aims for a capped number of systems building ships. The cap is floor(count times
	/// militaryOrientedMaxPercent), at least 1. For example, seven systems at 0.3 give 2; with one
	/// shipyard already present, one more system is converted.
	/// </summary>
	private void MilitaryAssignementComponent()
	{
		int maxNumberOfOrientedShipYard = Mathf.FloorToInt((float)this.starSystemSettings.Count * this.militaryOrientedMaxPercent);
		if (maxNumberOfOrientedShipYard == 0)
		{
			maxNumberOfOrientedShipYard = 1;
		}
		int shipyardCount = 0;
		for (int index = 0; index < this.starSystemSettings.Count; index++)
		{
			ConstructionQueue constructionQueueByStarSystem = this.Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(this.starSystemSettings[index].StarSystem);
			// A system counts as a shipyard only when the head of its construction queue is a
			// ShipDesign.
			if (constructionQueueByStarSystem != null && constructionQueueByStarSystem.Peek() != null && constructionQueueByStarSystem.Peek().ConstructibleElement is ShipDesign)
			{
				shipyardCount++;
			}
		}
		if (shipyardCount < maxNumberOfOrientedShipYard)
		{
			// Systems already assigned to science, industry or military are never chosen; the rest
			// are ordered by their Industry comparison.
			List<AIStarSystemSettings> assignationList = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName != this.starSystemAssignationScience && starSystemSettings.AssignationName != this.starSystemAssignationIndustry && starSystemSettings.AssignationName != this.starSystemAssignationMilitary);
			assignationList.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => left.CompareBy(SimulationObjectProperties.Industry, right));
			maxNumberOfOrientedShipYard = Mathf.Min(maxNumberOfOrientedShipYard - shipyardCount, assignationList.Count);
			for (int index = 0; index < maxNumberOfOrientedShipYard; index++)
			{
				this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(assignationList[index].StarSystem, this.starSystemAssignationMilitary);
				assignationList[index].AssignationName = this.starSystemAssignationMilitary;
			}
		}
	}

	/// <summary>
	/// Gives industry assignments to the least developed non-science systems below
	/// developmentPercentMin, up to a cap of floor(count times industryOrientedMaxPercent) with a
	/// minimum of 1. For example, four systems at 0.25 give a cap of 1.
	/// </summary>
	private void ProductionAssignementComponent()
	{
		List<AIStarSystemSettings> nonScienceAssignement = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName != this.starSystemAssignationScience);
		// Sorted ascending by development so the least developed systems claim the capped slots
		// first.
		nonScienceAssignement.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => left.DevelopmentPercent.CompareTo(right.DevelopmentPercent));
		int maxNumberOfOrientedQueue = Mathf.FloorToInt((float)this.starSystemSettings.Count * this.industryOrientedMaxPercent);
		if (maxNumberOfOrientedQueue == 0)
		{
			maxNumberOfOrientedQueue = 1;
		}
		int industryOrientedQueueCounter = 0;
		for (int index = 0; index < nonScienceAssignement.Count; index++)
		{
			if (industryOrientedQueueCounter < maxNumberOfOrientedQueue && nonScienceAssignement[index].DevelopmentPercent < this.developmentPercentMin)
			{
				industryOrientedQueueCounter++;
				this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(nonScienceAssignement[index].StarSystem, this.starSystemAssignationIndustry);
				nonScienceAssignement[index].AssignationName = this.starSystemAssignationIndustry;
			}
			else if (nonScienceAssignement[index].AssignationName == this.starSystemAssignationIndustry)
			{
				nonScienceAssignement[index].AssignationName = this.starSystemAssignationBalanced;
			}
		}
	}

	/// <summary>
	/// A negative science gap means research is too slow, so science systems are added. A positive
	/// gap means it is faster than needed, so science systems are released. A gap of zero leaves
	/// assignments unchanged.
	/// </summary>
	private void ScienceAssignementComponent()
	{
		float scienceGapToMean = this.ComputeScienceGap();
		if (scienceGapToMean == 0f)
		{
			return;
		}
		List<AIStarSystemSettings> scienceSystem = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName == this.starSystemAssignationScience);
		// The cap rounds down. For example, five systems at 0.25 give 1.25, which becomes 1.
		int maxScienceOrientedSystem = Mathf.FloorToInt((float)this.starSystemSettings.Count * this.scienceOrientedMaxPercent);
		if (scienceGapToMean < 0f)
		{
			if (maxScienceOrientedSystem > scienceSystem.Count)
			{
				List<AIStarSystemSettings> nonScienceSystem = this.starSystemSettings.FindAll((AIStarSystemSettings starSystemSettings) => starSystemSettings.AssignationName != this.starSystemAssignationScience);
				nonScienceSystem.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => left.CompareBy("Science", right));
				int systemCount = Mathf.Min(maxScienceOrientedSystem - scienceSystem.Count, nonScienceSystem.Count);
				for (int index = 0; index < systemCount; index++)
				{
					this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(nonScienceSystem[index].StarSystem, this.starSystemAssignationScience);
					nonScienceSystem[index].AssignationName = this.starSystemAssignationScience;
					// Each converted system's potential science is subtracted from the running
					// gap. The loop ends once the gap is at or below zero or the free slots run
					// out.
					scienceGapToMean -= (float)nonScienceSystem[index].GetPotentialPropertyStrength("Science");
					if (scienceGapToMean <= 0f)
					{
						break;
					}
				}
			}
		}
		else
		{
			// Released systems are only marked balanced here, ranked first by the negated Science
			// comparison. The final balanced pass issues their orders.
			scienceSystem.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => -1 * left.CompareBy("Science", right));
			for (int index = 0; index < scienceSystem.Count; index++)
			{
				scienceSystem[index].AssignationName = this.starSystemAssignationBalanced;
				scienceGapToMean -= (float)scienceSystem[index].GetPropertyStrength("Science");
				if (scienceGapToMean <= 0f)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// Rebuilt in every BeginProcess. Each component reads it and edits the AssignationName of its
	/// entries, which later components then see.
	/// </summary>
	protected List<AIStarSystemSettings> starSystemSettings = new List<AIStarSystemSettings>();

	private ITechnologyElementDatatable technoTable;

	/// <summary>
	/// Default assignment names, replaced by registry values in RefreshRegistryValues.
	/// </summary>
	private StaticString starSystemAssignationFood = "AIStarSystemAssignationFood";

	private StaticString starSystemAssignationIndustry = "AIStarSystemAssignationIndustry";

	private StaticString starSystemAssignationScience = "AIStarSystemAssignationScience";

	private StaticString starSystemAssignationMoney = "AIStarSystemAssignationMoney";

	private StaticString starSystemAssignationBalanced = "AIStarSystemAssignationBalanced";

	private StaticString starSystemAssignationMilitary = "AIStarSystemAssignationMilitary";

	private StaticString starSystemAssignationNone = "AIStarSystemAssignationNone";

	private float scienceOrientedMaxPercent = 0.25f;

	private float industryOrientedMaxPercent = 0.5f;

	private float moneyOrientedMaxPercent = 0.5f;

	private float militaryOrientedMaxPercent = 0.5f;

	private float underApprovalPercentMax = 0.25f;

	private float systemApprovalMin = 50f;

	private float empireApprovalMin = 50f;

	/// <summary>
	/// Fractions of income; Min is the lower and Max the upper money target.
	/// </summary>
	private Range moneyTargetRange = new Range(0.05f, 0.15f);

	private float taxMinLimit = 20f;

	private float fisFactor = 1f;

	private float fimsEcartType = 1f;

	private float minimalOwnershipForTaxPurpose = 0.9f;

	/// <summary>
	/// Turns per average available technology; Min is the fast bound and Max the slow bound.
	/// </summary>
	private Range scienceTargetRange = new Range(5f, 7f);

	private float populationPercentMin = 0.6f;

	private float developmentPercentMin = 0.5f;

	private float buildingBoostSystemFactor;

	private string[] buildingBoostNames;

	private float[] buildingBoostValues;

	/// <summary>
	/// Number of systems above developmentPercentMin in the current BeginProcess, compared with
	/// buildingBoostSystemFactor times the system count.
	/// </summary>
	private int developpedSystemCount;

	/// <summary>
	/// Its member names size shipNeeds and set the parameter count a ShipNeedsRequest must carry.
	/// </summary>
	public enum ShipNeeds
	{
		Expand,
		Exploration,
		Military
	}

	private string[] shipNeedsNames;

	/// <summary>
	/// One value per ShipNeeds member, in enum order, reset to zero whenever a request is consumed.
	/// </summary>
	private float[] shipNeeds;

	private float taxRateMoneyWeight = 1f;

	private float taxRateFoodWeight = 1f;
    
	private float taxRateIndustryWeight = 1f;
    
	private float taxRateScienceWeight = 1f;

	/// <summary>
	/// Used only when the bank account is above taxRateBankAccountCriticalThreshold.
	/// </summary>
	private float taxRateAllowedMoneyLossFactor = 0.1f;

	private float taxRateBankAccountCriticalThreshold = 100f;
}
