using System.Collections.Generic;

/// <summary>
/// A sequence behavior executes all its children until
/// one returns fail.
/// </summary>
[System.Serializable()]
public class TreeNode_Sequence : TreeNode_Collection
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="children">The list of children to execute</param>
    public TreeNode_Sequence(params TreeNode[] children)
        : base(children)
    { }

    /// <summary>
    /// The implementation of the behavior
    /// </summary>
    /// <param name="context">The context to use</param>
    /// <returns>The behavior return: Fail/Success/Running</returns>
    protected override IEnumerable<TreeResult> Execute(object context = null)
    {
        // Children run in order; each must succeed before the next is ticked.
        for (int i = 0; i < Children.Count; ++i)
        {
            TreeResult result = Children[i].Tick(context);
            // Keeps yielding Running until the current child settles, then moves on or stops.
            while (result == TreeResult.Running)
            {
                yield return TreeResult.Running;
                result = Children[i].Tick(context);
            }
            if (result == TreeResult.Fail)
            {
                yield return TreeResult.Fail;
                yield break;
            }
        }
        // Reached when all children succeeded, or right away if there are none.
        yield return TreeResult.Success;
    }
}
