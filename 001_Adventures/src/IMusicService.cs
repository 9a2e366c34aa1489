

/// <summary>
/// Music service that also carries the music options. It plays and stops cues by id, reads and sets
/// cue parameters, and drives layered music by music name and by a list of layers.
/// </summary>
public interface IMusicService : IService, IMusicOptionsService
{
	void Play(AudioProperties.CueIds musicCueId);

	void Stop(AudioProperties.CueIds musicCueId);

	float GetParameterValue(AudioProperties.ParameterIds musicParameterId);

	void SetParameterValue(AudioProperties.ParameterIds musicParameterId, float value);

	void PlayLayeredMusic(string musicName, bool forceLastThemeIndex = false);

	void SetLayerSystemState(string[] layers);
}
