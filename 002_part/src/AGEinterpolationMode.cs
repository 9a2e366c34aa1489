/// <summary>
/// How a modifier moves from its start value to its end value over its duration: in a straight
/// line, as the square or the square root of the elapsed fraction, or along its AnimationCurve.
/// </summary>
public enum AGEinterpolationMode
{
	LINEAR,
	SQUARE,
	SQUARE_ROOT,
	CURVE
}
