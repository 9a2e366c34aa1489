using System;
using UnityEngine;

/// <summary>
/// An animated switch between two views, matched by their game objects. Its Target is the view
/// being switched to; the transition is over once Duration seconds have passed.
/// </summary>
[Serializable]
public class ViewTransition
{
	#region Fields
	public float Duration;
	public GameObject From;
	public GameObject To;

	private float elapsed;
	#endregion

	#region Properties
	public bool IsFinished
	{
		get { return null != this.Target && this.elapsed >= this.Duration; }
	}

	public object[] Parameters { get; private set; }

	public IView Target { get; private set; }
	#endregion

	#region Methods
	public void BeginTransition(IView target, object[] parameters)
	{
		this.Target = target;
		this.Parameters = parameters;
		this.elapsed = 0f;
	}

	public void EndTransition()
	{
		this.Target = null;
		this.Parameters = null;
	}

	public void Update(float deltaTime)
	{
		this.elapsed += deltaTime;
	}
	#endregion
}
