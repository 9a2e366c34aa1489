/// <summary>
/// Abstract audio front end: sounds and ambiance start by event name and return an FMOD.Event
/// handle, while music is driven by cue ids or named layers.
/// </summary>
public abstract class AGEAudio
{
    public abstract FMOD.Event PlaySound(string eventName);

    public abstract void StopSound(FMOD.Event fmodEvent);

    public abstract FMOD.Event PlayAmbiance(string eventName);

    public abstract void PlayMusic(int musicCueId);

    public abstract void StopMusic(int musicCueId);

    public abstract void PlayLayeredMusic(string musicName);

    public abstract void SetLayerSystemState(string[] layers);
}
