/*
 * Places a bound camera at a fixed distance and tilt facing the world origin, and reports
 * inspector-set clip planes and field of view. Per-frame update and shake do nothing.
 */
using UnityEngine;

public class DiplomacyViewController : _Behaviour, ICameraController
{
    #region Fields
    public float nearPlane;
    public float farPlane;
    public float fieldOfView;
    public float DistanceCameraToLeader = 15.0f;
    public float AngleX = 20.0f;

    private new Camera camera;
    #endregion

    #region Properties
    public Camera Camera
    {
        get { return camera; }
        private set { }
    }

    public float FarClipPlane
    {
        get { return farPlane; }
    }

    public float FieldOfView
    {
        get { return fieldOfView; }
    }

    public float NearClipPlane
    {
        get { return nearPlane; }
    }

    public Transform Transform { get; private set; }

    #endregion

    #region Methods
    public void OnBindCamera(Camera mainCamera)
    {
        camera = mainCamera;
        Transform = camera.transform;
        Transform.position = new Vector3(0.0f, 0.0f, -DistanceCameraToLeader);
        Transform.LookAt(Vector3.zero);
        // Rotating about the X axis through the origin keeps the distance DistanceCameraToLeader
        // and keeps the camera facing the origin, tilting it by AngleX degrees (20 by default).
        Transform.RotateAround(Vector3.zero, Vector3.right, AngleX);
    }

    public void OnUnbindCamera()
    {
        camera = null;
    }

    public void OnUpdateCamera()
    { }
    
    public void Shake(Vector3 position, float power)
    { }
    #endregion
}
