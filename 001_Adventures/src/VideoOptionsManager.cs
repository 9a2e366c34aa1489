/*
 * Holds the video settings (resolution, refresh rate, fullscreen, vsync, quality level, target
 * frame rate and subtitles), stores them in the modification service's registry and applies them
 * to Unity's Screen, QualitySettings and Application. BindServices waits for IModificationService,
 * reads the stored values over the current screen state, and applies them through
 * ChangeDisplaySettings, QualityLevel and TargetFrameRate. Display-related setters only stage
 * values in fields unless ApplyImmediate is true. ChangeDisplaySettings applies the staged
 * resolution, fullscreen and vsync, saves them, and raises ResolutionChanged one frame after a
 * real mode switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class VideoOptionsManager : _Manager, IService, IVideoOptionsService
{
	/// <summary>
	/// Orders resolutions by width, then by height, using the sign of the difference; for example,
	/// 1280x720 against 1920x1080 returns -640.
	/// </summary>
	public class CompareByResolutionWidth : IComparer<UnityEngine.Resolution>
	{
		public int Compare(UnityEngine.Resolution x, UnityEngine.Resolution y)
		{
			if (x.width == y.width) {
				return (x.height - y.height);
			} else {
				return (x.width - y.width);
			}
		}
	}

	public delegate void QualityLevelChangedEventHandler(int newQualityLevel);

	public delegate void ResolutionChangedEventHandler(IVideoOptionsService videoOptionsService, UnityEngine.Resolution resolution);

	public static StaticString RE_DisplaySubtitles = new StaticString("/Options/Video/DisplaySubtitles");
	public static StaticString RE_Fullscreen = new StaticString("/Options/Video/Fullscreen");
	public static StaticString RE_QualityLevel = new StaticString("/Options/Video/QualityLevel");
	public static StaticString RE_RefreshRate = new StaticString("/Options/Video/RefreshRate");
	public static StaticString RE_Resolution = new StaticString("/Options/Video/Resolution");
	public static StaticString RE_TargetFrameRate = new StaticString("/Options/Video/TargetFrameRate");
	public static StaticString RE_VSyncCount = new StaticString("/Options/Video/VSyncCount");
	
	/// <summary>
	/// True while an OnResolutionChanged coroutine is pending, so several mode switches in one
	/// frame raise ResolutionChanged only once.
	/// </summary>
	private bool resolutionChanged;
	/// <summary>
	/// Holds the staged fullscreen flag; the Fullscreen getter returns Unity's live state instead,
	/// so the two can differ until ChangeDisplaySettings runs.
	/// </summary>
	private bool fullscreen = true;
	/// <summary>
	/// Cached quality level name; while empty, the QualityLevel getter reads and caches the current
	/// name from QualitySettings.
	/// </summary>
	private string qualityLevel = string.Empty;
	/// <summary>
	/// Holds 0x0 at 0 Hz until BindServices copies the current screen resolution.
	/// </summary>
	private UnityEngine.Resolution resolution = new UnityEngine.Resolution() { width = 0, height = 0, refreshRate = 0 };
	private int vsyncCount = 1;
	private bool displaySubtitles = true;
	
	public event ResolutionChangedEventHandler ResolutionChanged;
	
	public event QualityLevelChangedEventHandler QualityChanged;
	
	public VideoOptionsManager()
	{
		Name = new StaticString("VideoOptionsManager");
		// False by default, so setters only stage values and ChangeDisplaySettings must be called
		// to apply them.
		ApplyImmediate = false;
	}
	
	public bool ApplyImmediate
	{ 
		get; 
		set;
	}
	
	public bool Fullscreen
	{
		get { return UnityEngine.Screen.fullScreen; }
		set {
			if (value != fullscreen) {
				fullscreen = value;
				if (ApplyImmediate) {
					ChangeDisplaySettings();
				}
			}
		}
	}
	
	public IModificationService ModificationService
	{
		get;
		private set;
	}	
	
	/// <summary>
	/// Unlike the display settings, a recognized name is applied at once whatever ApplyImmediate
	/// is. It is saved to the registry, QualitySettings switches to that index with expensive
	/// changes applied, the staged vsync is reapplied because each quality level carries its own
	/// vSyncCount, and QualityChanged fires. A name not in QualitySettings.names is ignored.
	/// </summary>
	public string QualityLevel 
	{
		get {
			if (!string.IsNullOrEmpty(qualityLevel)) {
				return qualityLevel;
			}
			
			int index = UnityEngine.QualitySettings.GetQualityLevel();
			qualityLevel = UnityEngine.QualitySettings.names[index];
			return qualityLevel;
		}

		set {
			for (int i = 0; i < UnityEngine.QualitySettings.names.Length; i++) {
				if (UnityEngine.QualitySettings.names[i] == value) {
					qualityLevel = value;
					ModificationService.Registry.SetValue(RE_QualityLevel, qualityLevel);
					UnityEngine.QualitySettings.SetQualityLevel(i, true);
					UnityEngine.QualitySettings.vSyncCount = vsyncCount;
					NotifyQualityChanged();
					break;
				}
			}
		}
	}
	
	/// <summary>
	/// Only accepts a rate that Unity lists for the staged width and height; other values are
	/// ignored. The registry is only written when ChangeDisplaySettings runs.
	/// </summary>
	public int RefreshRate 
	{
		get { return resolution.refreshRate; }
		
		set {
			if (value != resolution.refreshRate) {
				foreach (UnityEngine.Resolution resolution in UnityEngine.Screen.resolutions) {
					if (resolution.width == this.resolution.width && resolution.height == this.resolution.height && resolution.refreshRate == value) {
						this.resolution = resolution;
						if (ApplyImmediate) {
							ChangeDisplaySettings();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Example: "1920x1080 (60)" splits on 'x', '(' and ')' into "1920", "1080 ", "60" and an empty
	/// trailing token, giving 1920, 1080 and 60, while "1920x1080" keeps the current refresh rate.
	/// The value is staged only if it matches a mode Unity lists, and text that fails to parse is
	/// swallowed and changes nothing.
	/// </summary>
	public string Resolution
	{
		get { return string.Format("{0}x{1} ({2})", resolution.width, resolution.height, resolution.refreshRate); }
		set {
			if (!string.IsNullOrEmpty(value)) {
				try {
					string[] tokens = value.Split(new char[] {'x', '(', ')'});
					if (2 <= tokens.Length) {
						int width = int.Parse(tokens[0].Trim());
						int height = int.Parse(tokens[1].Trim());
						int refreshRate = resolution.refreshRate;
						if (3 <= tokens.Length) {
							refreshRate = int.Parse(tokens[2].Trim());
						}
						
						if ((width != resolution.width) || (height != resolution.height) || (refreshRate != resolution.refreshRate)) {
							foreach (UnityEngine.Resolution m_resolution in UnityEngine.Screen.resolutions) {
								if (m_resolution.width == width && m_resolution.height == height && m_resolution.refreshRate == refreshRate) {
									resolution = m_resolution;
									
									if (ApplyImmediate) {
										ChangeDisplaySettings();
									}
								}
							}
						}
					}
				} catch {
				}
			}
		}
	}
	
	/// <summary>
	/// Truncates to int and saves to the registry at once, independent of ApplyImmediate.
	/// </summary>
	public float TargetFrameRate
	{
		get {
			return UnityEngine.Application.targetFrameRate;
		}

		set {
			UnityEngine.Application.targetFrameRate = (int)value;
			ModificationService.Registry.SetValue(RE_TargetFrameRate, UnityEngine.Application.targetFrameRate.ToString());
		}
	}
	
	/// <summary>
	/// Staged like the resolution; only ChangeDisplaySettings writes it to QualitySettings and the
	/// registry.
	/// </summary>
	public int VSyncCount
	{
		get { return vsyncCount; }

		set {
			if (value != vsyncCount) {
				vsyncCount = value;
				if (ApplyImmediate) {
					ChangeDisplaySettings();
				}
			}
		}		
	}
	
	/// <summary>
	/// Written to the registry only when the value actually changes.
	/// </summary>
	public bool DisplaySubtitles
	{
		get { return displaySubtitles; }
		
		set {
			if (displaySubtitles != value) {
				displaySubtitles = value;
				ModificationService.Registry.SetValue(RE_DisplaySubtitles, displaySubtitles.ToString());
			}
		}
	}
	
	/// <summary>
	/// Looks for a listed mode matching the staged width, height and refresh rate, falling back to
	/// the first listed mode with the same width and height. For example, a stored 1920x1080 (75)
	/// on a display offering only 60 Hz at that size becomes 1920x1080 (60). Vsync is applied and
	/// saved in every case. A found mode is adopted and saved along with the fullscreen flag, and
	/// SetResolution is skipped only when the screen is already fullscreen in exactly that mode; no
	/// match only logs a warning.
	/// </summary>
	public void ChangeDisplaySettings()
	{
		Diagnostics.Log("[VideoOptionsManager] ChangeDisplaySettings: attempting to switch to " + Resolution + " " + (fullscreen ? "fullscreen" : "windowed"));
	
		UnityEngine.Resolution m_resolution = UnityEngine.Screen.currentResolution;
		bool changed = false;
	
		foreach (UnityEngine.Resolution m_resolution2 in UnityEngine.Screen.resolutions) {
			if (m_resolution2.width == resolution.width && m_resolution2.height == resolution.height && m_resolution2.refreshRate == resolution.refreshRate) {
				changed = true;
				m_resolution = m_resolution2;
				break;
			}
		}
		
		if (!changed) {
			foreach (UnityEngine.Resolution m_resolution2 in UnityEngine.Screen.resolutions) {
				if (m_resolution2.width == resolution.width && m_resolution2.height == resolution.height) {
					changed = true;
					m_resolution = m_resolution2;
					break;
				}
			}
		}
		
		ModificationService.Registry.SetValue(RE_VSyncCount, vsyncCount.ToString());
		UnityEngine.QualitySettings.vSyncCount = vsyncCount;
	
		if (changed) {
			resolution = m_resolution;
			
			ModificationService.Registry.SetValue(RE_Fullscreen, fullscreen.ToString());
			ModificationService.Registry.SetValue(RE_RefreshRate, resolution.refreshRate.ToString());
			ModificationService.Registry.SetValue(RE_Resolution, Resolution);
			
			// This can only become true in fullscreen, so a windowed request always calls
			// SetResolution, even at the current size.
			bool unchanged = false;
			if (fullscreen) {
				if (UnityEngine.Screen.currentResolution.width == resolution.width) {
					if (UnityEngine.Screen.currentResolution.height == resolution.height) {
						if (UnityEngine.Screen.fullScreen == fullscreen) {
							if (UnityEngine.Screen.currentResolution.refreshRate == resolution.refreshRate) {
								Diagnostics.Log("[VideoOptionsManager] ChangeDisplaySettings: skipped change because resolution remains the same.");
								unchanged = true;
							}
						}
					}
				}
			}
		
			if (!unchanged) {
				Diagnostics.Log("[VideoOptionsManager] ChangeDisplaySettings: switching to " + Resolution + " " + (fullscreen ? "fullscreen" : "windowed"));
				UnityEngine.Screen.SetResolution(resolution.width, resolution.height, fullscreen, resolution.refreshRate);
			
				// The event is raised a frame later from a coroutine, giving Unity a frame to
				// apply the switch first.
				if (!resolutionChanged) {
					resolutionChanged = true;
					StartCoroutine(OnResolutionChanged());
				}
			}
		} else {
			Diagnostics.LogWarning("[VideoOptionsManager] ChangeDisplaySettings: failed to set matching resolution.");
		}
	}
	
	/// <summary>
	/// Stored values override the live ones, with fullscreen defaulting to Unity's current state
	/// and the refresh rate and resolution string to the current mode's. The stored resolution is
	/// adopted only if it differs from the current mode and Unity lists it at the refresh rate
	/// already read; parse errors keep the current mode. ChangeDisplaySettings then applies it
	/// regardless of ApplyImmediate, followed by the quality level and a target frame rate that
	/// defaults to 100.
	/// </summary>
	protected override IEnumerator BindServices()
	{
		yield return StartCoroutine(BindService<IModificationService>( (service) => 
		{ 
			ModificationService = service;
		} ));
		
		_Services.AddService<IVideoOptionsService>(this);

		fullscreen = ModificationService.Registry.GetValue<bool>(RE_Fullscreen, Fullscreen);
		
		// Width and height come from the current screen; only the refresh rate comes from the
		// registry at this point.
		resolution = UnityEngine.Screen.currentResolution;
		resolution.refreshRate = ModificationService.Registry.GetValue<int>(RE_RefreshRate, resolution.refreshRate);
		
		vsyncCount = ModificationService.Registry.GetValue<int>(RE_VSyncCount, VSyncCount);
		
		displaySubtitles = ModificationService.Registry.GetValue<bool>(RE_DisplaySubtitles, displaySubtitles);
		
		try {
			string[] tokens = ModificationService.Registry.GetValue<string>(RE_Resolution, Resolution).Split(new char[] { 'x', '(', ')' });
			if (2 <= tokens.Length) {
				int width = int.Parse(tokens[0].Trim());
				int height = int.Parse(tokens[1].Trim());
				int refreshRate = resolution.refreshRate;
				if (3 <= tokens.Length) {
					refreshRate = int.Parse(tokens[2].Trim());
				}
				
				if ((width != UnityEngine.Screen.currentResolution.width) || (height != UnityEngine.Screen.currentResolution.height) || (refreshRate != UnityEngine.Screen.currentResolution.refreshRate)) {
					foreach (UnityEngine.Resolution m_resolution in UnityEngine.Screen.resolutions) {
						if (m_resolution.width == width && m_resolution.height == height && m_resolution.refreshRate == resolution.refreshRate) {
							resolution = m_resolution;
							break;
						}
					}
				}
			}
		} catch {}
		ChangeDisplaySettings();

		QualityLevel = ModificationService.Registry.GetValue<string>(RE_QualityLevel, QualityLevel);

		TargetFrameRate = ModificationService.Registry.GetValue<int>(RE_TargetFrameRate, 100);
		
		base.BindServices();
	}
	
	/// <summary>
	/// Waits one frame, raises ResolutionChanged with the resolution held at that time, then clears
	/// the flag so that the next switch schedules a new notification.
	/// </summary>
	private IEnumerator OnResolutionChanged()
	{
		yield return null;
		
		Diagnostics.Log("[VideoOptionsManager] OnResolutionChanged: screen resolution has been changed.");
	
		if (null != ResolutionChanged) {
			ResolutionChanged(this, resolution);
		}
		
		resolutionChanged = false;
	}
	
	private void NotifyQualityChanged()
	{
		if (null != QualityChanged) {
			QualityChanged(UnityEngine.QualitySettings.GetQualityLevel());
		}
	}
	
	bool IService.Ready { get { return base.Ready; } }
}
