/*
 * Connects game code to the FMOD event and music systems. When audio is enabled it starts them,
 * then registers itself as the sound, music and options services; when audio is off, null services
 * take the sound and music roles instead. Each frame, LateUpdate drives both systems. Option
 * properties read back from the FMOD categories when those exist, and they save changes in the
 * registry under the static paths. Layered music draws theme events at random from a pool without
 * repeats, launches a new one after a randomized interval, and updates the layer objects against
 * the current theme each frame. Awake creates the collections that the music and listener methods
 * use.
 */
using System.Collections.Generic;

using FMOD;

using UnityEngine;

public class AudioManager : _Manager, IService, IAudioOptionsService, IMusicOptionsService, IMusicService, ISoundOptionsService, ISoundService
{
	public string FileName;
	public string FModProjetName;

	public string MasterCategoryName;
	public string MusicCategoryName;

	/// <summary>
	/// Registry paths for saved options, assigned in the static constructor; each mute and volume
	/// pair is written by the matching property setter and read back by the bind steps.
	/// </summary>
	public static StaticString RE_AmbianceMute;

	public static StaticString RE_AmbianceVolume;

	public static StaticString RE_MusicMute;

	public static StaticString RE_MusicVolume;

	public static StaticString RE_SFXMute;

	public static StaticString RE_SFXVolume;

	public static StaticString RE_GuiSFXMute;

	public static StaticString RE_GuiSFXVolume;

	public static StaticString RE_Enabled;

	public static StaticString RE_MasterMute;

	public static StaticString RE_MasterVolume;

	public string AmbianceCategoryName;

	public string SoundCategoryName;

	public string GuiSoundCategoryName;

	/// <summary>
	/// Category handles stay null until StartFmodSystems runs, and stay null for good if audio is
	/// disabled or a category name is not found; every option accessor then works only on its
	/// cached field.
	/// </summary>
	private EventCategory fmodEventAmbianceCategory;

	/// <summary>
	/// Name of the ambiance last started with success; PlayAmbiance ignores a request for this same
	/// name.
	/// </summary>
	private string currentAmbianceEventName = string.Empty;

	private FMOD.Event currentEvent;

	private bool ambianceMute;

	private float ambianceVolume;

	private EventCategory fmodEventMusicCategory;

	private EventCategory fmodEventMasterCategory;

	private FMOD.System fmodSystem;

	private EventSystem fmodEventSystem;

	private MusicSystem fmodMusicSystem;

	/// <summary>
	/// Theme events not yet played in the current cycle; UpdateTheme refills it from themeEvents
	/// when it empties and removes each theme it launches.
	/// </summary>
	private List<string> remainingThemes;

	/// <summary>
	/// Seconds after lastThemePlayed, both measured with Time.time, at which UpdateTheme replaces
	/// the current theme; positive infinity when the launching interval is negative.
	/// </summary>
	private float nextInterval;

	private float lastThemePlayed;

	/// <summary>
	/// Index into remainingThemes of the last random pick, -1 before any pick; reused when
	/// forceLastTheme is set.
	/// </summary>
	private int lastThemeIndex = -1;

	private bool forceLastTheme;

	private StaticString currentLayeredMusicName;

	/// <summary>
	/// A negative value means a launched theme is never replaced on a timer; StopMusic sets it to
	/// -1.
	/// </summary>
	private float themeLaunchingInterval;

	private float themeLaunchingGranularity;

	private MusicLayer[] layers;

	private string[] themeEvents;

	private List<_AudioListener> audioListeners;

	/// <summary>
	/// Prepared prompts per cue, null results included, so each cue is prepared at most once.
	/// </summary>
	private Dictionary<AudioProperties.CueIds, MusicPrompt> fmodMusicPrompts;

	private FMOD.Event fmodEventCurrentTheme;

	private EventCategory fmodEventSoundCategory;

	private EventCategory fmodEventGuiSoundCategory;

	private bool masterMute;

	private float masterVolume;

	private bool soundEnabled = true;

	private bool musicMute;

	private float musicVolume;

	private bool sfxMute;

	private float sfxVolume;

	private bool guiSfxMute;

	private float guiSfxVolume;

	public int MaxVirtualChannels = 1000;

	public int NumSoftwareChannels = 100;

	public bool FmodProfilingEnabled { get; private set; }

	public bool FmodSystemsInitialized { get; private set; }

	public IModificationService ModificationService { get; private set; }

	public AudioManager()
		: base()
	{
		Name = (StaticString)"AudioManager";

		FmodProfilingEnabled = false;
		FmodSystemsInitialized = false;
	}

