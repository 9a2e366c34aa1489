/*
 * FMOD-based sound service that also carries the sound options. Event data is loaded and freed by
 * name. Events are fetched as 2D or 3D, and the 3D form takes either a Unity position or FMOD
 * position, velocity and orientation vectors. RegisterListener returns an int, and
 * Set3DListenerAttributes takes an int listener.
 */
using UnityEngine;

public interface ISoundService : IService, ISoundOptionsService
{
	FMOD.EventGroup LoadEventData(string name);

	void FreeEventData(string name);

	bool IsActive();

	/// <summary>
	/// While false, no sound is heard; the options are left as they are.
	/// </summary>
	bool SoundEnabled
	{
		get;
		set;
	}

	float GetMasterVolume();

	void SetMasterVolume(float volume);

	FMOD.Event Get3dEvent(string name, FMOD.EVENT_MODE mode, Vector3 startPosition);

	FMOD.Event Get3dEvent(string name, FMOD.EVENT_MODE mode, FMOD.VECTOR position, FMOD.VECTOR velocity, FMOD.VECTOR orientation);

	FMOD.Event Get2dEvent(string name, FMOD.EVENT_MODE mode);

	FMOD.EventCategory GetCategory(string categoryName);

	void Play2DSound(string name);

	void PlaySound(FMOD.Event fmodEvent);

	void PlaySound(string name, Vector3 position);

	int RegisterListener(_AudioListener listener);

	void Set3DListenerAttributes(int listener, Vector3 pos, Vector3 vel, Vector3 forward, Vector3 up);

	FMOD.Event PlayAmbiance(string ambianceName);
}
