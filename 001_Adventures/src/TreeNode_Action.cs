/*
 * Adapts a delegate to a tree node: the delegate is called once per tick until it returns
 * something other than Running, and that result ends the run.
 */
using System.Collections;
using System.Collections.Generic;

public class TreeNode_Action : TreeNode
{
	public delegate TreeNode.TreeResult ActionDelegate(object context = null);

	private ActionDelegate actionDelegate;

	public TreeNode_Action(TreeNode_Action.ActionDelegate actionDelegate)
	{
		this.actionDelegate = actionDelegate;
	}

	protected override IEnumerable<TreeNode.TreeResult> Execute(object context = null)
	{
		TreeNode.TreeResult result = this.actionDelegate(context);
		while(result == TreeNode.TreeResult.Running)
		{
			yield return TreeNode.TreeResult.Running;
			// Uses the context captured when the run began, not the one passed to the current
			// tick.
			result = this.actionDelegate(context);
		}

		yield return result;
	}
}
