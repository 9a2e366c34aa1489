using UnityEngine;

/// <summary>
/// Camera post effect the views switch on and off; the effect itself is drawn by the renderer.
/// </summary>
public class ColorCorrectionCurves : MonoBehaviour
{
}
