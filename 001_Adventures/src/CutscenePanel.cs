/*
 * Plays a cutscene in a modal panel. Show starts ShowAsync as a coroutine, which finds the movie
 * among Movies, plays it through the AVPro player or a Unity MovieTexture, starts the sound event,
 * fades music and ambiance out and loads XML subtitles. Each frame, Update measures time from
 * startTime, advances the subtitles and hides the panel at the movie's end or on Escape, Left Alt
 * or Tab, while OnGUI draws the current texture into the VideoFrame area. Hide releases the player
 * and the texture and, if a sound event was started, fades the saved volumes back in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using UnityEngine;

/// <summary>
/// Panel used to play cutscene videos with their sound and subtitles.
/// </summary>
public class CutscenePanel : _ModalPanel
{
    /// <summary>
    /// One candidate cutscene: either an AVPro file path matched by substring, or a MovieTexture
    /// matched by exact name.
    /// </summary>
    [Serializable]
    public class MovieInfo
    {
        public MovieTexture MovieTexture;

        public string Path;
    }

    #region Fields

    /// <summary>
    /// The _STATIC_ instance of the panel.
    /// </summary>
    public static CutscenePanel Instance;

    public AGEcontrol SubtitleBackdrop;

    public AGEcontrol CutsceneSubtitle;

    public AGEcontrol VideoFrame;

    // Override the material used to render the video (to enable chroma key)
    public Material MovieMaterial;

    // Should the native format of the movie be always allowed for playback (no conversion on CPU)? Only applies to Vista, WIN7, OSX
    public bool AVProAllowNativeFormat;

    // Should the shader apply a colour conversion for movies encoded in rec709?
    public bool AVProUseBT709;

    // What movie to play on the galaxy screen (global)
    public List<MovieInfo> Movies;

    private MovieTexture movieTexture;

    private AVProWindowsMedia moviePlayer;

    private AVProWindowsMediaManager movieManager;

    private Rect frame;

    /// <summary>
    /// Time.time when playback starts. Subtitle windows and the end of the movie are measured from
    /// it.
    /// </summary>
    private float startTime = -1f;

    /// <summary>
    /// Length in seconds of the volume fade.
    /// </summary>
    private float fadeDuration = 0.5f;

    private VideoSubtitlesDeserializer subtitlesData;

    private VideoSubtitlesDeserializer.SubtitleData currentSubtitleData;

    /// <summary>
    /// Index of the next subtitle to load. UnloadGame resets it to 0.
    /// </summary>
    private int currentIndex;

    private _AudioSource audioSource;

    private FMOD.Event soundEvent;

    /// <summary>
    /// Display window of the current subtitle, already shifted by 0.4 s.
    /// </summary>
    private Range currentStartEndTime;

    /// <summary>
    /// Volumes saved when playback starts and restored by FadeSoundVolume(true).
    /// </summary>
    private float oldMusicVolume;

    private float oldAmbianceVolume;

    private float oldGuiSfxVolume;

    private float counter;

    /// <summary>
    /// True while the current subtitle is shown, so its fade-in and its fade-out each start only
    /// once.
    /// </summary>
    private bool played;

    private float subCounter;

    // Get the (potentially stereo) video texture
    private Texture Texture
    {
        // The AVPro output takes precedence over a MovieTexture. The value is null when neither is
        // loaded, and Update and OnGUI use that to tell whether a movie is playing.
        get
        {
            if (this.moviePlayer != null)
            {
                return this.moviePlayer.OutputTexture;
            }
            return this.movieTexture;
        }
    }

    // Get the movie duration
    private float Duration
    {
        // Zero when no movie is loaded.
        get
        {
            if (this.moviePlayer != null)
            {
                return this.moviePlayer.DurationSeconds;
            }
            else if (null != this.movieTexture)
            {
                return (float)this.movieTexture.duration;
            }
            return 0f;
        }
    }
    #endregion

    #region Scriptable object implementation

    public override void Load()
    {
        base.Load();
        CutscenePanel.Instance = this;
    }

    public override void LoadGame()
    {
        base.LoadGame();
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        this.currentIndex = 0;
    }

    /// <summary>
    /// parameters holds the video path, the subtitle file path and the sound event name, in that
    /// order. A missing movie list, an empty path or an unmatched movie hides the panel and ends
    /// the coroutine.
    /// </summary>
    public IEnumerator ShowAsync(params object[] parameters)
    {
        base.Show();

        if (this.Movies == null)
        {
            this.Hide(false);
            yield break;
        }

        Diagnostics.Assert(parameters != null);
        Diagnostics.Assert(parameters.Length == 3);

        if (base.gameObject.GetComponent<_AudioSource>() == null)
        {
            this.audioSource = base.gameObject.AddComponent<_AudioSource>();
        }

        // Find the desired movie
        string videoPath = (parameters[0] as string);
        if (string.IsNullOrEmpty(videoPath))
        {
            this.Hide(false);
            yield break;
        }

        bool found = false;
        // The first MovieInfo that loads wins, so with several matching candidates the order of
        // Movies decides.
        for (int i = 0; i < this.Movies.Count; ++i)
        {
            if (this.LoadMovie(this.Movies[i], videoPath))
            {
                found = true;
                break;
            }
        }

        if (!found)
        {
            this.Hide(false);
            yield break;
        }

        // Timing starts only after a movie has loaded.
        this.startTime = Time.time;

        IMusicService musicService = _Services.GetService<IMusicService>();
        this.oldMusicVolume = musicService.MusicVolume;
        ISoundService soundService = _Services.GetService<ISoundService>();
        this.oldAmbianceVolume = soundService.AmbianceVolume;
        this.oldGuiSfxVolume = soundService.GuiSFXVolume;
        // GUI effects are muted at once, while music and ambiance fade out through the coroutine.
        soundService.GuiSFXVolume = 0f;
        this.StartCoroutine(this.FadeSoundVolume(false));

        var eventName = (parameters[2] as string);
        this.soundEvent = this.audioSource.Play(eventName, _AudioSource.PlayingMode.Normal);

        var videoOptionsService = _Services.GetService<IVideoOptionsService>();
        Diagnostics.Assert(null != videoOptionsService);
        // With subtitles turned off, the backdrop is hidden and no subtitle file is read.
        if (!videoOptionsService.DisplaySubtitles)
        {
            SubtitleBackdrop.Visible = false;
            yield break;
        }

        var subtitlePath = (parameters[1] as string);
        XmlSerializer serializer = new XmlSerializer(typeof(VideoSubtitlesDeserializer));

        try
        {
            var stream = new StreamReader(subtitlePath);
            if (stream != null)
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // A null resolver stops the XML reader from loading external resources that the
                // file refers to.
                settings.XmlResolver = null;
                this.subtitlesData = (VideoSubtitlesDeserializer)serializer.Deserialize(XmlReader.Create(stream, settings));
                stream.Close();
            }

            // Set alpha at 0 in case the whole thing isn't supposed to be showing
            this.CutsceneSubtitle.SetPrivateAlpha(0f);

            // Initialize on the first subtitles
            this.currentIndex = 0;
            this.currentSubtitleData = this.InitializeNextSubtitles();
        }
        catch
        {
            // ignore exception (no subtitle for this video)
        }
    }

    public override void Show(params object[] parameters)
    {
        this.StartCoroutine(this.ShowAsync(parameters));
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
        if (null != this.moviePlayer)
        {
            this.moviePlayer.Dispose();
            this.moviePlayer = null;
        }

        if (null != this.movieTexture)
        {
            this.movieTexture.Stop();
            this.movieTexture = null;
        }

        // Volumes fade back only when a sound event was started, which happens only after a movie
        // was found.
        if (null != this.soundEvent  && null != this.audioSource)
        {
            this.audioSource.Stop(this.soundEvent);
            this.StartCoroutine(this.FadeSoundVolume(true));
        }
    }

    public void OnDisableCB(GameObject obj)
    {
        this.Hide(false);
    }

    protected void OnApplicationQuit()
    {
        if (null != this.moviePlayer)
        {
            this.moviePlayer.Dispose();
            this.moviePlayer = null;
        }

        if (null != this.movieManager)
        {
            this.movieManager.Deinit();
            this.movieManager = null;
        }
    }
    protected override void Update()
    {
        base.Update();

        // Left Alt or Tab ends the cutscene on the frame the key is pressed. Escape, checked
        // below, ends it while held.
        if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.Tab))
        {
            this.Hide(false);
        }

        float time = Time.time - this.startTime;

        if (this.moviePlayer != null)
        {
            this.moviePlayer.Update(false);
        }

        // A null texture means no movie is loaded, so subtitles and the end test run only during
        // playback. Once Hide releases the movie, this block stops running.
        if (null != this.Texture)
        {
            this.UpdateSubtitles(time);

            if (time >= this.Duration || Input.GetKey(KeyCode.Escape))
            {
                this.Hide(false);
            }
        }
    }

    protected override void DoHide()
    {
        base.DoHide();
    }

    // Draw the movie
    protected virtual void OnGUI()
    {
        Rect logicalFrame;

        // Draw the video frame
        if (null != this.Texture && Event.current.type.Equals(EventType.Repaint))
        {
            // The frame is recomputed on every repaint so the video follows the control's current
            // position. ScaleToFit keeps the movie's aspect ratio inside that frame.
            this.VideoFrame.ComputeGlobalPosition(out logicalFrame);
            this.frame = logicalFrame;
            GUI.DrawTexture(
                this.frame,
                this.Texture,
                ScaleMode.ScaleToFit,
                false);
        }
    }
    #endregion

    #region Helper methods
    private bool LoadMovie(MovieInfo nfo, string videoPath)
    {
        if (nfo == null)
        {
            return false;
        }

        // AVPro video path
        // Start video loading (this will display a spinner for WebPlayer/StandAlonePlayer and block until it gets going)
        if (!string.IsNullOrEmpty(nfo.Path) && nfo.Path != null && nfo.Path.Contains(videoPath))
        {
            // An AVPro match is a substring test on the configured path. The player object is
            // reused across calls.
            if (this.moviePlayer == null)
            {
                this.moviePlayer = new AVProWindowsMedia();
            }

            if (this.moviePlayer.StartVideo(nfo.Path, false, this.AVProAllowNativeFormat, this.AVProUseBT709))
            {
                Diagnostics.Log("[CutScenePanel] Show: starting video playback.", "(movie = " + nfo.Path + ")");
                this.moviePlayer.Play();
                return true;
            }
        }

        // Unity video texture video path
        if (nfo.MovieTexture != null && nfo.MovieTexture.name == videoPath)
        {
            // The MovieTexture fallback needs an exact name match. It is reached when the path
            // does not match or AVPro fails to start.
            this.movieTexture = nfo.MovieTexture;
            this.movieTexture.Play();
            return true;
        }

        return false;
    }

    // Check if we need to update subtitles
    private void UpdateSubtitles(float currentTime)
    {
        // A subtitle fades in once the time enters [Min, Max) and fades out once the time reaches
        // Max. For example, data from 2.0 to 5.0 s gives a window of 2.4 to 5.4 s after startTime.
        // After the last subtitle, currentSubtitleData is null and nothing happens.
        if (this.currentSubtitleData != null)
        {
            // Check whether to display this subtitle
            if (currentTime >= this.currentStartEndTime.Min && currentTime < this.currentStartEndTime.Max && !this.played)
            {
                this.played = true;
                this.CutsceneSubtitle.Visible = true;
                this.StartCoroutine(this.FadeSubtitles(false));
            }

            // Check whether to hide this subtitle
            if (currentTime >= this.currentStartEndTime.Max && this.played)
            {
                this.played = false;
                this.StartCoroutine(this.FadeSubtitles(true));
            }
        }
    }

    private IEnumerator FadeSubtitles(bool fade)
    {
        // Fade subtitles
        this.subCounter = 0f;

        // With fade true the alpha goes from 1 to 0, with false from 0 to 1. At 0.075 s into the
        // 0.15 s fade, the alpha is halfway.
        float from = fade ? 1f : 0f;
        float to = fade ? 0f : 1f;

        while (this.subCounter < 0.15f)
        {
            this.subCounter += Time.deltaTime;

            // The lerp scales elapsed seconds over the 0.15 s fade, so alpha reaches its target
            // value on the last step.
            float alpha = Mathf.Lerp(from, to, this.subCounter / 0.15f);
            this.CutsceneSubtitle.SetPrivateAlpha(alpha);

            yield return null;
        }

        // Initialize on the next subtitle
        if (fade)
        {
            // Only a fade-out advances to the next subtitle, so the next one loads after the
            // current one has vanished.
            this.currentSubtitleData = this.InitializeNextSubtitles();
        }

        yield return null;
    }

    // Get to the next subtitle 
    private VideoSubtitlesDeserializer.SubtitleData InitializeNextSubtitles()
    {
        // currentIndex is post-incremented, so each entry is loaded once. The 0.4 s shift is added
        // to both the start and the end.
        if (this.subtitlesData != null && this.currentIndex < this.subtitlesData.Subtitles.Length)
        {
            var data = this.subtitlesData.Subtitles[this.currentIndex++];
            this.currentStartEndTime = new Range(data.StartTime + 0.4f, data.EndTime + 0.4f);
            this.CutsceneSubtitle.Text = data.Text;
            // Each new subtitle starts hidden and transparent with played cleared, so
            // UpdateSubtitles fades it in when its window opens.
            this.CutsceneSubtitle.SetPrivateAlpha(0f);
            this.CutsceneSubtitle.Visible = false;
            this.played = false;

            return data;
        }

        return null;
    }

    private IEnumerator FadeSoundVolume(bool enable)
    {
        this.counter = 0f;

        // With enable true the volumes fade from silence to the saved values; with false they fade
        // from the saved values to silence.
        float newMusicVolume = enable ? this.oldMusicVolume : 0f;
        float newAmbianceVolume = enable ? this.oldAmbianceVolume : 0f;
        float newGuiSfxVolume = enable ? this.oldGuiSfxVolume : 0f;

        float oldMusicVolume = enable ? 0f : this.oldMusicVolume;
        float oldAmbianceVolume = enable ? 0f : this.oldAmbianceVolume;
        float oldGuiSfxVolume = enable ? 0f : this.oldGuiSfxVolume;

        IMusicService musicService = _Services.GetService<IMusicService>();
        ISoundService soundService = _Services.GetService<ISoundService>();

        while (this.counter < this.fadeDuration)
        {
            this.counter += Time.deltaTime;

            musicService.MusicVolume = Mathf.Lerp(oldMusicVolume, newMusicVolume, this.counter);
            soundService.AmbianceVolume = Mathf.Lerp(oldAmbianceVolume, newAmbianceVolume, this.counter);
            soundService.GuiSFXVolume = Mathf.Lerp(oldGuiSfxVolume, newGuiSfxVolume, this.counter);

            yield return null;
        }

        // Just to be sure of the volume
        musicService.MusicVolume = newMusicVolume;
        soundService.AmbianceVolume = newAmbianceVolume;

        // GUI effects are set back only when enabling, since ShowAsync already muted them at the
        // start of playback.
        if (enable)
        {
            soundService.GuiSFXVolume = this.oldGuiSfxVolume;
        }

        yield return null;
    }
    #endregion
}
