using System;
using System.Collections.Generic;

/// <summary>
/// A machine of named states. A change is posted, then applied on the next Update: the current
/// state ends and the posted one begins with the posted parameters; Update then runs the current
/// state.
/// </summary>
public class FiniteStateMachine
{
	#region Fields
	private readonly Dictionary<string, State> states = new Dictionary<string, State>();
	private State pendingState;
	private object[] pendingParameters;
	#endregion

	#region Events
	/// <summary>
	/// Raised once a state has begun.
	/// </summary>
	public event Action<State> StateBegun;
	#endregion

	#region Properties
	public State CurrentState { get; private set; }
	#endregion

	#region Methods
	/// <summary>
	/// An unknown name is logged and posts nothing. A later post replaces one not applied yet.
	/// </summary>
	public void PostStateChange(StaticString name, params object[] parameters)
	{
		State state;
		if (!this.states.TryGetValue(name, out state))
		{
			Diagnostics.LogError("[FiniteStateMachine] PostStateChange: unknown state '" + name + "'.");
			return;
		}

		this.pendingState = state;
		this.pendingParameters = parameters;
	}

	public void RegisterState(State state)
	{
		Diagnostics.Assert(null != state);
		Diagnostics.Assert(!this.states.ContainsKey(state.Name), "[FiniteStateMachine] RegisterState: the state '" + state.Name + "' is already registered.");
		this.states.Add(state.Name, state);
	}

	/// <summary>
	/// A state posted while another begins is applied in the same update.
	/// </summary>
	public void Update()
	{
		while (null != this.pendingState)
		{
			State state = this.pendingState;
			object[] parameters = this.pendingParameters;
			this.pendingState = null;
			this.pendingParameters = null;

			if (null != this.CurrentState)
				this.CurrentState.End(false);

			this.CurrentState = state;
			this.CurrentState.Begin(parameters ?? new object[0]);
			if (null != this.StateBegun)
				this.StateBegun(state);
		}

		if (null != this.CurrentState)
			this.CurrentState.Run();
	}
	#endregion
}
