/*
 * Implements a symmetric treaty that grants both empires a trade-route bonus that changes in
 * stages as the contract ages. The stages come from CoopAgreementEffects, copied from the
 * template. On begin and on each execution, the latest stage reached is sent to each empire's
 * commerce department, together with how long the stage lasts and how far into it the contract is.
 * Ending cancels both bonuses. The first begin also adds attitude modifiers keyed by the contract
 * index and increments each contractor's CooperationAgreementCount, and ending reverses both.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
public class CooperationAgreementTerm : Term
{
    /// <summary>
    /// Expected in ascending Turn order. The last entry whose Turn has been reached wins, and the
    /// gap to the next entry gives that stage's length.
    /// </summary>
    [XmlElement("CoopAgreementEffect")]
    public CoopAgreementEffect[] CoopAgreementEffects
    { get; set; }

    public class CoopAgreementEffect
    {
        [XmlAttribute("Turn")]
        public int Turn { get; set; }
        [XmlAttribute("Descriptor")]
        public string Descriptor { get; set; }
        [XmlAttribute("TradeRoutePercentBonus")]
        public float TradeRoutePercentBonus { get; set; }
    }
    public CooperationAgreementTerm()
    {
        Category = "Treaty";
        Symetric = true;
        CanBeReseted = true;
    }

    public CooperationAgreementTerm(Empire local, Empire remote) :
        base(local, remote)
    {
        Symetric = true;
        CanBeReseted = true;
    }

    public override Term[] BuildPossibleTermsFor(Empire empire, Empire other)
    {
        // Only one variant is offered: a clone of this term.
        var newInstance = (CooperationAgreementTerm)Clone();
        return new Term[] { newInstance };
    }

    public override void Cancel(DepartmentOfForeignAffairs.Contract contract)
    {
        // The descriptor is removed only once the term has executed, before the base cancellation
        // runs.
        if (isExecuted)
        {
            // For instigator index 2 and other index 5, the label is CooperationAgreementBonus
            // followed by "_2_5". The same instigator-first label is looked up on both empires.
            string serializedContract = "_" + contract.InstigatorEmpire.Index + "_" + contract.OtherEmpire.Index;
            string propertyLabel = Term.CooperationAgreementBonus + serializedContract;
            var desc = contract.InstigatorEmpire.SimulationObject.GetDescriptorFromType(propertyLabel);
            contract.InstigatorEmpire.RemoveDescriptor(desc);
            contract.InstigatorEmpire.RefreshProperties();

            desc = contract.OtherEmpire.SimulationObject.GetDescriptorFromType(propertyLabel);
            contract.OtherEmpire.RemoveDescriptor(desc);
            contract.OtherEmpire.RefreshProperties();
        }
        base.Cancel(contract);
    }

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        // Only one cooperation agreement may exist per pair of empires.
        bool alreadyActive = debtor.DepartmentOfForeignAffairs.ContainsTerm(creditor, Term.CooperationAgreementTerm);
        
        return !alreadyActive && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions, selection);
    }

    public override bool IsStillValid(Empire instigator, Empire debtor, Empire creditor)
    { return base.CheckPrerequisites(instigator, debtor, creditor); }

    public override float GetPriceFor(Empire referenceEmpire)
    { return ComputePrice(0, referenceEmpire); }

    public override string[] GetTermEffectDescriptors()
    {
        string[] result = null;
        // An empty effect array yields null rather than an empty array.
        if (CoopAgreementEffects.Length > 0)
        { result = new string[CoopAgreementEffects.Length]; }

        for (int i = 0; i < CoopAgreementEffects.Length; ++i)
        { result[i] = CoopAgreementEffects[i].Descriptor; }
        return result;
    }

    protected override float ComputePrice(float price, Empire referenceEmpire)
    {
        // Retrieves A-MAS
        AI_Master masterAI = referenceEmpire.AI as AI_Master;
        if (masterAI == null || masterAI.Amas == null)
        { return base.ComputePrice(price, referenceEmpire); }

        // Determines number between 0.25 et 0.75
        float minPrice = 0.25f;
        float maxPrice = 0.75f;
        // The number stays 0 when the reference empire has no AI_Empire, which makes the price
        // PriceMax.
        float number = 0;

        AI_Empire aiEmpire = referenceEmpire.EmpireAI as AI_Empire;
        if (aiEmpire != null)
        {
            // Determines other empire
            Empire otherEmpire = referenceEmpire == Contractors[0] ? Contractors[1] : Contractors[0];

            // Retrieves agent
            float agServiceValue = masterAI.Amas.GetFinalValueOfAgent(Name, otherEmpire);
            float treatyThreshold = referenceEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/Ministers/DiplomacyMinister/AmasTreatyThreshold", 0.5f);
            float ratio = 0.5f;
            // For example, an agent value of 1.0, a threshold of 0.5 and HyperbolaCoef 1 give 2 ×
            // 0.5 = 1, clamped to 0.75. The Lerp then uses 0.25, which lands near PriceMin. An
            // agent value of 0.5 with the same threshold gives 0.5, which is the midpoint.
            number = Mathf.Clamp(Mathf.Pow(agServiceValue / treatyThreshold, HyperbolaCoef) * ratio, minPrice, maxPrice);
        }
        // Determines result
        float result = Mathf.Lerp(PriceMin, PriceMax, 1.0f - number);
        return result;
    }

    protected override void InitializeValuesFromTemplate(Term template)
	{
		// Call base method
		base.InitializeValuesFromTemplate(template);

        // Initialize values
        var casted = (CooperationAgreementTerm)template;

        // Array assignment shares the template's effect array rather than copying it.
        CoopAgreementEffects = casted.CoopAgreementEffects;
	}

    protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract)
    {
        base.OnBegin(contract);
        // Modifiers and counters are set only at ElapsedTime 0, while the trade effects below are
        // applied on every begin.
        if (ElapsedTime == 0)
        {
            AI_Empire ai1 = contract.InstigatorEmpire.EmpireAI as AI_Empire;
            
            if (ai1 != null)
                ai1.AttitudeLayer.PushModifier(contract.OtherEmpire, AttitudeModifierDatatableElement.CooperationAgreementTreaty, false, contract.Index);

            ai1 = contract.OtherEmpire.EmpireAI as AI_Empire;
            if (ai1 != null)
                ai1.AttitudeLayer.PushModifier(contract.InstigatorEmpire, AttitudeModifierDatatableElement.CooperationAgreementTreaty, false, contract.Index);

            for (int i = 0; i < Contractors.Length; ++i)
            {
                // The count is read and written back as a base value, then properties are
                // refreshed so that values derived from it update.
                float numberOfAgreementCount = Contractors[i].GetPropertyValue("CooperationAgreementCount");
                Contractors[i].SimulationObject.SetPropertyBaseValue("CooperationAgreementCount", numberOfAgreementCount + 1.0f);
                Contractors[i].RefreshProperties();
            }
        }
        ApplyCooperationAgreementEffects(contract.InstigatorEmpire, contract.OtherEmpire);
    }

    protected override void OnEnd(DepartmentOfForeignAffairs.Contract contract)
    {
        base.OnEnd(contract);
        AI_Empire ai1 = contract.InstigatorEmpire.EmpireAI as AI_Empire;
        
        if (ai1 != null)
            ai1.AttitudeLayer.RemoveModifier(contract.OtherEmpire, AttitudeModifierDatatableElement.CooperationAgreementTreaty, contract.Index);

        ai1 = contract.OtherEmpire.EmpireAI as AI_Empire;
        if (ai1 != null)
            ai1.AttitudeLayer.RemoveModifier(contract.InstigatorEmpire, AttitudeModifierDatatableElement.CooperationAgreementTreaty, contract.Index);

        for (int i = 0; i < Contractors.Length; ++i)
        {
            float numberOfAgreementCount = Contractors[i].GetPropertyValue("CooperationAgreementCount");
            Contractors[i].SimulationObject.SetPropertyBaseValue("CooperationAgreementCount", numberOfAgreementCount - 1.0f);
            Contractors[i].RefreshProperties();
        }

        RemoveCooperationAgreementEffects(contract.InstigatorEmpire, contract.OtherEmpire);
    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    {
        // Without effect stages there is no bonus to refresh each turn.
        if (CoopAgreementEffects == null)
        { return; }		// Nothing to do => exit

		ApplyCooperationAgreementEffects(contract.InstigatorEmpire, contract.OtherEmpire);
    }

    protected void ApplyCooperationAgreementEffects(Empire empire, Empire otherEmpire)
    {
        Diagnostics.Assert(empire != null);
        Diagnostics.Assert(otherEmpire != null);

        int validIndex = -1;
        int diffTurn = 0;
        for (int i = 0; i < CoopAgreementEffects.Length; ++i)
        {
            // For stages at turns 0, 5 and 10 and ElapsedTime 7, this gives validIndex 1 and
            // diffTurn 2, and the stage lasts 10 - 5 = 5 turns.
            if (CoopAgreementEffects[i].Turn <= ElapsedTime)
            {
                diffTurn = ElapsedTime - CoopAgreementEffects[i].Turn;
                validIndex = i;
            }
        }

        // Before the first stage's turn, no bonus is applied.
        if (validIndex >= 0)
        {
            float bonus = CoopAgreementEffects[validIndex].TradeRoutePercentBonus;
            int bonusEnds = -1;
            // The last stage has no following entry, so bonusEnds stays -1.
            if (validIndex < CoopAgreementEffects.Length - 1)
            {
                bonusEnds = CoopAgreementEffects[validIndex + 1].Turn - CoopAgreementEffects[validIndex].Turn;
            }
            // Both empires receive the same bonus towards each other.
            empire.DepartmentOfCommerce.SetTradeBonusForEmpire(otherEmpire, bonus, bonusEnds, diffTurn);
            
            otherEmpire.DepartmentOfCommerce.SetTradeBonusForEmpire(empire, bonus, bonusEnds, diffTurn);
        }
    }

    protected void RemoveCooperationAgreementEffects(Empire empire, Empire otherEmpire)
    {
        Diagnostics.Assert(empire != null);
        Diagnostics.Assert(otherEmpire != null);

        empire.DepartmentOfCommerce.CancelTradeBonusForEmpire(otherEmpire);
        otherEmpire.DepartmentOfCommerce.CancelTradeBonusForEmpire(empire);
    }
}
