using UnityEngine;

/// <summary>
/// Places a listener of the sound service at the object, registered once the service is there.
/// </summary>
public class _AudioListener : _Behaviour
{
	#region Fields
	private int listener = -1;
	private Vector3 lastPosition;
	#endregion

	#region Methods
	protected virtual void LateUpdate()
	{
		ISoundService soundService = _Services.GetService<ISoundService>();
		if (null == soundService || !soundService.Ready)
			return;

		if (0 > this.listener)
		{
			this.listener = soundService.RegisterListener(this);
			this.lastPosition = this.transform.position;
			if (0 > this.listener)
				return;
		}

		Vector3 position = this.transform.position;
		Vector3 velocity = (0f < Time.deltaTime) ? (position - this.lastPosition) / Time.deltaTime : Vector3.zero;
		this.lastPosition = position;
		soundService.Set3DListenerAttributes(this.listener, position, velocity, this.transform.forward, this.transform.up);
	}
	#endregion
}
