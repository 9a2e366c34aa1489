/// <summary>
/// How a control's image fills its rectangle: stretched to it (NONE), kept at its own size and
/// centred when smaller (CLIP_TO_CENTER), or cropped to keep its aspect ratio while filling it
/// (PRESERVE_RATIO). ZoomToFull and ScaleToFit are the names the game's panels use.
/// </summary>
public enum AGEimageStretchMode
{
	NONE,
	CLIP_TO_CENTER,
	PRESERVE_RATIO,
	ZoomToFull = PRESERVE_RATIO,
	ScaleToFit = NONE
}
