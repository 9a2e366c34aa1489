/// <summary>
/// The steps an encounter's event icon goes through, kept in EventIcon.InternalState.
/// </summary>
public enum EncounterDisplayState
{
	ENCOUNTER_NEW,
	ENCOUNTER_READY,
	ENCOUNTER_IN_PROGRESS,
	ENCOUNTER_REPORT,
}
