/// <summary>
/// A module as a ship carries it: the module, and its simulation object under the ship's.
/// </summary>
public class ShipModule : SimulationObjectWrapper
{
	#region Properties

	public Module Module { get; set; }

	#endregion
}
