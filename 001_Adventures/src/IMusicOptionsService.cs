
/// <summary>
/// Music options: a mute toggle that defaults to false and a volume slider from 0 to 1 that
/// defaults to 1.
/// </summary>
public interface IMusicOptionsService : IService
{
	[GameOptionToggle("MusicMute", Default = false)]
	bool MusicMute
	{
		get;
		set;
	}

	[GameOptionSlider("MusicVolume", Default = 1f, MinValue = 0f, MaxValue = 1f)]
	float MusicVolume
	{
		get;
		set;
	}
}
