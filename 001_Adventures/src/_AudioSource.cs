using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays sound events at the object's position. A persistent event plays once per name, follows
/// the object until it is stopped by name; a normal one plays from where it started.
/// </summary>
public class _AudioSource : _Behaviour
{
	#region Fields
	private readonly Dictionary<string, FMOD.Event> persistentEvents = new Dictionary<string, FMOD.Event>();
	#endregion

	#region Properties
	public Vector3 Orientation { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// Returns the event that plays, or null when there is no such event.
	/// </summary>
	public FMOD.Event Play(string eventName, PlayingMode mode = PlayingMode.Normal, params object[] parameters)
	{
		FMOD.Event fmodEvent;
		ISoundService soundService = _Services.GetService<ISoundService>();
		if (null == soundService || string.IsNullOrEmpty(eventName))
			return null;

		if (PlayingMode.Persistent == mode && this.persistentEvents.TryGetValue(eventName, out fmodEvent))
			return fmodEvent;

		fmodEvent = soundService.Get3dEvent(eventName, FMOD.EVENT_MODE.DEFAULT, AudioManager.UnityVectorToFmodVector(this.transform.position), AudioManager.UnityVectorToFmodVector(Vector3.zero), AudioManager.UnityVectorToFmodVector(this.Orientation));
		if (null == fmodEvent)
			return null;

		soundService.PlaySound(fmodEvent);
		if (PlayingMode.Persistent == mode)
			this.persistentEvents.Add(eventName, fmodEvent);
		return fmodEvent;
	}

	public void Stop(FMOD.Event fmodEvent)
	{
		if (null != fmodEvent)
			fmodEvent.stop(false);
	}

	public void StopPersistentEvent(string eventName, bool immediate)
	{
		FMOD.Event fmodEvent;
		if (!string.IsNullOrEmpty(eventName) && this.persistentEvents.TryGetValue(eventName, out fmodEvent))
		{
			fmodEvent.stop(immediate);
			this.persistentEvents.Remove(eventName);
		}
	}

	protected virtual void LateUpdate()
	{
		FMOD.VECTOR position = AudioManager.UnityVectorToFmodVector(this.transform.position);
		FMOD.VECTOR velocity = AudioManager.UnityVectorToFmodVector(Vector3.zero);
		FMOD.VECTOR orientation = AudioManager.UnityVectorToFmodVector(this.Orientation);
		foreach (FMOD.Event fmodEvent in this.persistentEvents.Values)
			fmodEvent.set3DAttributes(ref position, ref velocity, ref orientation);
	}

	protected virtual void OnDestroy()
	{
		foreach (FMOD.Event fmodEvent in this.persistentEvents.Values)
			fmodEvent.stop(true);
		this.persistentEvents.Clear();
	}
	#endregion

	#region Nested types
	public enum PlayingMode
	{
		Normal,
		Persistent
	}
	#endregion
}
