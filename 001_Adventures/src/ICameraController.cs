/*
 * Contract for a camera controller: it binds, updates, unbinds and shakes a camera and reports its
 * projection settings.
 */
using UnityEngine;

public interface ICameraController
{
    Camera   Camera         { get; }
    float    FarClipPlane   { get; }
    float    FieldOfView    { get; }
    float    NearClipPlane  { get; }
    Transform         Transform      { get; }

    void OnBindCamera(Camera camera);
    void OnUnbindCamera();
    void OnUpdateCamera();

    void Shake(Vector3 position, float power);
}
