/// <summary>
/// Category names that tell constructible elements apart.
/// </summary>
public static class Constructible
{
	#region Fields

	public static StaticString CategoryShipDesign = ShipDesign.ShipDesignCategory;

	#endregion
}
