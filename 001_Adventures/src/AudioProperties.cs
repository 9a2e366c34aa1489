/// <summary>
/// Holds cue and parameter identifier enums, cast to uint for music calls.
/// </summary>
public abstract class AudioProperties
{
	protected AudioProperties()
	{
	}

	public enum CueIds
	{
	}

	public enum ParameterIds
	{
	}
}
