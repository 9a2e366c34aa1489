using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Base of the game's behaviours. It adds a coroutine state machine: state "X" is the coroutine
/// method FSM_X of the behaviour, run to its end; the state posted meanwhile through
/// PostStateChange runs next, and the machine stops when none was posted.
/// </summary>
public abstract class _Behaviour : MonoBehaviour
{
	#region Fields
	private int machine;
	private string nextState;
	private object[] nextParameters;
	#endregion

	#region Properties
	/// <summary>
	/// The name of the state that runs, or null when no state machine runs.
	/// </summary>
	public string State { get; private set; }
	#endregion

	#region Methods
	protected virtual void Awake()
	{
	}

	protected virtual IEnumerator Start()
	{
		yield break;
	}

	/// <summary>
	/// Runs the machine from the given state. Starting a machine, or StopFiniteStateMachine, ends
	/// the one that ran before at its next step.
	/// </summary>
	protected IEnumerator FiniteStateMachine(string state, params object[] parameters)
	{
		int current = ++this.machine;
		this.PostStateChange(state, parameters);
		while (current == this.machine && null != this.nextState)
		{
			this.State = this.nextState;
			object[] stateParameters = this.nextParameters;
			this.nextState = null;
			this.nextParameters = null;

			MethodInfo method = this.FindStateMethod(this.State);
			if (null == method)
			{
				Diagnostics.LogError("[" + this.GetType().Name + "] FiniteStateMachine: no method for the state '" + this.State + "'.");
				break;
			}

			object[] arguments = (0 == method.GetParameters().Length) ? null : new object[] {stateParameters ?? new object[0]};
			IEnumerator routine = method.Invoke(this, arguments) as IEnumerator;
			while (null != routine && current == this.machine && routine.MoveNext())
				yield return routine.Current;
		}

		if (current == this.machine)
			this.State = null;
	}

	/// <summary>
	/// The state runs once the current one has ended.
	/// </summary>
	protected void PostStateChange(string state, params object[] parameters)
	{
		this.nextState = state;
		this.nextParameters = parameters;
	}

	protected void StopFiniteStateMachine()
	{
		++this.machine;
		this.State = null;
		this.nextState = null;
		this.nextParameters = null;
	}

	private MethodInfo FindStateMethod(string state)
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		for (Type type = this.GetType(); null != type; type = type.BaseType)
		{
			MethodInfo method = type.GetMethod("FSM_" + state, Flags);
			if (null != method)
				return method;
		}
		return null;
	}
	#endregion
}
