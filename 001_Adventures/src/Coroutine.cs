using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// A coroutine driven by hand: each Run call advances it to its next yield. A yielded IEnumerator runs
/// nested, a yielded Coroutine is waited for, a WaitForSeconds holds it until the time has passed;
/// null and the CoroutineOrder values end the step.
/// </summary>
public class Coroutine
{
	#region Types

	public enum CoroutineOrder
	{
		Default,
		StopPropagation,
	}

	private class Wait
	{
		public float Until;
	}

	#endregion

	#region Fields

	private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

	private object pending;

	#endregion

	#region Constructor

	private Coroutine(IEnumerator enumerator)
	{
		Diagnostics.Assert(null != enumerator);
		this.stack.Push(enumerator);
	}

	#endregion

	#region Properties

	public bool Finished
	{
		get { return this.stack.Count == 0; }
	}

	#endregion

	#region Methods

	public static Coroutine StartCoroutine(IEnumerator enumerator)
	{
		return new Coroutine(enumerator);
	}

	public static object WaitForSeconds(float seconds)
	{
		return new Wait { Until = UnityEngine.Time.time + seconds };
	}

	public void Run()
	{
		this.Step(false);
	}

	/// <summary>
	/// Steps for up to that many seconds, until a CoroutineOrder value ends the frame's step.
	/// </summary>
	public void RunFor(float seconds)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		do
		{
			this.Step(false);
		}
		while (!this.Finished && !(this.pending is CoroutineOrder) && stopwatch.Elapsed.TotalSeconds < seconds);
	}

	/// <summary>
	/// Runs to the end, waits included.
	/// </summary>
	public void Finish()
	{
		while (!this.Finished)
		{
			this.Step(true);
		}
	}

	private void Step(bool skipWaits)
	{
		while (this.stack.Count > 0)
		{
			if (this.pending is Wait && !skipWaits && UnityEngine.Time.time < ((Wait)this.pending).Until)
			{
				return;
			}

			if (this.pending is Coroutine)
			{
				Coroutine nested = (Coroutine)this.pending;
				nested.Step(skipWaits);
				if (!nested.Finished)
				{
					return;
				}
			}

			this.pending = null;
			IEnumerator current = this.stack.Peek();
			if (!current.MoveNext())
			{
				this.stack.Pop();
				continue;
			}

			object yielded = current.Current;
			if (yielded is IEnumerator)
			{
				this.stack.Push((IEnumerator)yielded);
				continue;
			}

			this.pending = yielded;
			if (yielded is Wait || yielded is Coroutine)
			{
				continue;
			}

			return;
		}
	}

	#endregion
}
