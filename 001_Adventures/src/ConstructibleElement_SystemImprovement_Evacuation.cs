/*
 * A star system evacuation order whose prerequisites add a population check. The context itself
 * must hold at least as much overhead population as the evacuation ship design has colonization
 * modules. That design is looked up in the ship design datatable. Failures go into the same
 * failure string and Population bit that the colonization order uses.
 */
using Cyrotor;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_SystemImprovement_Evacuation : ConstructibleElement_SystemImprovement
{
    #region Constructors
    public ConstructibleElement_SystemImprovement_Evacuation()
    {
        this.ConsiderSystemIndustry = true;
    }

    public ConstructibleElement_SystemImprovement_Evacuation(string name) : base(name)
    {
        this.ConsiderSystemIndustry = true;
    }
    #endregion

    #region methods
    public override bool CheckPrerequisites(Empire owner, SimulationObject context)
    {
        bool prerequisite = base.CheckPrerequisites(owner, context);
        var hyperspaceShipDatatable = _Datatables.GetDatatable<IDatatable<ShipDesign>>();
        Diagnostics.Assert(hyperspaceShipDatatable != null);
        ShipDesign shipDesign = null;
        // If the design is not in the datatable, only the inherited prerequisites decide the
        // result. For example, 3 modules against 2 population fails, and 3 against 3 passes.
        if (hyperspaceShipDatatable.TryGetValue("EvacuationShipResistanceDesign", out shipDesign) == true)
            {
                float shipDomicilingPopulation = shipDesign.GetColonizationModuleCount();
                float population = context.GetPropertyValue("OverheadPopulation",0.0f);
                if (shipDomicilingPopulation > population)
                {
                    if (!string.IsNullOrEmpty(failures)) {failures += ";" ;}
                    failures += "!Colonize:population";
                    prerequisitesFail.SetOn(BitField.Flag.Population);
                    prerequisite = false;
                }
            }

        return prerequisite;
    }

    #endregion
}
