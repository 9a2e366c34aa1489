/// <summary>
/// When an AGEcontrolScrollView shows one of its scroll bars: always, or only when the content
/// overflows along that axis.
/// </summary>
public enum ScrollViewDisplay
{
	ALWAYS,
	AS_NEEDED
}