	static AudioManager()
	{
		RE_MusicMute = new StaticString("/Options/Audio/Music/Mute");
		RE_MusicVolume = new StaticString("/Options/Audio/Music/Volume");
		RE_SFXMute = new StaticString("/Options/Audio/SFX/Mute");
		RE_SFXVolume = new StaticString("/Options/Audio/SFX/Volume");
		RE_GuiSFXMute = new StaticString("/Options/Audio/GUISFX/Mute");
		RE_GuiSFXVolume = new StaticString("/Options/Audio/GUISFX/Volume");
		RE_Enabled = new StaticString("/Options/Audio/Enabled");
		RE_MasterMute = new StaticString("/Options/Audio/Master/Mute");
		RE_MasterVolume = new StaticString("/Options/Audio/Master/Volume");
		RE_AmbianceMute = new StaticString("/Options/Audio/Ambiance/Mute");
		RE_AmbianceVolume = new StaticString("/Options/Audio/Ambiance/Volume");
	}

	#region IAudioOptionsService
	/// <summary>
	/// The getter refreshes the cached flag from the category when it exists, so it reports FMOD's
	/// state rather than the last value set; the setter acts only on a change, then stores the
	/// value as text in the registry.
	/// </summary>
	public bool AmbianceMute
	{
		get
		{
			if (fmodEventAmbianceCategory != null)
			{
				ERRCHECK(fmodEventAmbianceCategory.getMute(ref ambianceMute));
			}

			return ambianceMute;
		}

		set
		{
			if (ambianceMute != value)
			{
				ambianceMute = value;

				if (fmodEventAmbianceCategory != null)
				{
					ERRCHECK(fmodEventAmbianceCategory.setMute(ambianceMute));
				}

				ModificationService.Registry.SetValue(RE_AmbianceMute, ambianceMute.ToString());
			}
		}
	}

	/// <summary>
	/// Unlike the mute setter, the volume setter writes the category and the registry even when the
	/// value is unchanged.
	/// </summary>
	public float AmbianceVolume
	{
		get
		{
			if (fmodEventAmbianceCategory != null)
			{
				ERRCHECK(fmodEventAmbianceCategory.getVolume(ref ambianceVolume));
			}

			return ambianceVolume;
		}

		set
		{
			ambianceVolume = value;

			if (fmodEventAmbianceCategory != null)
			{
				ERRCHECK(fmodEventAmbianceCategory.setVolume(ambianceVolume));
			}

			ModificationService.Registry.SetValue(RE_AmbianceVolume, ambianceVolume.ToString());
		}
	}

	/// <summary>
	/// An empty name, or the name already playing, returns the current event untouched. Otherwise
	/// the old event is stopped if its state can still be read, and the new one is fetched in
	/// non-blocking mode and started.
	/// </summary>
	public FMOD.Event PlayAmbiance(string ambianceName)
	{
		if (ambianceName != string.Empty && currentAmbianceEventName != ambianceName)
		{
			if (this.currentEvent != null)
			{
				// Starts as ERROR, so the stop is issued only when getState reports some other
				// state.
				EVENT_STATE eventState = EVENT_STATE.ERROR;
				this.currentEvent.getState(ref eventState);

				if (eventState != EVENT_STATE.ERROR)
				{
					ERRCHECK(this.currentEvent.stop(false));
				}
			}

			this.currentEvent = this.Get2dEvent(ambianceName, EVENT_MODE.NONBLOCKING);

			if (this.currentEvent != null)
			{
				ERRCHECK(this.currentEvent.start());

				// Recorded only after a fetch that succeeds, so a name that failed can be
				// requested again.
				currentAmbianceEventName = ambianceName;
			}
		}

		return this.currentEvent;
	}
	#endregion

	#region IMusicOptionsService
	public bool MusicMute
	{
		get
		{
			if (fmodEventMusicCategory != null)
			{
				ERRCHECK(fmodEventMusicCategory.getMute(ref musicMute));
			}

			return musicMute;
		}

		set
		{
			if (musicMute != value)
			{
				musicMute = value;

				if (fmodEventMusicCategory != null)
				{
					ERRCHECK(fmodEventMusicCategory.setMute(musicMute));
				}

				ModificationService.Registry.SetValue(RE_MusicMute, musicMute.ToString());
			}
		}
	}

	public float MusicVolume
	{
		get
		{
			if (fmodEventMusicCategory != null)
			{
				ERRCHECK(fmodEventMusicCategory.getVolume(ref musicVolume));
			}

			return musicVolume;
		}

		set
		{
			musicVolume = value;

			if (fmodEventMusicCategory != null)
			{
				ERRCHECK(fmodEventMusicCategory.setVolume(musicVolume));
			}

			ModificationService.Registry.SetValue(RE_MusicVolume, musicVolume.ToString());
		}
	}
	#endregion

