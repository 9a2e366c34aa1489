/// <summary>
/// The pirate script used while the expansion is active.
/// </summary>
public class PirateScript_Xp1 : PirateScript
{
	#region Constructors
	public PirateScript_Xp1(AI_Pirate parent) : base(parent)
	{
	}
	#endregion
}
