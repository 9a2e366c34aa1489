/// <summary>
/// Holds audio settings as private static fields exposed through getters only, so their values stay
/// at their initializers. The audio manager reads the activation flag to decide whether to start
/// the audio device. It reads the profiling flag to decide whether to update and shut down the
/// profiling network system. The class is abstract with a protected constructor, so its members are
/// used statically.
/// </summary>
public abstract class AudioPreferences
{
	private static bool activateAudioManager = true;

	private static bool musicMute = false;

	private static float musicVolume = 1.0f;

	private static bool activateFModProfilingSystem = false;

	private static string inputFolder = "Public/Audio/";

	private static string audioPropertiesFilePath = "Assets/Scripts/Cyrotor.Unity.Audio/AudioProperties.cs";

	private static float fightersSpeedDampingFactor = 0.5f;

	private static float fightersSpeedWanted = 0.0f;

	private static float fightersSpeedReal = 0.0f;

	private static float fightersSpeedDampingVelocity = 0.0f;

	protected AudioPreferences()
	{
	}

	public static bool ActivateAudioManager { get { return activateAudioManager; } }

	public static bool MusicMute { get { return musicMute; } }

	public static float MusicVolume { get { return musicVolume; } }

	public static bool ActivateFModProfilingSystem { get { return activateFModProfilingSystem; } }

	public static string InputFolder { get { return inputFolder; } }

	public static string AudioPropertiesFilePath { get { return audioPropertiesFilePath; } }

	public static float FightersSpeedDampingFactor { get { return fightersSpeedDampingFactor; } }

	public static float FightersSpeedWanted { get { return fightersSpeedWanted; } }

	public static float FightersSpeedReal { get { return fightersSpeedReal; } }

	public static void UpdateFightersSpeedReal()
	{
	}
}