	#region IMusicService
	/// <summary>
	/// Prepares the cue on first use and caches the prompt, null included, so a cue whose prepare
	/// failed is skipped on later calls without a retry.
	/// </summary>
	public void Play(AudioProperties.CueIds musicCueId)
	{
		Diagnostics.Assert(!(fmodMusicSystem == null));

		if (!fmodMusicPrompts.ContainsKey(musicCueId))
		{
			MusicPrompt prompt = null;

			ERRCHECK(fmodMusicSystem.prepareCue((uint)musicCueId, ref prompt));

			fmodMusicPrompts.Add(musicCueId, prompt);
		}

		if (fmodMusicPrompts[musicCueId] == null)
		{
			return;
		}

		ERRCHECK(fmodMusicPrompts[musicCueId].begin());
	}

	/// <summary>
	/// Does nothing for cues never played or whose prompt is null; the cached prompt is kept, so
	/// Play can begin it again.
	/// </summary>
	public void Stop(AudioProperties.CueIds musicCueId)
	{
		Diagnostics.Assert(!(fmodMusicSystem == null));

		if (!fmodMusicPrompts.ContainsKey(musicCueId) || fmodMusicPrompts[musicCueId] == null)
		{
			return;
		}

		ERRCHECK(fmodMusicPrompts[musicCueId].end());
	}

	/// <summary>
	/// Casts the parameter id to uint for the music system; FMOD errors are only logged.
	/// </summary>
	public float GetParameterValue(AudioProperties.ParameterIds musicParameterId)
	{
		Diagnostics.Assert(!(fmodMusicSystem == null));

		float value = 0;
		ERRCHECK(fmodMusicSystem.getParameterValue((uint)musicParameterId, ref value));
		return value;
	}

	public void SetParameterValue(AudioProperties.ParameterIds musicParameterId, float value)
	{
		Diagnostics.Assert(!(fmodMusicSystem == null));

		ERRCHECK(fmodMusicSystem.setParameterValue((uint)musicParameterId, value));
	}

	/// <summary>
	/// Asking for the music already set does nothing; any other name first stops the current music,
	/// and an empty name only stops it. The datatable entry supplies the interval, granularity,
	/// theme events and a fresh MusicLayer copy of each layer description. The first theme starts
	/// on the next UpdateTheme, since StopMusic cleared the current one. If the name is not found,
	/// a warning is logged and music stays stopped.
	/// </summary>
	public void PlayLayeredMusic(string musicName, bool forceLastThemeIndex = false)
	{
		if (currentLayeredMusicName == (StaticString)musicName)
		{
			return;
		}

		StopMusic();

		if (musicName == string.Empty)
		{
			return;
		}

		forceLastTheme = forceLastThemeIndex;
		IDatatable<LayeredMusicDatatableElement> layeredMusicDt = _Datatables.GetDatatable<IDatatable<LayeredMusicDatatableElement>>();
		LayeredMusicDatatableElement lmiData = null;
		if (layeredMusicDt.TryGetValue(musicName, out lmiData))
		{
			themeLaunchingInterval = lmiData.ThemeLaunchingInterval;
			themeLaunchingGranularity = lmiData.ThemeLaunchingGranularity;
			themeEvents = lmiData.Events;
			if (lmiData.MusicLayers != null)
			{
				layers = new MusicLayer[lmiData.MusicLayers.Length];
				for (int i = 0; i < layers.Length; ++i)
				{
					layers[i] = new MusicLayer();
					layers[i].Name = (string)lmiData.MusicLayers[i].Name;
					layers[i].ParameterName = lmiData.MusicLayers[i].ParameterName;
					layers[i].ActivateParameterValue = lmiData.MusicLayers[i].ActivateParameterValue;
					layers[i].DesactivateParameterValue = lmiData.MusicLayers[i].DeactivateParameterValue;
					layers[i].FadeDuration = lmiData.MusicLayers[i].FadeDuration;
				}
			}
			else
			{
				layers = null;
			}

			currentLayeredMusicName = (StaticString)musicName;
		}
		else
		{
			Diagnostics.LogWarning("[AudioManager.Music] LaunchMusic : music not found " + musicName);
		}
	}

	/// <summary>
	/// Resets all layered-music state, including the theme pool, so UpdateTheme returns at once
	/// until PlayLayeredMusic loads new events.
	/// </summary>
	public void StopMusic()
	{
		StopTheme();
		remainingThemes.Clear();
		themeLaunchingInterval = -1.0f;
		themeLaunchingGranularity = 0.0f;
		themeEvents = null;
		layers = null;
		currentLayeredMusicName = StaticString.Empty;
	}

	/// <summary>
	/// Sets the Enable flag of the first layer whose name matches; unknown names, an empty name, or
	/// no loaded music are ignored.
	/// </summary>
	public void SetMusicLayerState(string layerName, bool state)
	{
		if (currentLayeredMusicName == StaticString.Empty)
		{
			return;
		}

		if (layers == null)
		{
			return;
		}

		if (string.Empty == layerName)
		{
			return;
		}

		for (int i = 0; i < layers.Length; ++i)
		{
			MusicLayer layer = layers[i];
			if (layer.Name == layerName)
			{
				layer.Enable = state;
				break;
			}
		}
	}

