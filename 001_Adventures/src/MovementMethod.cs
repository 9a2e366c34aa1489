/// <summary>
/// Byte-backed movement kinds: warp, two wormhole kinds, free and none.
/// </summary>
public enum MovementMethod : byte
{
	Warp,
	Wormhole,
	Wormhole2,
	Free,
	None
}
