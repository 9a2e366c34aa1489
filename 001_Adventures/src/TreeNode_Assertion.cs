/*
 * Declares a tree node subclass with only a parameterless constructor besides its Execute
 * override.
 */
using System;
using System.Collections.Generic;

public class TreeNode_Assertion : TreeNode
{
	public TreeNode_Assertion()
	{
	}

	protected override IEnumerable<TreeNode.TreeResult> Execute(object context = null)
	{
		throw new System.NotImplementedException("TreeNode_Assertion : Execute()");
	}
}
