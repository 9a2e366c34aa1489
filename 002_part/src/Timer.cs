using UnityEngine;

#region Class Timer

/// <summary>
/// This class is a management class to control time in our game.
/// This class is used to pause time and to control time modulation.
/// </summary>
public class Timer
{
	public Timer()
	{
		this.Paused = false;
		this.Delta = 0.0F;
		this.Multiplier = 1.0F;
		this.Value = 0.0F;
	}

	public float Delta
	{
		get
		{
			return this.delta;
		}
		set
		{
			this.delta = value;
		}
	}

	public float Multiplier
	{
		get
		{
			return this.multiplier;
		}
		set
		{
			this.multiplier = value;
		}
	}

	public bool Paused
	{
		get
		{
			return this.paused;
		}
		set
		{
			this.paused = value;
		}
	}
	
	public bool System
	{
		get
		{
			return this.system;
		}
		set
		{
			this.system = value;
		}
	}
	
	public float Value
	{
		get
		{
			return this.time;
		}
		set
		{
			this.time = value;
		}
	}

	/// <summary>
	/// Delta is the raw frame time and ignores Multiplier; only Value advances by the scaled time.
	/// For example, a 0.02 s frame at Multiplier 0.5 gives Delta 0.02 and adds 0.01 to Value. While
	/// paused, Delta is 0 and Value holds.
	/// </summary>
	public void Update()
	{
		if (!this.paused)
		{
			this.delta = Time.deltaTime;
			this.time += Time.deltaTime * this.multiplier;
		}
		else
		{
			this.delta = 0.0F;
		}
	}

	/// <summary>
	/// Only clears Value; Paused, Multiplier and Delta keep their settings.
	/// </summary>
	public void Reset()
	{
		this.time = 0.0F;
	}

	private float delta;
    private float multiplier;
    private bool paused;
    private bool system;
	private float time;
}
#endregion
