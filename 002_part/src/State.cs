using System;

/// <summary>
/// Base class of a machine state. A state has a name, begin, run and end steps,
/// and raises events when it has begun, is ending and has ended.
/// </summary>
public abstract class State
{
	public delegate void StateBegunEventHandler(object sender);
	public delegate void StateEndingEventHandler(object sender, bool abort);
	public delegate void StateEndedEventHandler(object sender, bool abort);
	
    public event StateBegunEventHandler StateBegun;
    public event StateEndingEventHandler StateEnding;
    public event StateEndedEventHandler StateEnded;
    
    private StaticString name = new StaticString();
	/// <summary>
	/// The name must be neither null nor empty, and it is stored as a StaticString.
	/// </summary>
	public State(string name)
	{
		Diagnostics.Assert(!String.IsNullOrEmpty(name), "Invalid state name.", "The state name is either null or empty.");
		this.name = name;
	}

	public StaticString Name
	{
		get
		{
			return this.name;
		}
	}

	/// <summary>
	/// The base Begin, Run and End do nothing, so subclasses override only the steps they need.
	/// </summary>
	public virtual void Begin(params object[] parameters)
	{
	}

	public virtual void End(bool abort)
	{
	}

	public virtual void Run()
	{
	}

	/// <summary>
	/// Internal, so the state events can only be raised from this assembly; the base steps do not
	/// raise them.
	/// </summary>
	internal void OnStateBegun()
	{
		if (null != this.StateBegun)
		{
			this.StateBegun(this);
		}
	}

	internal void OnStateEnding(bool abort)
	{
		if (null != this.StateEnding)
		{
			this.StateEnding(this, abort);
		}
	}

	internal void OnStateEnded(bool abort)
	{
		if (null != this.StateEnded)
		{
			this.StateEnded(this, abort);
		}
	}
}