	/// <summary>
	/// Leaves exactly the named layers enabled: all are disabled first, then each listed name is
	/// enabled. The parameter hides the field, so the null check uses this.layers.
	/// </summary>
	public void SetLayerSystemState(string[] layers)
	{
		if (currentLayeredMusicName == StaticString.Empty)
		{
			return;
		}

		if (this.layers == null)
		{
			return;
		}

		DeactivateAllLayers();
		for (int i = 0; i < layers.Length; ++i)
		{
			SetMusicLayerState(layers[i], true);
		}
	}

	/// <summary>
	/// Runs every frame from UpdateMusicLayerSystem. A new theme starts when none is playing or the
	/// interval has elapsed. The old theme is stopped and an index is picked. The event is fetched,
	/// each layer sets its parameter on it, and it is started. Example: interval 60 and granularity
	/// 10 schedule the next switch 50 to 70 seconds later.
	/// </summary>
	private void UpdateTheme()
	{
		if (themeEvents == null || themeEvents.Length == 0)
		{
			return;
		}

		if (remainingThemes.Count == 0)
		{
			// Refilling only when empty means every theme plays once before any repeats.
			remainingThemes.AddRange(themeEvents);
		}

		if (fmodEventCurrentTheme == null || Time.time - lastThemePlayed > nextInterval)
		{
			if (fmodEventCurrentTheme != null)
			{
				fmodEventCurrentTheme.stop(false);
			}

			int index = -1;
			// lastThemeIndex refers to positions in the list as it was at the last pick, so after
			// removals it can point to another theme or fall out of range; out of range, a random
			// pick is made.
			if (forceLastTheme && lastThemeIndex >= 0 && lastThemeIndex < remainingThemes.Count)
			{
				index = lastThemeIndex;
			}
			else
			{
				// Unity's integer Random.Range excludes its upper bound, so the index is valid for
				// the non-empty list.
				index = Random.Range(0, remainingThemes.Count);
				lastThemeIndex = index;
			}

			this.fmodEventCurrentTheme = Get2dEvent(remainingThemes[index], EVENT_MODE.NONBLOCKING);
			if (layers != null)
			{
				for (int layerIndex = 0; layerIndex < layers.Length; ++layerIndex)
				{
					layers[layerIndex].InitParameterValue(this.fmodEventCurrentTheme);
				}
			}

			PlaySound(fmodEventCurrentTheme);

			if (themeLaunchingInterval < 0.0f)
			{
				// A negative interval plays the chosen theme with no timed relaunch.
				this.nextInterval = float.PositiveInfinity;
			}
			else
			{
				this.nextInterval = themeLaunchingInterval + Random.Range(-themeLaunchingGranularity, themeLaunchingGranularity);
			}

			this.lastThemePlayed = Time.time;

			// The theme is consumed even if its event fetch returned null.
			remainingThemes.RemoveAt(index);
		}
	}

	/// <summary>
	/// Clearing the event and zeroing both timing values makes the next UpdateTheme launch a theme
	/// at once.
	/// </summary>
	private void StopTheme()
	{
		if (fmodEventCurrentTheme == null)
		{
			return;
		}

		fmodEventCurrentTheme.stop(false);
		fmodEventCurrentTheme = null;
		lastThemePlayed = 0.0f;
		nextInterval = 0.0f;
	}

	private void DeactivateAllLayers()
	{
		if (currentLayeredMusicName == StaticString.Empty)
		{
			return;
		}

		if (layers == null)
		{
			return;
		}

		for (int i = 0; i < layers.Length; ++i)
		{
			layers[i].Enable = false;
		}
	}

	/// <summary>
	/// Layers are updated against the theme current at the start of the frame, before UpdateTheme
	/// may replace it.
	/// </summary>
	private void UpdateMusicLayerSystem()
	{
		float deltaTime = Time.deltaTime;
		if (layers != null)
		{
			for (int i = 0; i < layers.Length; ++i)
			{
				layers[i].Update(deltaTime, fmodEventCurrentTheme);
			}
		}

		UpdateTheme();
	}
	#endregion

	#region Service Methods

	/// <summary>
	/// Applies the saved music options through the setters, which push them to the category, then
	/// registers this object. If FMOD never started, one NullMusicService fills both music roles,
	/// so both services are registered either way.
	/// </summary>
	private System.Collections.IEnumerator BindMusicServices()
	{
		if (FmodSystemsInitialized)
		{
			MusicMute = ModificationService.Registry.GetValue<bool>(RE_MusicMute, false);
			MusicVolume = ModificationService.Registry.GetValue<float>(RE_MusicVolume, 1.0f);

			_Services.AddService<IMusicService>(this);
			_Services.AddService<IMusicOptionsService>(this);
		}
		else
		{
			NullMusicService nullService = new NullMusicService();

			_Services.AddService<IMusicService>(nullService);
			_Services.AddService<IMusicOptionsService>(nullService);
		}
		yield return null;
	}

