/// <summary>
/// What the academy does with the selected hero.
/// </summary>
public enum AcademyAction
{
	INSPECT,
	HIRE,
	ASSIGN_TO_FLEET,
	ASSIGN_TO_SYSTEM,
	UNASSIGN,
	HEAL,
	CLONE,
	DISMISS,
}
