// Stands in for the video plug-in's manager component: it holds the conversion shaders it is given
// and is ready at once.
using UnityEngine;

public class AVProWindowsMediaManager : MonoBehaviour
{
	public Shader _shaderBGRA32;
	public Shader _shaderHDYC;
	public Shader _shaderNV12;
	public Shader _shaderUYVY;
	public Shader _shaderYUY2;
	public Shader _shaderYUY2_709;
	public Shader _shaderYVYU;

	public bool IsInitialized
	{
		get { return true; }
	}

	public void Deinit()
	{
	}
}
