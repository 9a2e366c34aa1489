using System.Collections.Generic;

/// <summary>
/// A selector behavior executes all its children until
/// one returns success. If all fail, then the selector fails.
/// </summary>
[System.Serializable()]
public class TreeNode_Selector : TreeNode_Collection
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="children">The children to add</param>
    public TreeNode_Selector(params TreeNode[] children)
        : base(children)
    { }

    /// <summary>
    /// Implements the task
    /// </summary>
    /// <param name="context">The context</param>
    /// <returns>The result : Fail/Success/Running </returns>
    protected override IEnumerable<TreeResult> Execute(object context = null)
    {
        // Children are tried in order; a later child is ticked only after every earlier one has
        // failed.
        for (int i = 0; i < Children.Count; ++i)
        {
            TreeResult result = Children[i].Tick(context);
            // Keeps yielding Running until the current child settles, then moves on or stops.
            while (result == TreeResult.Running)
            {
                yield return TreeResult.Running;
                result = Children[i].Tick(context);
            }
            if (result == TreeResult.Success)
            {
                yield return TreeResult.Success;
                yield break;
            }
        }
        // Reached when all children failed, or right away if there are none.
        yield return TreeResult.Fail;
    }
}