	#endregion

	#region ISoundOptionsService
	public bool SFXMute
	{
		get
		{
			if (fmodEventSoundCategory != null)
			{
				ERRCHECK(fmodEventSoundCategory.getMute(ref sfxMute));
			}

			return sfxMute;
		}

		set
		{
			if (sfxMute != value)
			{
				sfxMute = value;
				if (fmodEventSoundCategory != null)
				{
					ERRCHECK(fmodEventSoundCategory.setMute(sfxMute));
				}

				ModificationService.Registry.SetValue(RE_SFXMute, sfxMute.ToString());
			}
		}
	}

	public float SFXVolume
	{
		get
		{
			if (fmodEventSoundCategory != null)
			{
				ERRCHECK(fmodEventSoundCategory.getVolume(ref sfxVolume));
			}

			return sfxVolume;
		}

		set
		{
			sfxVolume = value;
			if (fmodEventSoundCategory != null)
			{
				ERRCHECK(fmodEventSoundCategory.setVolume(sfxVolume));
			}

			ModificationService.Registry.SetValue(RE_SFXVolume, sfxVolume.ToString());
		}
	}

	public bool GuiSFXMute
	{
		get
		{
			if (fmodEventGuiSoundCategory != null)
			{
				ERRCHECK(fmodEventGuiSoundCategory.getMute(ref guiSfxMute));
			}

			return guiSfxMute;
		}

		set
		{
			if (guiSfxMute != value)
			{
				guiSfxMute = value;
				if (fmodEventGuiSoundCategory != null)
				{
					ERRCHECK(fmodEventGuiSoundCategory.setMute(guiSfxMute));
				}

				ModificationService.Registry.SetValue(RE_GuiSFXMute, guiSfxMute.ToString());
			}
		}
	}

	public float GuiSFXVolume
	{
		get
		{
			if (fmodEventGuiSoundCategory != null)
			{
				ERRCHECK(fmodEventGuiSoundCategory.getVolume(ref guiSfxVolume));
			}

			return guiSfxVolume;
		}

		set
		{
			guiSfxVolume = value;

			if (fmodEventGuiSoundCategory != null)
			{
				ERRCHECK(fmodEventGuiSoundCategory.setVolume(guiSfxVolume));
			}

			ModificationService.Registry.SetValue(RE_GuiSFXVolume, guiSfxVolume.ToString());
		}
	}
	#endregion

	#region IServices
	public bool IsActive()
	{
		return true;
	}

	#endregion

	#region ISoundService Methods

	/// <summary>
	/// Group paths are the project name, a slash, then the given name; every event lookup below
	/// adds the same prefix.
	/// </summary>
	public FMOD.EventGroup LoadEventData(string name)
	{
		FMOD.EventGroup eventGroup = null;

		this.ERRCHECK(this.fmodEventSystem.getGroup(this.FModProjetName + "/" + name, true, ref eventGroup));

		return eventGroup;
	}

	/// <summary>
	/// Looks the group up with the flag false, unlike LoadEventData, and frees its data only when a
	/// group is returned.
	/// </summary>
	public void FreeEventData(string name)
	{
		FMOD.EventGroup eventGroup = null;
		this.ERRCHECK(this.fmodEventSystem.getGroup(this.FModProjetName + "/" + name, false, ref eventGroup));

		if (eventGroup != null)
		{
			eventGroup.freeEventData();
		}
	}

	/// <summary>
	/// Reads the category directly, without updating the cached masterVolume or the registry the
	/// way the MasterVolume property does.
	/// </summary>
	public float GetMasterVolume()
	{
		Diagnostics.Assert(!(fmodEventMasterCategory == null));

		float masterVolume = 0f;
		this.ERRCHECK(this.fmodEventMasterCategory.getVolume(ref masterVolume));

		return masterVolume;
	}

	public void SetMasterVolume(float volume)
	{
		Diagnostics.Assert(!(fmodEventMasterCategory == null));

		this.ERRCHECK(this.fmodEventMasterCategory.setVolume(volume));
	}

	/// <summary>
	/// Fetches an info-only handle first to set the start position with zero velocity, then fetches
	/// an instance in the requested mode into the same variable. Returns null when either lookup
	/// yields nothing usable.
	/// </summary>
	public FMOD.Event Get3dEvent(string name, EVENT_MODE mode, Vector3 startPosition)
	{
		FMOD.Event evt = null;

		string eventName = this.FModProjetName + "/" + name;

		this.ERRCHECK(this.fmodEventSystem.getEvent(eventName, EVENT_MODE.INFOONLY, ref evt));

		if (evt != null)
		{
			VECTOR evtPos = AudioManager.UnityVectorToFmodVector(startPosition);
			VECTOR evtVel;
			evtVel.x = 0.0f;
			evtVel.y = 0.0f;
			evtVel.z = 0.0f;
			this.ERRCHECK(evt.set3DAttributes(ref evtPos, ref evtVel));

			FMOD.RESULT result;
			this.ERRCHECK(result = this.fmodEventSystem.getEvent(eventName, mode, ref evt));

			if (result == RESULT.OK)
			{
				return evt;
			}
		}

		return null;
	}

