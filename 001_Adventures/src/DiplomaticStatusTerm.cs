/*
 * Implements a base term for treaties that set the diplomatic status between two contractors to
 * NewStatus, which comes from the template or from a decoded parameter string. Executing it
 * applies the status to both empires' foreign affairs and records it with the first contractor's
 * status manager. Nothing happens if the status already matches. AI pricing adds, to the price
 * passed in, a value interpolated between PriceMin and PriceMax from the A-MAS agent value for
 * this term against the other empire.
 */
using System.Xml.Serialization;
using UnityEngine;

public class DiplomaticStatusTerm : Term
{
    /// <summary>
    /// Apprend à connaître son futur status.
    /// </summary>
    [XmlAttribute("NewStatus")]
    public string NewStatus
    { get; set; }

    /// <summary>
    /// Constructor for serializer
    /// </summary>
    public DiplomaticStatusTerm()
    {
        Category = "Treaty";
        Symetric = true;
        Duration = 1;
    }

    public DiplomaticStatusTerm(Empire local, Empire remote) :
        base(local, remote)
    {
        Symetric = true;
        Duration = 1;
    }

    public override Term[] BuildPossibleTermsFor(Empire empire, Empire other)
    {
        var newInstance = (DiplomaticStatusTerm)Clone();
        return new Term[] { newInstance };
    }

    public override void Decode(string parameters)
    {
        // Call base operator
        base.Decode(parameters);

        // Parse parameters
        if (!string.IsNullOrEmpty(parameters))
        {
            // The whole parameter string becomes the status, with no splitting.
            NewStatus = parameters;
        }
    }

    public override bool IsStillValid(Empire instigator, Empire debtor, Empire creditor)
    { return base.CheckPrerequisites(instigator, debtor, creditor); }

    protected override void InitializeValuesFromTemplate(Term template)
    {
        // Call base method
        base.InitializeValuesFromTemplate(template);

        // Initialize values
        var casted = (template as DiplomaticStatusTerm);
        Diagnostics.Assert(null != casted);
        NewStatus = casted.NewStatus;
    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    { ChangeStatus(NewStatus); }

    protected void ChangeStatus(string newStatus)
    {
        // Get Contractors
        Empire serializerEmpire = Contractors[0];
        Diagnostics.Assert(null != serializerEmpire);

        Empire listenerEmpire = Contractors[1];
        Diagnostics.Assert(null != listenerEmpire);

        // If the status is already the requested one do nothing
        DiplomaticStatusDatatableElement actualDiplomaticStatus = serializerEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(listenerEmpire);
        // Whether the status already matches is checked from the first contractor's view only.
        if (actualDiplomaticStatus != null && actualDiplomaticStatus.Name == newStatus)
        { return; }
        
        // Changes diplomatic status
        serializerEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(listenerEmpire, newStatus);
        // Both sides are updated so that each empire sees the same status towards the other.
        listenerEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(serializerEmpire, newStatus);

        // Only the first contractor's status manager records the change, tagged with this term's
        // name.
        serializerEmpire.DepartmentOfForeignAffairs.UpdateStatusManager(listenerEmpire, newStatus, Name);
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
            // For example, an agent value of 0.25, a threshold of 0.5 and HyperbolaCoef 1 give
            // 0.25, which is within the clamp. The result is then price plus Lerp(PriceMin,
            // PriceMax, 0.75).
            number = Mathf.Clamp(Mathf.Pow(agServiceValue / treatyThreshold, HyperbolaCoef) * ratio, minPrice, maxPrice);
        }
        // Determines result
        float result = price + Mathf.Lerp(PriceMin, PriceMax, 1.0f - number);
        return result; 
    }
}
