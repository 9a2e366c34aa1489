/*
 * Plays a queue of intro videos as a full-screen background. Each video plays through an
 * AVProWindowsMedia player when a file path is given, or through a Unity MovieTexture otherwise.
 * Start first finds or creates the shared AVProWindowsMediaManager and waits for it to initialize,
 * then either skips everything on a -nologo or -novideo argument or begins the queue with
 * PlayNext. Update moves to the next entry when the current one finishes or the player presses
 * Escape or clicks, and once the queue is empty the PlaybackComplete event is raised.
 * OnRenderObject pumps the AVPro player, and OnGUI draws its output texture fitted to the screen.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class BackgroundVideo : MonoBehaviour
{
	/// <summary>
	/// Chooses which screen axis the video is stretched to fill in OnGUI; the other axis keeps the
	/// texture's aspect ratio and is centred.
	/// </summary>
	public enum Anchoring
	{
		Vertical,
		Horizontal
	}
	
	/// <summary>
	/// Raised from OnPlaybackComplete; every call path here passes true for skipped, including a
	/// queue that simply ran out.
	/// </summary>
	public event PlaybackCompleteEventHandler PlaybackComplete;
	
	public delegate void PlaybackCompleteEventHandler(bool skipped);
		
	[System.Serializable]
	public class MovieInfo
	{
		public MovieTexture MovieTexture;
		public string Path;
	}
	
	/// <summary>
	/// Consumed from the front by PlayNext, so the list shrinks as videos play and is empty once
	/// the queue is done.
	/// </summary>
	public List<MovieInfo> Movies;
	public Material MovieMaterial;
	public Anchoring Anchor;
	
	public bool AVProAllowNativeFormat;
	public bool AVProUseBT709;
	
	private MovieTexture movieTexture;
	private Rect frame;
	private AVProWindowsMedia moviePlayer;
	private AVProWindowsMediaManager movieManager;
	
	protected bool DisableOnCompletion { get; set; }
	
	/// <summary>
	/// Prefers the AVPro player when one is loaded, falls back to the MovieTexture, and reports 0
	/// when neither is loaded.
	/// </summary>
	protected float Duration
	{
		get 
		{
			if (null != moviePlayer) {
				return moviePlayer.DurationSeconds;	
			} else if (null != movieTexture) {
				return movieTexture.duration;
			} else {
				return 0.0f;
			}
		}
	}
	
	protected Texture Texture 
	{
		get {
			if (null != moviePlayer) {
				return moviePlayer.OutputTexture;
			} else {
				return movieTexture;
			}
		}
	}
	
	/// <summary>
	/// Time.time at which the current movie began, stamped by PlayNext; -1 until a movie has
	/// started.
	/// </summary>
	protected float startTime = -1.0f;
	
	/// <summary>
	/// Unloads whatever is playing, then pops entries off the front of Movies until one loads;
	/// entries that fail to load are dropped for good. Returns false when the list is null or
	/// exhausted, which callers treat as the end of playback.
	/// </summary>
	public bool PlayNext()
	{
		UnloadMovie();
		while (null != Movies && 0 < Movies.Count) {
			MovieInfo movieInfo = Movies[0];
			Movies.RemoveAt(0);
			if (!LoadMovie(movieInfo)) {
				continue;
			} else {
				startTime = Time.time;
				return true;
			}
		}
	
		return false;
	}
	
	protected virtual void Awake()
	{
		DisableOnCompletion = true;
	}
	
	/// <summary>
	/// A non-empty Path takes priority: the AVPro player is created on demand and started, and if
	/// StartVideo fails the player is disposed and the entry's MovieTexture, if any, is tried
	/// instead. A MovieTexture is played without looping so that its isPlaying flag turns false at
	/// the end, which Update uses as the finish signal. Returns false only when neither source
	/// could be started.
	/// </summary>
	protected bool LoadMovie(MovieInfo nfo)
	{
		if (null == nfo) {
			return false;
		}
		
		if (!string.IsNullOrEmpty(nfo.Path)) {
			if (null == moviePlayer) {
				moviePlayer = new AVProWindowsMedia();
			}
			
			if (moviePlayer.StartVideo(nfo.Path, false, AVProAllowNativeFormat, AVProUseBT709)) {
				Debug.Log("[BackgroundVideo] LoadMovie: starting video playback. (movie = " + nfo.Path + ")");
				moviePlayer.Play();
				return true;
			} else {
				UnloadMovie();
			}
		}

		if (null != nfo.MovieTexture) {
			movieTexture = nfo.MovieTexture;
			Debug.Log("[BackgroundVideo] LoadMovie: starting video playback. (movie = " + movieTexture.name + ")");
			movieTexture.loop = false;
			movieTexture.Play();
			
			if (null != movieTexture.audioClip) {
				// Reuses an existing AudioSource or adds one to the game object for the movie's
				// soundtrack.
				AudioSource audioSource = GetComponent<AudioSource>();
				if (null == audioSource) {
					audioSource = gameObject.AddComponent<AudioSource>();
				}
				
				Debug.Log("[BackgroundVideo] LoadMovie: starting audio playback.");
				audio.clip = movieTexture.audioClip;
				audio.Play();
			}
			
			return true;	
		}
		
		return false;
	}
	/// <summary>
	/// Releases the AVPro player and deinitializes the manager on exit; both references are nulled,
	/// so a second call does nothing.
	/// </summary>
	protected void OnApplicationQuit()
	{
		if (null != moviePlayer) {
			moviePlayer.Dispose();
			moviePlayer = null;
		}
		
		if (null != movieManager) {
			movieManager.Deinit();
			movieManager = null;
		}
	}

	protected virtual void OnDisable()
	{
		Destroy(gameObject);
	}
	
	/// <summary>
	/// Only AVPro output is drawn here; a MovieTexture is not drawn by this method.
	/// </summary>
	protected virtual void OnGUI()
	{
		if (null == moviePlayer) {
			return;
		}
		
		if (moviePlayer.OutputTexture != null) {
			GUI.depth = 0;
			GUI.color = Color.white;
			
			float scale = 1.0f;
			// Example for Horizontal on a 1920x1080 screen: a 1280x720 video gives height
			// 720*1920/1280 = 1080 and top 0, while a 1280x544 video gives height 816 and top 132,
			// centred with bars above and below.
			if (Anchor == Anchoring.Horizontal) {
				float height = scale * Texture.height * Screen.width / Texture.width;
				float top = (Screen.height - height) * 0.5f;
				frame = new Rect(0, top, Screen.width, height);
			} else {
				float width = scale * Texture.width * Screen.height / Texture.height;
				float left = (Screen.width - width) * 0.5f;
				frame = new Rect(left, 0, width, Screen.height);
			}
			
			GUI.DrawTexture(frame, moviePlayer.OutputTexture, ScaleMode.StretchToFill, false);
		}
	}
	
	/// <summary>
	/// Disables the component before notifying listeners and unloads the movie only after they
	/// return.
	/// </summary>
	protected virtual void OnPlaybackComplete(bool skipped)
	{
		enabled = false;
		
		if (null != PlaybackComplete) {
			PlaybackComplete(skipped);
		}
		
		UnloadMovie();
	}
	
	/// <summary>
	/// Feeds the AVPro player once per rendered camera so that its output texture is refreshed.
	/// </summary>
	protected virtual void OnRenderObject()
	{
		if (null != moviePlayer) {
			moviePlayer.Update(false);
		}
	}
	
	/// <summary>
	/// Runs as a coroutine. When no AVProWindowsMediaManager exists in the scene, one is created on
	/// a new object, given its conversion shaders from Resources, and polled each frame until
	/// initialized, before any video is started.
	/// </summary>
	protected virtual IEnumerator Start()
	{
		if (movieManager == null) 
		{
			movieManager = (AVProWindowsMediaManager)GameObject.FindObjectOfType(typeof(AVProWindowsMediaManager));
			if (movieManager == null) 
			{
				GameObject go = new GameObject("[AVProWindowsMedia]");
				movieManager = go.AddComponent<AVProWindowsMediaManager>();
				movieManager._shaderBGRA32 = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_RAW_BGRA2RGBA", typeof(Shader)) as Shader;
				movieManager._shaderHDYC = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_HDYC2RGBA", typeof(Shader)) as Shader;
				movieManager._shaderNV12 = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_NV12_709", typeof(Shader)) as Shader;
				movieManager._shaderUYVY = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_UYVY2RGBA", typeof(Shader)) as Shader;
				movieManager._shaderYUY2 = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_YUY22RGBA", typeof(Shader)) as Shader;
				movieManager._shaderYUY2_709 = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_YUY27092RGBA", typeof(Shader)) as Shader;
				movieManager._shaderYVYU = Resources.Load("Shaders/AVProWindowsMedia/AVProWindowsMedia_YUV_YVYU2RGBA", typeof(Shader)) as Shader;
			
				while (!movieManager.IsInitialized) {
					yield return null;			
				}
			}
		}
		
		bool noVideo = false;
		
		// Any argument equal to -nologo or -novideo skips every video and completes playback at
		// once.
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		foreach (string commandLineArg in commandLineArgs) {
			noVideo |= commandLineArg.Equals("-nologo");
			noVideo |= commandLineArg.Equals("-novideo");		
		}
		
		if (noVideo) {
			Debug.Log("[BackgroundVideo] Start: either the '-nologo' or '-novideo' command line argument was found, skipping logo videos...");
			OnPlaybackComplete(true);
		} else if (!PlayNext()) {
			OnPlaybackComplete(true);
		}
		
		yield return null;
	}
	
	/// <summary>
	/// Stops the audio and whichever video source is active, and clears both references so that
	/// Update sees nothing playing.
	/// </summary>
	protected void UnloadMovie()
	{
		if (null != audio) {
			audio.Stop();
		}
		
		if (null != movieTexture) {
			movieTexture.Stop();
			movieTexture = null;
		}
		
		if (null != moviePlayer) {
			moviePlayer.Dispose();
			moviePlayer = null;
		}
	}
	
	/// <summary>
	/// Does nothing while no movie is loaded, which is the state after playback completes. For
	/// AVPro the player's finished flag is used, and for a MovieTexture a stopped texture counts as
	/// finished. A key press or click simply moves on to the next queued movie.
	/// </summary>
	protected virtual void Update()
	{
		if (null != moviePlayer || null != movieTexture) {
			bool finished = (null != moviePlayer) ? moviePlayer.IsFinishedPlaying : !movieTexture.isPlaying;
			if (finished || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0)) {
				if (!PlayNext()) {
					OnPlaybackComplete(true);
				}
			}
		}
	}
}