	/// <summary>
	/// Same two-step lookup as the other overload, with velocity and orientation supplied by the
	/// caller.
	/// </summary>
	public FMOD.Event Get3dEvent(string name, EVENT_MODE mode, VECTOR position, VECTOR velocity, VECTOR orientation)
	{
		FMOD.Event evt = null;

		string eventName = this.FModProjetName + "/" + name;
		this.ERRCHECK(this.fmodEventSystem.getEvent(eventName, EVENT_MODE.INFOONLY, ref evt));
		if (evt != null)
		{
			this.ERRCHECK(evt.set3DAttributes(ref position, ref velocity, ref orientation));

			FMOD.RESULT result;
			this.ERRCHECK(result = this.fmodEventSystem.getEvent(eventName, mode, ref evt));

			if (result == RESULT.OK)
			{
				return evt;
			}
		}
		return null;
	}

	/// <summary>
	/// Any result other than OK gives null, ERR_EVENT_ALREADY_LOADED included, although ERRCHECK
	/// does not log that one.
	/// </summary>
	public FMOD.Event Get2dEvent(string name, EVENT_MODE mode)
	{
		FMOD.Event evt = null;

		string eventName = this.FModProjetName + "/" + name;
		FMOD.RESULT result;
		this.ERRCHECK(result = this.fmodEventSystem.getEvent(eventName, mode, ref evt));

		if (result == RESULT.OK)
		{
			return evt;
		}

		return null;
	}

	/// <summary>
	/// Fetches in DEFAULT mode and starts the event; no handle is returned to the caller.
	/// </summary>
	public void Play2DSound(string name)
	{
		FMOD.Event evt = Get2dEvent(name, EVENT_MODE.DEFAULT);

		if (evt != null)
		{
			this.ERRCHECK(evt.start());
		}
	}

	/// <summary>
	/// Accepts null, which UpdateTheme relies on when a theme lookup fails.
	/// </summary>
	public void PlaySound(FMOD.Event fmodEvent)
	{
		if (fmodEvent != null)
		{
			this.ERRCHECK(fmodEvent.start());
		}
	}

	/// <summary>
	/// Same info-only-then-instance lookup as Get3dEvent; the sound starts only if the instance
	/// fetch returns OK.
	/// </summary>
	public void PlaySound(string name, Vector3 position)
	{
		string eventName = this.FModProjetName + "/" + name;

		FMOD.Event evt = null;
		this.ERRCHECK(this.fmodEventSystem.getEvent(eventName, EVENT_MODE.INFOONLY, ref evt));

		if (evt != null)
		{
			VECTOR evtPos = AudioManager.UnityVectorToFmodVector(position);
			VECTOR evtVel;
			evtVel.x = 0.0f;
			evtVel.y = 0.0f;
			evtVel.z = 0.0f;
			this.ERRCHECK(evt.set3DAttributes(ref evtPos, ref evtVel));

			FMOD.RESULT result;
			this.ERRCHECK(result = this.fmodEventSystem.getEvent(eventName, EVENT_MODE.DEFAULT, ref evt));
			if (result == RESULT.OK)
			{
				this.ERRCHECK(evt.start());
			}
		}
	}

	/// <summary>
	/// Returns the FMOD listener index, or -1 if reading or setting the listener count fails, in
	/// which case the listener is not stored. A listener already in the list keeps its index and a
	/// warning is logged. Example: with two stored and FMOD reporting 2, the count becomes 3 and
	/// index 2 is returned.
	/// </summary>
	public int RegisterListener(_AudioListener listener)
	{
		for(int listenerIndex = 0; listenerIndex < audioListeners.Count; ++listenerIndex)
		{
			if (audioListeners[listenerIndex] == listener)
			{
				Diagnostics.LogWarning("[AudioManager.Sound] RegisterListener : Listener already register");
				return listenerIndex;
			}
		}

		int numListeners = 0;
		if(this.ERRCHECK(this.fmodEventSystem.get3DNumListeners(ref numListeners)))
		{
			return -1;
		}

		if (numListeners == audioListeners.Count)
		{
			++numListeners;
		}
		else if (numListeners < audioListeners.Count)
		{
			Diagnostics.LogError("[AudioManager.Sound] RegisterListener : Not enough listener registered");
			numListeners = audioListeners.Count + 1;
		}

		if(this.ERRCHECK(this.fmodEventSystem.set3DNumListeners(numListeners)))
		{
			return -1;
		}

		audioListeners.Add(listener);

		Diagnostics.Assert(numListeners == audioListeners.Count);

		// After the add, the count equals the list size, so the index is the listener's list
		// position.
		return numListeners - 1;
	}

