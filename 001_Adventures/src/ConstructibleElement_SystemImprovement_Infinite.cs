/// <summary>
/// 
/// </summary>
public class ConstructibleElement_SystemImprovement_Infinite : ConstructibleElement_SystemImprovement
{
    #region Constructors
    public ConstructibleElement_SystemImprovement_Infinite()
    {
    }
    #endregion

	#region Methods

	public override float GetCost(Empire owner, SimulationObjectWrapper contextWrapper)
    {
        // Always returns -1, whatever the owner or context, so none of the inherited cost rules
        // apply.
        return -1f;
    }
	#endregion
}
