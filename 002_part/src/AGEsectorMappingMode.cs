/// <summary>
/// How a sector's texture is laid on it: stretched along the arc and across the radius (LOCAL), or
/// sampled as if laid over the whole box of the circle (GLOBAL_BOX).
/// </summary>
public enum AGEsectorMappingMode
{
	LOCAL,
	GLOBAL_BOX
}
