/// <summary>
/// A view exposes its active and focused state, whether it and the game are loaded, its camera
/// controller, culling mask and layer mask name, and it can start music fades.
/// </summary>
public interface IView
{
	bool Active
	{
		get;
	}

	ICameraController CameraController
	{
		get;
	}

	int CullingMask
	{
		get;
	}

	bool Focused
	{
		get;
	}

	bool IsLoaded
	{
		get;
	}

	bool IsGameLoaded
	{
		get;
	}

	StaticString LayerMaskName
	{
		get;
	}

	StaticString Name
	{
		get;
	}

	object[] Parameters
	{
		get;
	}

	bool Static
	{
		get;
	}

	void Activate(bool active, params object[] parameters);

	void Focus(bool focus);

	void StartMusicFade(AudioProperties.ParameterIds parameterId, float duration);
}
