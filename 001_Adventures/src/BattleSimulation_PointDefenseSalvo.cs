/// <summary>
/// The fire of a ship's point defense on a squadron attacking that ship, for one round.
/// </summary>
public class BattleSimulation_PointDefenseSalvo
{
	#region Properties

	public float Damage { get; set; }

	public BattleSimulation_PointDefense Instigator { get; set; }

	#endregion
}
