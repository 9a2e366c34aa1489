/// <summary>
/// The music service used when the audio device did not start: always ready, plays nothing, and
/// only keeps the option values.
/// </summary>
public class NullMusicService : IService, IMusicService
{
	#region Properties
	public bool MusicMute { get; set; }

	public float MusicVolume { get; set; }

	public bool Ready
	{
		get { return true; }
	}
	#endregion

	#region Methods
	public float GetParameterValue(AudioProperties.ParameterIds musicParameterId)
	{
		return 0f;
	}

	public void Play(AudioProperties.CueIds musicCueId)
	{
	}

	public void PlayLayeredMusic(string musicName, bool forceLastThemeIndex = false)
	{
	}

	public void SetLayerSystemState(string[] layers)
	{
	}

	public void SetParameterValue(AudioProperties.ParameterIds musicParameterId, float value)
	{
	}

	public void Stop(AudioProperties.CueIds musicCueId)
	{
	}
	#endregion
}
