/// <summary>
/// Whether the layers that are not retained hide the input from the others; the lobby clears it
/// as a game begins, when such a service is published.
/// </summary>
public class HideNonRetainedLayers
{
	public bool NotRetainedLayersHideInput { get; set; }
}
