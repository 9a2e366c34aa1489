/// <summary>
/// The axis along which an AGEcontrolSlider's thumb moves.
/// </summary>
public enum AGEsliderOrientation
{
	HORIZONTAL,
	VERTICAL
}
