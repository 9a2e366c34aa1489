using UnityEngine;
using System;
using System.Xml;
using System.Xml.Serialization;


[XmlInclude(typeof(ConstructibleElement_SystemImprovement))]
public abstract class ConstructibleElement : BaseElement, IEquatable<ConstructibleElement>
{
    public ConstructibleElement()
    {
        this.ConsiderSystemIndustry = true;
    }

	/// <summary>
	/// Initializes a new instance of the <see cref="ConstructibleElement"/> class.
	/// </summary>
	/// <param name="name">Name.</param>
	public ConstructibleElement(string name) : base(name)
	{
        this.ConsiderSystemIndustry = true;
    }

	#region Properties

	[XmlAttribute(AttributeName = "ConsiderSystemIndustry")]
	public bool ConsiderSystemIndustry { get; set; }


	#endregion

	#region Methods

	/// <summary>
	/// When system industry is ignored, the cost is the raw Cost scaled only by the owner's
	/// fixed-turns bonus, or by 1 with no owner. Otherwise, non-ship elements have the empire bonus
	/// and then the context bonus applied multiplicatively. For example, 100 × 0.9 × 0.8 = 72.
	/// </summary>
	public override float GetCost(Empire owner, SimulationObjectWrapper contextWrapper)
	{
        if (this.ConsiderSystemIndustry == false)
        {
            float globalIndustryModifier = 1f;

            if (owner != null)
            {
                // Apply the bonus provided by game timeline
                // and empire core preference.
                globalIndustryModifier = owner.GetPropertyValue(
                    SimulationObjectProperties.ImprovementFixedTurnsBonus);
            }

            return this.Cost * globalIndustryModifier;
        }
        else
        {
            var cost = base.GetCost(owner, contextWrapper);
            if (this.Category != ShipDesign.ShipDesignCategory)
            {
                // Apply empire specific bonus
                float colonyModifier = this.GetBonusCost(owner, "ImprovementCostBonus");
                cost = cost * colonyModifier;

                // Apply colony/system specific bonus
                colonyModifier = this.GetBonusCost(contextWrapper, "ImprovementCostBonus");
                return cost * colonyModifier;
            }

            return cost;
        }
	}

    #region IEquatable<ConstructibleElement> implementation
    public bool Equals(ConstructibleElement other)
    {
        // Elements with the same Name count as equal even when they are different instances.
        // `other` must not be null.
        return this == other || this.Name == other.Name;
    }
    #endregion
    

    public virtual string[] GetConstructionDescriptors()
    {
        return ConstructionDescriptors;
    }


	#endregion

	#region Nested types

	/// <summary>
	/// The prerequisites an element can fail, as they are set in its failure bits.
	/// </summary>
	public static class Fail
	{
		public const BitField.Flag Pop = BitField.Flag.Population;
	}

	#endregion
}
