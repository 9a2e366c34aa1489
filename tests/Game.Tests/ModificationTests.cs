/*
 * Tests that options and the chosen modification survive a restart, that a selected modification's
 * files and strings take over from the public ones, how the restart command line is built, and how
 * the requester panel behaves when answers open new prompts. Several tests run the program in
 * process through GameHost. One of them also launches the example as a child process and reads its
 * log. The requester tests share a helper that builds a blank panel and a client, and a second
 * helper that destroys them again. InstallExample copies the example modification into the user
 * folder before it is selected or run.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Steamworks;
using Xunit;

[Collection("Game")]
public class ModificationTests
{
	/// <summary>
	/// The main menu status string as the example modification localizes it, in place of the public
	/// "In the main menu".
	/// </summary>
	private const string ModdedStatus = "In the main menu of the example modification";

	[Fact]
	public void OptionsChangedAndQuitAreThereAtTheNextStartWithTheChosenModification()
	{
		GameHost.Start();
		Assert.Equal("In the main menu", AGEcontrol.Localiser.LocalizeString("%RichPresenceInMainMenu"));
		// A key with no entry comes back unchanged.
		Assert.Equal("%NoSuchKey", AGEcontrol.Localiser.LocalizeString("%NoSuchKey"));

		// The player changes options as the options panel does, applies them and quits.
		IVideoOptionsService video = _Services.GetService<IVideoOptionsService>();
		GameOption fullscreen = ModificationTests.Option(video, "Fullscreen");
		fullscreen.Value = true;
		Assert.True(fullscreen.Commit());
		video.ChangeDisplaySettings();
		ModificationTests.Option(_Services.GetService<IGameOptionsService>(), "DisplayGalaxyScale").Value = true;
		Assert.IsType<AudioManager>(_Services.GetService<IMusicService>());
		ModificationTests.Option(_Services.GetService<IAudioOptionsService>(), "MusicVolume").Value = 0.5f;
		// Sends the quit message to the running application without stopping the host, so the
		// changed options are written out for the next start to read.
		global::Application.Instance.SendMessage("OnApplicationQuit");

		// The next start, with the example modification installed, and the expansion (not owned) asked for.
		ModificationTests.InstallExample();
		// The child reads the registry written by the quit above. The expansion is asked for on
		// the command line although it isn't installed.
		string log = ModificationTests.RunExample("+dlc", DLC.ExpansionPack.Name, "+mod", "Example", "+connect");
		Assert.Contains("installed DLC(s) = .", log);
		Assert.DoesNotContain("[Modification]", log);
		Assert.Contains("attempting to switch to 1920x1080 (60) fullscreen", log);
		Assert.Contains("(+connect command requires additional ip:port argument)", log);

		Registry registry = new Registry();
		registry.Import(global::Application.RegistryFilePath);
		Assert.Equal("Example", registry.GetValue(global::Application.RE_CurrentMod));
		// The expansion is not installed, so it is not recorded as the current DLC even though it
		// was requested.
		Assert.NotEqual(DLC.ExpansionPack.Name, registry.GetValue(global::Application.RE_CurrentDLC));
		Assert.True(registry.GetValue<bool>(GameOptionsManager.RE_DisplayGalaxyScale));
		Assert.Equal(0.5f, registry.GetValue<float>(AudioManager.RE_MusicVolume));
	}

	[Fact]
	public void TheChosenModificationOverridesThePublicData()
	{
		GameHost.Start();
		ModificationTests.InstallExample();
		Assert.Contains(Modification.Enumerate(true), modification => modification.ModDir == "Example");

		// A name that matches no installed modification leaves Current null.
		ModificationTests.Run(Modification.Select("Unknown"));
		Assert.Null(Modification.Current);

		ILocalizationDatatable localization = _Services.GetService<ILocalizationService>().LocalizationDatatable;
		ModificationTests.Run(Modification.Select("Example"));
		try
		{
			localization.ChangeLanguage("english");
			Assert.Equal(ModificationTests.ModdedStatus, AGEcontrol.Localiser.LocalizeString("%RichPresenceInMainMenu"));
			Assert.Equal("Dust", AGEcontrol.Localiser.LocalizeString("%DustTitle"));
			// Under a modification, a Public/ path is mapped into the modification's own folder.
			Assert.Equal(Modification.Current.Path + "Gui/GuiElements.xml", global::Application.Path.GetFullModifiedPath("Public/Gui/GuiElements.xml"));
		}
		finally
		{
			// Resetting and reloading the language in finally keeps later tests on the public data
			// even when an assertion fails.
			Modification.Current = null;
			localization.ChangeLanguage("english");
		}

		Assert.Equal("In the main menu", AGEcontrol.Localiser.LocalizeString("%RichPresenceInMainMenu"));
		Assert.Equal(global::Application.Path.FullPath + "Public/Gui/GuiElements.xml", global::Application.Path.GetFullModifiedPath("Public/Gui/GuiElements.xml"));
	}

	[Fact]
	public void TheRestartLeavesOutTheExecutableAndRejoinsTheLastLobby()
	{
		GameHost.Start();
		MethodInfo build = typeof(global::Application).GetMethod("BuildRestartCommandLineArgs", BindingFlags.Instance | BindingFlags.NonPublic);
		string[] arguments = Environment.GetCommandLineArgs();
		// The expected line starts with an empty first argument, which leaves the executable out
		// but keeps a leading space in the join.
		arguments[0] = string.Empty;
		INetworkManagementService network = _Services.GetService<INetworkManagementService>();
		// The expected string must end with this same id after +connect_lobby. The id is cleared
		// in finally so other tests don't rejoin it.
		network.SetLastLobbySteamID(new SteamID(4660UL));
		try
		{
			Assert.Equal(string.Join(" ", arguments) + " +connect_lobby 4660", build.Invoke(global::Application.Instance, null));
		}
		finally
		{
			network.SetLastLobbySteamID(null);
		}
	}

	[Fact]
	public void TheRequesterPanelKeepsTheRequestItsClientOpensOnAnAnswer()
	{
		RequesterClient client;
		RequesterPanel panel = ModificationTests.Requester(out client);
		try
		{
			// OK calls OnAskAgain, which opens a new request from inside the handler. The panel
			// must stay visible with that new message rather than close.
			panel.RequestOKCancel("%First", client.gameObject, "OnAskAgain");
			panel.OnButton1CB(panel.Button1.gameObject);
			Assert.True(panel.AGEcontrol.Visible);
			Assert.Equal("%Again", panel.Message.Text);

			// The fourth argument is the cancel handler, so Button2 here runs OnAskAgain.
			panel.RequestOKCancel("%First", client.gameObject, "OnConfirm", "OnAskAgain");
			panel.OnButton2CB(panel.Button2.gameObject);
			Assert.True(panel.AGEcontrol.Visible);
			Assert.Equal("%Again", panel.Message.Text);
		}
		finally
		{
			ModificationTests.Release(panel, client);
		}
	}

	[Fact]
	public void ATimedPromptAnsweredInTimeNeitherCancelsNorClosesTheNextPrompt()
	{
		RequesterClient client;
		RequesterPanel panel = ModificationTests.Requester(out client);
		try
		{
			// The options' apply asks for a confirmation within 2 seconds; the player confirms at once,
			// then another prompt opens.
			panel.RequestOKCancelTimeout("%ApplyGraphicSettingsTitle", client.gameObject, "OnConfirm", "OnCancel", 2f);
			panel.OnButton1CB(panel.Button1.gameObject);
			panel.RequestOK("%Other", client.gameObject, "OnConfirm");
			// Frames run with no stop condition, giving any timer left over from the first prompt
			// time to fire.
			UnityEngine.PlayerLoop.Run(null, 150);
			Assert.Equal(0, client.Cancels);
			Assert.True(panel.AGEcontrol.Visible);
			Assert.Equal("%Other", panel.Message.Text);
		}
		finally
		{
			ModificationTests.Release(panel, client);
		}
	}

	/// <summary>
	/// Receives the panel's answers by method name. Cancels counts the calls to OnCancel.
	/// </summary>
	private class RequesterClient : UnityEngine.MonoBehaviour
	{
		public RequesterPanel Panel;
		public int Cancels;

		public void OnConfirm()
		{
		}

		public void OnAskAgain()
		{
			this.Panel.RequestOK("%Again", null);
		}

		public void OnCancel()
		{
			this.Cancels++;
		}
	}

	/// <summary>
	/// The requester panel is scene content: a blank one, holding the controls its requests touch, and
	/// a client for its answers.
	/// </summary>
	private static RequesterPanel Requester(out RequesterClient client)
	{
		GameHost.Start();
		UnityEngine.GameObject root = new UnityEngine.GameObject("RequesterPanel");
		// The root stays inactive while components are added, so Unity defers their Awake until
		// the fields below are assigned.
		root.SetActive(false);
		root.AddComponent<AGEcontrol>().Visible = false;
		RequesterPanel panel = root.AddComponent<RequesterPanel>();
		panel.Message = ModificationTests.Control<AGEcontrol>(root, "Message");
		panel.Button1 = ModificationTests.Control<AGEcontrolButton>(root, "Button1");
		panel.Button2 = ModificationTests.Control<AGEcontrolButton>(root, "Button2");
		panel.Button1Image = ModificationTests.Control<AGEcontrol>(root, "Button1Image");
		panel.Button2Image = ModificationTests.Control<AGEcontrol>(root, "Button2Image");
		panel.ButtonsBackdrop = ModificationTests.Control<AGEcontrol>(root, "ButtonsBackdrop");
		root.SetActive(true);
		// Load replaces the shared Instance, so the previous one is put back and the blank panel
		// is reached only through this reference.
		RequesterPanel previous = RequesterPanel.Instance;
		panel.Load();
		RequesterPanel.Instance = previous;
		client = new UnityEngine.GameObject("RequesterClient").AddComponent<RequesterClient>();
		client.Panel = panel;
		return panel;
	}

	private static T Control<T>(UnityEngine.GameObject parent, string name) where T : AGEcontrol
	{
		UnityEngine.GameObject control = new UnityEngine.GameObject(name);
		control.transform.parent = parent.transform;
		return control.AddComponent<T>();
	}

	private static void Release(RequesterPanel panel, RequesterClient client)
	{
		panel.Hide(true);
		UnityEngine.Object.Destroy(panel.gameObject);
		UnityEngine.Object.Destroy(client.gameObject);
	}

	private static GameOption Option(IService service, string name)
	{
		// Single throws unless exactly one option of the service has that property name.
		return GameOption.GetOptions(service, true).Single(option => option.PropertyName == name);
	}

	private static void InstallExample()
	{
		string source = Path.Combine(GameHost.Root, "Public", "Modding", "Example");
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			// Copies each file into the user folder, keeping its path under the example folder and
			// overwriting earlier copies.
			string target = Path.Combine(global::Application.UserDirectory + "Modding/Example", Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target, true);
		}
	}

	private static void Run(IEnumerator routine)
	{
		bool finished = false;
		// Then sets the flag only after the routine has ended, and RunUntil steps frames until it
		// does.
		global::Application.Instance.StartCoroutine(ModificationTests.Then(routine, () => finished = true));
		GameHost.RunUntil(() => finished);
	}

	private static IEnumerator Then(IEnumerator routine, Action action)
	{
		// Yielding a nested coroutine suspends this one until that routine completes.
		yield return global::Application.Instance.StartCoroutine(routine);
		action();
	}

	/// <summary>
	/// Runs the example with the test's user folder until its start has read the command line's
	/// +connect, then closes it as a player closes the window (SIGTERM), and returns its log.
	/// </summary>
	private static string RunExample(params string[] arguments)
	{
		// The child inherits the HOME set by GameHost.Start, so it reads and writes the same user
		// folder and registry as the test. Both streams are redirected into one log.
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = GameHost.Root, RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		foreach (string argument in arguments)
			start.ArgumentList.Add(argument);

		StringBuilder log = new StringBuilder();
		using (Process process = Process.Start(start))
		{
			// The data handlers run on other threads, so the log is locked on every append and
			// read.
			DataReceivedEventHandler read = (sender, e) => { lock (log) log.AppendLine(e.Data); };
			process.OutputDataReceived += read;
			process.ErrorDataReceived += read;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			Stopwatch clock = Stopwatch.StartNew();
			// Polls the log for up to 60 seconds, stopping early at the +connect message or when
			// the child exits.
			while (!process.HasExited && clock.Elapsed < TimeSpan.FromSeconds(60))
			{
				lock (log)
				{
					if (log.ToString().Contains("(+connect command requires"))
						break;
				}
				System.Threading.Thread.Sleep(50);
			}

			// kill with no signal option sends SIGTERM. Only if the child hasn't exited after 30
			// seconds is it killed outright.
			Process.Start("kill", process.Id.ToString()).WaitForExit();
			if (!process.WaitForExit(30000))
				process.Kill();
			// Waiting with no timeout also waits for the redirected streams to finish, so the log
			// is complete before it is returned. The zero exit code shows the child shut down
			// cleanly on SIGTERM.
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}

		return log.ToString();
	}
}
