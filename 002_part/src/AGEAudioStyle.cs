/*
 * Serializable set of audio states for one named style, with one state per interface interaction
 * such as focus, click or selection change.
 */
using System;

[Serializable]
public sealed class AGEAudioStyle
{
    public string Name;
    public AGEAudioStyleState OnFocus;
    public AGEAudioStyleState Lostfocus;
    public AGEAudioStyleState OnClick;
    public AGEAudioStyleState OnRelease;
    public AGEAudioStyleState OnRightClick;
    public AGEAudioStyleState OnSelectionChanged;
    public AGEAudioStyleState OnSelectionChangeCommitted;
}
