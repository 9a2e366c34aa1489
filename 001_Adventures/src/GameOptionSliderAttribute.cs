/// <summary>
/// A game option shown as a slider from MinValue to MaxValue, on a float property.
/// </summary>
public class GameOptionSliderAttribute : GameOptionAttribute
{
	#region Constructors
	public GameOptionSliderAttribute(string title)
		: base(title)
	{
		this.MinValue = 0f;
		this.MaxValue = 1f;
	}
	#endregion

	#region Properties
	public float Increment { get; set; }

	public float MaxValue { get; set; }

	public float MinValue { get; set; }
	#endregion
}
