// The host of the program, in place of the engine's player: it registers the placeholder scenes
// that the game loads by name, creates the object holding the Bootstrapper, and runs the player
// loop until the application quits or is closed (Ctrl+C, SIGTERM). The command line reaches the game
// unchanged (+dlc, +mod, +connect, +connect_lobby). Run from the folder that holds Public/.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		Program.Setup(Environment.CurrentDirectory);
		new GameObject("Bootstrapper").AddComponent<Bootstrapper>();
		// Ctrl+C or a request to terminate closes the program as closing its window would: it quits.
		bool closed = false;
		Action<PosixSignalContext> close = delegate(PosixSignalContext context) { context.Cancel = true; closed = true; };
		using (PosixSignalRegistration.Create(PosixSignal.SIGINT, close))
		using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, close))
		{
			// A frame lasts at least its game time on the clock, as the engine's time follows the clock.
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			PlayerLoop.Run(delegate
			{
				System.Threading.Thread.Sleep(Math.Max(0, (int)(Time.time * 1000 - clock.ElapsedMilliseconds)));
				return closed;
			});
			UnityEngine.Application.Quit();
		}
		return 0;
	}

	/// <summary>
	/// What the host does before the start: the user's documents folder exists, the game finds its data
	/// folder (Public/) beside the data path's parent, here the given root, and the placeholder scenes are
	/// registered.
	/// </summary>
	public static void Setup(string root)
	{
		Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create));
		UnityEngine.Application.dataPath = Path.Combine(root, "Data");
		Program.RegisterGuiScene("Gui");
		Program.RegisterGuiScene("Gui_Xp1");
	}

	/// <summary>
	/// A GUI scene is one root object of the scene's name, holding the GUI manager over an empty
	/// root control, and beside it what the manager looks up: a blank skin, an empty audio skin and
	/// a tooltip controller over an empty panels root, an empty atlas and the camera whose blur the
	/// panels switch. Under the root stand blank instances of the panels that the game's own flow
	/// calls (the end of the game, each turn's start and finish, and the cutscene panel that the
	/// tutorial panel waits for), holding only the controls those calls touch. It is built inactive so
	/// that the fields are set before the manager wakes.
	/// </summary>
	private static void RegisterGuiScene(string name)
	{
		UnityEngine.Application.RegisterLevel(name, delegate
		{
			GameObject scene = new GameObject(name);
			scene.SetActive(false);
			AGEcontrol guiRoot = Program.AddControl(scene, "GuiRoot");
			scene.AddComponent<AGEmanagerOnGUI>();
			scene.AddComponent<AGEtooltipController>().TooltipPanelsRoot = Program.AddControl(scene, "TooltipPanels");
			AGEmanager manager = scene.AddComponent<AGEmanager>();
			manager.GuiRoot = guiRoot;
			manager.BaseSkin = ScriptableObject.CreateInstance<GUISkin>();
			manager.AudioSkin = scene.AddComponent<AGEAudioSkin>();
			scene.AddComponent<AGEatlas>().AtlasMaterial = new Material((Shader)null);
			_ModalPanel.BackgroundGUICamera = scene.AddComponent<AGErenderCamera>();
			ContinuePanel continuePanel = Program.AddPanel<ContinuePanel>(guiRoot, "ContinuePanel");
			continuePanel.ContinueImage = Program.AddControl(continuePanel.gameObject, "ContinueImage");
			continuePanel.ContinueTitle = Program.AddControl(continuePanel.gameObject, "ContinueTitle");
			continuePanel.ContinueMessage = Program.AddControl(continuePanel.gameObject, "ContinueMessage");
			continuePanel.ContinueButton = new GameObject("ContinueButton").AddComponent<AGEcontrolButton>();
			continuePanel.ContinueButton.transform.parent = continuePanel.transform;
			Program.AddPanel<EndTurnOverlay>(guiRoot, "EndTurnOverlay");
			TutorialPanel tutorialPanel = Program.AddPanel<TutorialPanel>(guiRoot, "TutorialPanel");
			tutorialPanel.TutorialItemsArea = Program.AddControl(tutorialPanel.gameObject, "TutorialItemsArea");
			Program.AddPanel<CutscenePanel>(guiRoot, "CutscenePanel");
			scene.SetActive(true);
		});
	}

	/// <summary>
	/// A panel is a hidden control under the root, as the scene saves its panels.
	/// </summary>
	private static T AddPanel<T>(AGEcontrol guiRoot, string name) where T : _ModalPanel
	{
		AGEcontrol panel = Program.AddControl(guiRoot.gameObject, name);
		panel.Visible = false;
		return panel.gameObject.AddComponent<T>();
	}

	private static AGEcontrol AddControl(GameObject parent, string name)
	{
		GameObject control = new GameObject(name);
		control.transform.parent = parent.transform;
		return control.AddComponent<AGEcontrol>();
	}
}
