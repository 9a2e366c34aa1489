/*
 * Serializable holder for the name of the audio event tied to one interaction.
 */
using System;

[Serializable]
public sealed class AGEAudioStyleState
{
    public string EventName;
}