	/// <summary>
	/// listener is an index from RegisterListener; each Unity vector is copied component by
	/// component.
	/// </summary>
	public void Set3DListenerAttributes(int listener, Vector3 pos, Vector3 vel, Vector3 forward, Vector3 up)
	{
		VECTOR fmodPos = AudioManager.UnityVectorToFmodVector(pos);
		VECTOR fmodVel = AudioManager.UnityVectorToFmodVector(vel);
		VECTOR fmodForward = AudioManager.UnityVectorToFmodVector(forward);
		VECTOR fmodUp = AudioManager.UnityVectorToFmodVector(up);

		this.ERRCHECK(this.fmodEventSystem.set3DListenerAttributes(listener, ref fmodPos, ref fmodVel, ref fmodForward, ref fmodUp));
	}

	/// <summary>
	/// Returns the category FMOD gives for the name, or null if none; failures are only logged.
	/// </summary>
	public EventCategory GetCategory(string categoryName)
	{
		EventCategory fmodEventCategory = null;
		this.ERRCHECK(this.fmodEventSystem.getCategory(categoryName, ref fmodEventCategory));

		return fmodEventCategory;
	}

	#endregion

	#region SoundServices
	/// <summary>
	/// Applies the saved SFX, GUI SFX and ambiance options through their setters, then registers
	/// this object. Without FMOD, one NullSoundService fills both sound roles.
	/// </summary>
	private System.Collections.IEnumerator BindSoundServices()
	{
		if (FmodSystemsInitialized)
		{
			this.SFXMute = ModificationService.Registry.GetValue<bool>(RE_SFXMute, false);
			this.SFXVolume = ModificationService.Registry.GetValue<float>(RE_SFXVolume, 1.0f);

			this.GuiSFXMute = ModificationService.Registry.GetValue<bool>(RE_GuiSFXMute, false);
			this.GuiSFXVolume = ModificationService.Registry.GetValue<float>(RE_GuiSFXVolume, 1.0f);

			this.AmbianceMute = ModificationService.Registry.GetValue<bool>(RE_AmbianceMute, false);
			this.AmbianceVolume = ModificationService.Registry.GetValue<float>(RE_AmbianceVolume, 1.0f);

			// Services binding
			_Services.AddService<ISoundService>(this);
			_Services.AddService<ISoundOptionsService>(this);
		}
		else
		{
			NullSoundService nullService = new NullSoundService();

			_Services.AddService<ISoundService>(nullService);
			_Services.AddService<ISoundOptionsService>(nullService);
		}
		yield return null;
	}

	#endregion

	#region IMasterOptionsService
	/// <summary>
	/// The setter writes the registry only when the master category exists. OnApplicationFocus and
	/// SoundEnabled read the cached flag to restore or combine the mute state.
	/// </summary>
	public bool MasterMute
	{
		get
		{
			if (fmodEventMasterCategory != null)
			{
				ERRCHECK(fmodEventMasterCategory.getMute(ref masterMute));
			}

			return masterMute;
		}

		set
		{
			if (masterMute != value)
			{
				masterMute = value;
				if (fmodEventMasterCategory != null)
				{
					ERRCHECK(fmodEventMasterCategory.setMute(masterMute));
					ModificationService.Registry.SetValue(RE_MasterMute, masterMute.ToString());
				}
			}
		}
	}

	public float MasterVolume
	{
		get
		{
			if (fmodEventMasterCategory != null)
			{
				ERRCHECK(fmodEventMasterCategory.getVolume(ref masterVolume));
			}

			return masterVolume;
		}

		set
		{
			masterVolume = value;

			if (fmodEventMasterCategory != null)
			{
				ERRCHECK(fmodEventMasterCategory.setVolume(masterVolume));
			}

			ModificationService.Registry.SetValue(RE_MasterVolume, masterVolume.ToString());
		}
	}
	#endregion


	/// <summary>
	/// Copies x, y and z unchanged, with no axis conversion.
	/// </summary>
	public static VECTOR UnityVectorToFmodVector(UnityEngine.Vector3 vec)
	{
		VECTOR res = new VECTOR();
		res.x = vec.x;
		res.y = vec.y;
		res.z = vec.z;

		return res;
	}

