/*
 * Plays a named 2D sound once, on the first frame the current camera is closer than
 * DistanceDetection to this object; after that, or while the name is empty or no camera is
 * current, Update does nothing.
 */
using UnityEngine;

public class AudioRangeLauncher : _Behaviour
{
    public StaticString EventName;

    public float DistanceDetection = 5000.0f;

    private bool played = false;

    protected void Update()
    {
        if (played)
        {
            return;
        }

        if ((StaticString)string.Empty == EventName)
        {
            return;
        }

        if (null != Camera.current)
        {
            float distance = Vector3.Distance(transform.position, Camera.current.transform.position);
            if (distance < DistanceDetection)
            {
				ISoundService serviceSound = _Services.GetService<ISoundService>();
				serviceSound.Play2DSound((string)EventName);
                played = true;
            }
        }
    }
}
