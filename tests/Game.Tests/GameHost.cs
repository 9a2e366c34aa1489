using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

/// <summary>
/// Starts the program as the example does (the host's setup, a Bootstrapper, the player loop), with the
/// user's folder pointed at a temporary one, and runs frames until a condition holds.
/// </summary>
public static class GameHost
{
	private static bool started;

	/// <summary>
	/// The repository's root, which holds Public/.
	/// </summary>
	public static string Root
	{
		get { return GameHost.SourceRoot(); }
	}

	private static string SourceRoot([CallerFilePath] string path = "")
	{
		return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));
	}

	public static void Start()
	{
		if (GameHost.started)
		{
			return;
		}

		GameHost.started = true;
		string home = Path.Combine(Path.GetTempPath(), "adventures-tests-" + Environment.ProcessId);
		Directory.CreateDirectory(home);
		Environment.SetEnvironmentVariable("HOME", home);
		Program.Setup(GameHost.Root);
		new GameObject("Bootstrapper").AddComponent<Bootstrapper>();
		GameHost.RunUntil(() => global::Application.Instance != null && global::Application.Instance.FSM.CurrentState != null && global::Application.Instance.FSM.CurrentState.Name == ApplicationState_OutGame.Name);
	}

	public static void RunUntil(Func<bool> condition, int maxFrames = 2000)
	{
		PlayerLoop.Run(condition, maxFrames);
		Assert.True(condition(), "the condition was not met in " + maxFrames + " frames");
	}
}