	/// <summary>
	/// Creates the listener list, prompt cache and theme pool, which the music and listener methods
	/// use without null checks.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		this.audioListeners = new List<_AudioListener>();
		this.fmodMusicPrompts = new Dictionary<AudioProperties.CueIds, MusicPrompt>();
		this.remainingThemes = new List<string>();
	}

	#region Monobehaviour
	/// <summary>
	/// Does nothing until FMOD is started. Unity runs LateUpdate after every Update of the frame,
	/// so sounds started in those Updates are present when the event system updates here.
	/// </summary>
	protected virtual void LateUpdate()
	{
		if (!this.FmodSystemsInitialized)
		{
			return;
		}

		this.UpdateMusicLayerSystem();

		this.ERRCHECK(this.fmodEventSystem.update());

		if (this.FmodProfilingEnabled)
		{
			this.ERRCHECK(NetEventSystem.update());
		}
	}

	/// <summary>
	/// Losing focus always mutes the master category; regaining it restores the cached masterMute.
	/// Example: with masterMute false, losing and regaining focus turns the mute on, then off.
	/// </summary>
	protected void OnApplicationFocus(bool focus)
	{
		if (!this.FmodSystemsInitialized)
		{
			return;
		}

		bool setMasterMute = focus ? this.masterMute : true;

		if (this.fmodEventMasterCategory != null)
		{
			this.ERRCHECK(fmodEventMasterCategory.setMute(setMasterMute));
		}
	}

	/// <summary>
	/// Releases the event system only if it was started; profiling shutdown follows if it was
	/// enabled.
	/// </summary>
	protected void OnDestroy()
	{
		if (!this.FmodSystemsInitialized)
		{
			return;
		}

		this.ERRCHECK(this.fmodEventSystem.release());

		if (this.FmodProfilingEnabled)
		{
			this.ERRCHECK(NetEventSystem.shutDown());
		}
	}
	#endregion

	#region INTERNALS

	/// <summary>
	/// Returns true when the result is an error, after logging it; OK and ERR_EVENT_ALREADY_LOADED
	/// count as success. RegisterListener tests the return value to bail out; other callers rely
	/// only on the logging.
	/// </summary>
	private bool ERRCHECK(FMOD.RESULT result)
	{
		if (result != RESULT.OK && result != RESULT.ERR_EVENT_ALREADY_LOADED)
		{
			Diagnostics.LogWarning("[AudioManager] Fmod error reported: " + result + " - " + FMOD.Error.String(result));
			return true;
		}

		return false;
	}
	#endregion

	#region ISoundService
	/// <summary>
	/// Mutes the master category while false, without touching the saved master mute.
	/// </summary>
	public bool SoundEnabled
	{
		get { return soundEnabled; }
		set
		{
			soundEnabled = value;
			if (fmodEventMasterCategory != null)
			{
				// The category mute is masterMute OR disabled sound, so turning sound back on
				// restores the saved master mute rather than unmuting outright. The flag itself is
				// not saved.
				ERRCHECK(fmodEventMasterCategory.setMute(masterMute || !soundEnabled));
			}
		}
	}
	#endregion

	#region _Manager
	/// <summary>
	/// Order matters. The modification service is bound first because StartFmodSystems and both
	/// bind steps read the registry. StartFmodSystems runs before them because they choose real or
	/// null services from FmodSystemsInitialized. IAudioOptionsService is this object in either
	/// case.
	/// </summary>
	protected override System.Collections.IEnumerator BindServices()
	{
		yield return StartCoroutine(BindService<IModificationService>(service => ModificationService = service));
		StartFmodSystems();
		yield return StartCoroutine(BindMusicServices());
		yield return StartCoroutine(BindSoundServices());
		_Services.AddService<IAudioOptionsService>(this);
		base.BindServices();
	}

	/// <summary>
	/// Starts the audio device unless the preferences or the registry turn audio off: the event and
	/// music systems, and the categories that the scene names; the saved master options apply.
	/// </summary>
	private void StartFmodSystems()
	{
		// Returning here leaves FmodSystemsInitialized false, so the bind steps register null
		// services and LateUpdate, focus and destroy handling do nothing.
		if (!AudioPreferences.ActivateAudioManager || !ModificationService.Registry.GetValue<bool>(RE_Enabled, true))
		{
			return;
		}

		fmodSystem = new FMOD.System();
		fmodEventSystem = new EventSystem();
		fmodMusicSystem = new MusicSystem();
		fmodEventMasterCategory = GetCategory(MasterCategoryName);
		fmodEventMusicCategory = GetCategory(MusicCategoryName);
		fmodEventSoundCategory = GetCategory(SoundCategoryName);
		fmodEventGuiSoundCategory = GetCategory(GuiSoundCategoryName);
		fmodEventAmbianceCategory = GetCategory(AmbianceCategoryName);
		FmodProfilingEnabled = AudioPreferences.ActivateFModProfilingSystem;
		FmodSystemsInitialized = true;
		Diagnostics.Log("[AudioManager] StartFmodSystems: the audio device is started.");

		// Applied after the categories are looked up, so the setters can push the saved values to
		// FMOD.
		MasterMute = ModificationService.Registry.GetValue<bool>(RE_MasterMute, false);
		MasterVolume = ModificationService.Registry.GetValue<float>(RE_MasterVolume, 1.0f);
	}
	#endregion

	/// <summary>
	/// Explicit implementation that forwards readiness to the _Manager base.
	/// </summary>
	bool IService.Ready { get { return base.Ready; } }
}
