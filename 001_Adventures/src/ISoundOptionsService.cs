
/// <summary>
/// Sound options for three channels: ambiance, SFX and GUI SFX. Each channel has a mute toggle that
/// defaults to false and a volume slider from 0 to 1 that defaults to 1.
/// </summary>
public interface ISoundOptionsService : IService
{
	[GameOptionToggle("AmbianceMute", Default = false)]
	bool AmbianceMute
	{
		get;
		set;
	}

	[GameOptionSlider("AmbianceVolume", Default = 1f, MinValue = 0f, MaxValue = 1f)]
	float AmbianceVolume
	{
		get;
		set;
	}

	[GameOptionToggle("SFXMute", Default = false)]
	bool SFXMute
	{
		get;
		set;
	}

	[GameOptionSlider("SFXVolume", Default = 1f, MinValue = 0f, MaxValue = 1f)]
	float SFXVolume
	{
		get;
		set;
	}

	[GameOptionToggle("GuiSFXMute", Default = false)]
	bool GuiSFXMute
	{
		get;
		set;
	}

	[GameOptionSlider("GuiSFXVolume", Default = 1f, MinValue = 0f, MaxValue = 1f)]
	float GuiSFXVolume
	{
		get;
		set;
	}
}
