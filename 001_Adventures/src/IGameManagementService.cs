using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Creates, loads, saves and releases the game. The game info outlives the game: it is renewed
/// when the game is released.
/// </summary>
public interface IGameManagementService : IService
{
	event EventHandler<CreateGameCompletedEventArgs> CreateGameCompleted;

	event ProgressChangedEventHandler ProgressChanged;

	string AutoSaveGameDirectory
	{
		get;
	}

	Game Game
	{
		get;
	}

	GameInfo GameInfo
	{
		get;
	}

	GameSettings GameSettings
	{
		get;
	}

	string SaveGameDirectory
	{
		get;
	}

	/// <summary>
	/// Generates the galaxy, from the game info's galaxy generation when it holds one, in the
	/// background; CreateGameCompleted is raised on the main loop.
	/// </summary>
	void CreateGame();

	void DeleteGame(string directory, string title);

	List<GameSaveDescriptor> ListGameSaveDescritors(string directory);

	IEnumerator LoadGameAsync(GameSaveDescriptor gameSaveDescriptor);

	/// <summary>
	/// Disposes the game and renews the game info, bound to the given save if any.
	/// </summary>
	void ReleaseGame(GameSaveDescriptor gameSaveDescriptor = null);

	IEnumerator SaveGameAsync(string fileName, GameSaveOptions options, GameSaveDescriptor gameSaveDescriptor = null);

	bool TryGetValue<T>(StaticString key, out T value);
}
