
/// <summary>
/// Display settings exposed as game options, with events for resolution and quality changes.
/// Fullscreen, quality, resolution, frame rate and vsync are Latent and carry priorities.
/// RefreshRate has no option attribute, and DisplaySubtitles is a toggle that defaults to true.
/// </summary>
public interface IVideoOptionsService : IService
{
	event VideoOptionsManager.ResolutionChangedEventHandler ResolutionChanged;

	event VideoOptionsManager.QualityLevelChangedEventHandler QualityChanged;

	[GameOptionToggle("Fullscreen", Latent = true, Priority = 20)]
	bool Fullscreen
	{
		get;
		set;
	}

	/// <summary>
	/// The six choices are the comma-separated names in the string.
	/// </summary>
	[GameOptionDroplist("QualityLevel", "Fastest,Fast,Simple,Good,Beautiful,Fantastic", Latent = true, Priority = 10)]
	string QualityLevel
	{
		get;
		set;
	}

	int RefreshRate
	{
		get;
		set;
	}

	[GameOptionResolutionsDroplist("Resolution", Latent = true, Priority = 21)]
	string Resolution
	{
		get;
		set;
	}

	/// <summary>
	/// The slider runs from 20 to 200 in steps of 1 and defaults to 50.
	/// </summary>
	[GameOptionSlider("TargetFrameRate", Default = 50f, Increment = 1f, Latent = true, MaxValue = 200f, MinValue = 20f, Priority = 31)]
	float TargetFrameRate
	{
		get;
		set;
	}

	/// <summary>
	/// The choices 0, 1 and 2 are given as strings for an int property.
	/// </summary>
	[GameOptionDroplist("VSyncCount", "0,1,2", Latent = true, Priority = 30)]
	int VSyncCount
	{
		get;
		set;
	}

	[GameOptionToggle("DisplaySubtitles", Default = true)]
	bool DisplaySubtitles
	{
		get;
		set;
	}

	void ChangeDisplaySettings();
}
