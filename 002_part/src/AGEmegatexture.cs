/*
 * Asset holding one texture plus serializable texture-and-rectangle index entries.
 */
using System;
using UnityEngine;

[Serializable]
public class AGEmegatextureIndex
{
    public Texture2D Texture;
    public Rect Rectangle;
}

public class AGEmegatexture : ScriptableObject
{
    public Texture2D Texture;
    public AGEmegatextureIndex[] Indices;
}
