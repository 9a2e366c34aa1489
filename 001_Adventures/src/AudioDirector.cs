using UnityEngine;

public class AudioDirector : _Behaviour
{
	/// <summary>
	/// Ambiance banks.
	/// </summary>
	public string AmbianceEvent;

	/// <summary>
	/// Battle end music.
	/// </summary>
	public string BattleEndMusicEvent;

	_AudioSource battleFleetCenterAudioSource;

	#region Public Methods

	/// <summary>
	/// Reset the internal state of the instance
	/// </summary>
	/// <param name="battleFleets">Battle fleets.</param>
	public void Reset(BattleFleet[] battleFleets)
	{
		// Listen bank for ambiance sound emitter on first fleet of the battle.
		battleFleetCenterAudioSource = gameObject.AddComponent<_AudioSource>();
		if (string.Empty != AmbianceEvent)
		{
			battleFleetCenterAudioSource.Play(AmbianceEvent, _AudioSource.PlayingMode.Persistent);
		}

		ISoundService soundService = _Services.GetService<ISoundService>();
		soundService.LoadEventData("BattleScenes");
	}

	public void Shutdown()
	{
		battleFleetCenterAudioSource.StopPersistentEvent(AmbianceEvent, true);

		ISoundService soundService = _Services.GetService<ISoundService>();
		soundService.FreeEventData("BattleScenes");
	}

	public void OnPhaseBegin(BattlePhase battlePhase)
	{
	}

	#endregion
}
