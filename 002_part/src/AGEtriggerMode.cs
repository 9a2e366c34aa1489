/// <summary>
/// When a modifier starts: as soon as it is reset (IMMEDIATE).
/// </summary>
public enum AGEtriggerMode
{
	IMMEDIATE
}
