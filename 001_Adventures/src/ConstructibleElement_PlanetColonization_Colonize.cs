/*
 * A colonization order that passes only when the inherited prerequisites hold and the context's
 * parent has at least one unit of overhead population.
 */
using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_PlanetColonization_Colonize : ConstructibleElement_PlanetColonization
{
    #region Constructors

    public ConstructibleElement_PlanetColonization_Colonize()
    {
    }

    #endregion


    #region Methods
    public override bool CheckPrerequisites(Empire owner, SimulationObject context)
    {
        bool prerequisite = base.CheckPrerequisites(owner, context);

        // If the property is absent it reads as 0 and the check fails. For example, 0.9 fails and
        // 1.0 passes.
        float population = context.Parent.GetPropertyValue("OverheadPopulation", 0f);
        if (population < 1)
        {
            if (!string.IsNullOrEmpty(failures)) { failures += ";"; }
            failures += "!Colonize:population";
            prerequisitesFail.SetOn(BitField.Flag.Population);
            prerequisite = false;
        }

        return prerequisite;
    }
    #endregion
}
