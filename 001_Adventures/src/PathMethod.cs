/// <summary>
/// Path rules. Standard and A_Star alias GameRules, and AllowUnknown and Dijkstra alias
/// FreeMovement.
/// </summary>
public enum PathMethod
{
	GameRules,
	NoEnemy,
	FreeMovement,
	NoRules,
	Standard = GameRules,
	A_Star = GameRules,
	AllowUnknown = FreeMovement,
	Dijkstra = FreeMovement
}
