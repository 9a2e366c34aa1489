using UnityEngine;

/// <summary>
/// The sound service used when the audio device did not start: always ready, gives no events,
/// plays nothing, and only keeps the option values.
/// </summary>
public class NullSoundService : IService, ISoundService
{
	#region Fields
	private int listeners;
	#endregion

	#region Properties
	public bool AmbianceMute { get; set; }

	public float AmbianceVolume { get; set; }

	public bool GuiSFXMute { get; set; }

	public float GuiSFXVolume { get; set; }

	public bool Ready
	{
		// Always true, because this service has nothing to start or load.
		get { return true; }
	}

	public bool SFXMute { get; set; }

	public float SFXVolume { get; set; }

	public bool SoundEnabled { get; set; }
	#endregion

	#region Methods
	public void FreeEventData(string name)
	{
	}

	/// <summary>
	/// Every member that returns an FMOD event, group or category returns null here, so callers of
	/// the interface must cope with null.
	/// </summary>
	public FMOD.Event Get2dEvent(string name, FMOD.EVENT_MODE mode)
	{
		return null;
	}

	public FMOD.Event Get3dEvent(string name, FMOD.EVENT_MODE mode, Vector3 startPosition)
	{
		return null;
	}

	public FMOD.Event Get3dEvent(string name, FMOD.EVENT_MODE mode, FMOD.VECTOR position, FMOD.VECTOR velocity, FMOD.VECTOR orientation)
	{
		return null;
	}

	public FMOD.EventCategory GetCategory(string categoryName)
	{
		return null;
	}

	public float GetMasterVolume()
	{
		// Always 0, whatever SetMasterVolume was given.
		return 0f;
	}

	public bool IsActive()
	{
		return false;
	}

	public FMOD.EventGroup LoadEventData(string name)
	{
		return null;
	}

	public void Play2DSound(string name)
	{
	}

	public FMOD.Event PlayAmbiance(string ambianceName)
	{
		return null;
	}

	public void PlaySound(FMOD.Event fmodEvent)
	{
	}

	public void PlaySound(string name, Vector3 position)
	{
	}

	public int RegisterListener(_AudioListener listener)
	{
		// Hands out 0, 1, 2 and so on, so each listener still gets its own index even though
		// nothing is stored. The counter is never reset.
		return this.listeners++;
	}

	public void Set3DListenerAttributes(int listener, Vector3 pos, Vector3 vel, Vector3 forward, Vector3 up)
	{
	}

	public void SetMasterVolume(float volume)
	{
	}
	#endregion
}
