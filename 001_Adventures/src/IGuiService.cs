using UnityEngine;

/// <summary>
/// Screens are looked up by name, both for Show and for TryGetVallue.
/// </summary>
public interface IGuiService : IService
{
	_Screen Screen
	{
		get;
	}

	/// <summary>
	/// The name is kept as spelled; renaming it breaks every caller.
	/// </summary>
	bool TryGetVallue<T>(string name, out T screen) where T : _Screen;

	void Hide(bool instant = false);

	void Show(string name, params object[] parameters);

	/// <summary>
	/// Hides the screens and has every screen and panel forget the game.
	/// </summary>
	void UnloadScreens();
}
