/*
 * Holds named audio styles on a Unity component and finds one by name, ignoring case.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class AGEAudioSkin : MonoBehaviour
{
    public AGEAudioStyle[] Styles;

    public AGEAudioStyle GetStyle(string styleName)
    {
        if (this.Styles != null)
        {
            foreach (AGEAudioStyle style in this.Styles)
            {
                // The first match wins, so later entries with the same name are never returned; a
                // null Styles array or no match yields null.
                if (string.Compare(style.Name, styleName, true) == 0)
                {
                    return style;
                }
            }
        }
        return null;
    }
}
