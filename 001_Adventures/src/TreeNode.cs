/*
 * Base for behaviour-tree nodes that run as resumable coroutines. Tick builds Execute's enumerator
 * on the first call and advances it one step per call. It keeps the enumerator while the step is
 * Running and drops it on any other result, so the next Tick restarts Execute. LastTreeResult
 * holds the latest step, and Reset clears both.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class TreeNode 
{
	public enum TreeResult
	{
		Success,
		Running,
		Fail,
		Abort,
		Asserted
	}

	private IEnumerator<TreeNode.TreeResult> coroutineEnumerator = null;

	protected TreeNode()
	{
	}

	protected abstract IEnumerable<TreeNode.TreeResult> Execute(object context = null);

	/// <summary>
	/// Calls to this are removed from builds where UNITY_EDITOR is not defined.
	/// </summary>
	[System.Diagnostics.ConditionalAttribute("UNITY_EDITOR")] 
	public void SetDescription(string description)
	{
	}

	public virtual void Reset()
	{
		this.coroutineEnumerator = null;
		LastTreeResult = null;
	}

	public virtual TreeNode.TreeResult Tick(object context = null)
	{
		if(null == this.coroutineEnumerator)
		{
			// The context is captured only when a run starts; later ticks of the same run pass
			// their context to nothing.
			this.coroutineEnumerator = this.Execute(context).GetEnumerator();
			LastTreeResult = null;
		}

		if(this.coroutineEnumerator.MoveNext())
		{
			LastTreeResult = this.coroutineEnumerator.Current;
		}
		else
		{
			Diagnostics.LogError("[Treenode] Tick : Unexpected empty ennumerator.");
			// The finished enumerator is kept, so every later Tick returns Asserted again until
			// Reset is called.
			return TreeNode.TreeResult.Asserted;
		}

		if( TreeNode.TreeResult.Running != LastTreeResult )
		{
			this.coroutineEnumerator = null;
		}

		return LastTreeResult.Value;
    }

	public TreeNode.TreeResult? LastTreeResult
	{
		get;
		private set;
    }
}
