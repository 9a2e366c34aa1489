/// <summary>
/// All the audio options: the master ones, and those of the music and the sounds.
/// </summary>
public interface IAudioOptionsService : IService, IMusicOptionsService, ISoundOptionsService
{
	[GameOptionToggle("MasterMute", Default = false)]
	bool MasterMute
	{
		get;
		set;
	}

	[GameOptionSlider("MasterVolume", Default = 1f, MinValue = 0f, MaxValue = 1f)]
	float MasterVolume
	{
		get;
		set;
	}
}
