// The host of the program, in place of the engine's player: it registers the placeholder scenes
// that the game loads by name, creates the object holding the Bootstrapper, and runs the player
// loop until the application quits. The command line reaches the game unchanged
// (+dlc, +mod, +connect, +connect_lobby). Run from the folder that holds Public/.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		// The game finds its data folder beside the data path's parent.
		UnityEngine.Application.dataPath = Path.Combine(Environment.CurrentDirectory, "Data");

		Program.RegisterGuiScene("Gui");
		Program.RegisterGuiScene("Gui_Xp1");

		new GameObject("Bootstrapper").AddComponent<Bootstrapper>();
		PlayerLoop.Run();
		return 0;
	}

	/// <summary>
	/// A GUI scene is one root object of the scene's name, holding the GUI manager over an empty
	/// root control.
	/// </summary>
	private static void RegisterGuiScene(string name)
	{
		UnityEngine.Application.RegisterLevel(name, delegate
		{
			GameObject scene = new GameObject(name);
			GameObject root = new GameObject("GuiRoot");
			root.transform.parent = scene.transform;
			AGEcontrol guiRoot = root.AddComponent<AGEcontrol>();
			scene.AddComponent<AGEmanager>().GuiRoot = guiRoot;
		});
	}
}
