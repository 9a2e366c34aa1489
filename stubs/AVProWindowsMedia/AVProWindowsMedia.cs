// Stands in for the video plug-in's movie player: it opens a movie file by name and plays nothing; an
// opened movie has no length, is finished at once, and shows a blank frame.
using System;
using System.IO;
using UnityEngine;

public class AVProWindowsMedia : IDisposable
{
	private Texture outputTexture;

	public float DurationSeconds
	{
		get { return 0f; }
	}

	public bool IsFinishedPlaying
	{
		get { return this.outputTexture != null; }
	}

	public Texture OutputTexture
	{
		get { return this.outputTexture; }
	}

	public bool StartVideo(string fileName, bool loop, bool allowNativeFormat, bool useBT709)
	{
		this.Dispose();
		if (!File.Exists(fileName))
		{
			return false;
		}

		this.outputTexture = new Texture2D(1, 1);
		return true;
	}

	public void Play()
	{
	}

	public void Update(bool force)
	{
	}

	public void Dispose()
	{
		this.outputTexture = null;
	}
}
